namespace iPOSSlaveSimulator.Sources
{
    /// <summary>
    /// Protocol constants. The key strings must match the terminal's wire names exactly, because
    /// MPOSResponse.Parse compares them byte for byte to choose binary or fingerprint handling.
    /// </summary>
    public static class UATProtocol
    {
        /// Key names
        public const string KeyNameProtocol = "PROTOCOL";
        public const string KeyNameSessionID = "SID";
        public const string KeyNameReference = "REFERENCE";
        public const string KeyNameAmount = "AMOUNT";
        public const string KeyNameCurrency = "CURRENCY";
        public const string KeyNamePrintData = "PRINT_DATA";
        public const string KeyNameReceiptConfiguration = "PRINT_RECEIPT";
        public const string KeyNameFingerprint = "FINGERPRINT";
        public const string KeyNameVersion = "VERSION";
        public const string KeyNameMethod = "METHOD";
        public const string KeyNameLanguage = "LANG";
        public const string KeyNameReason = "REASON";
        public const string KeyNameOriginalSessionID = "SID_ORIGINAL";
        public const string KeyNameReceiptType = "RECEIPT_TYPE";
        public const string KeyNameCredential = "CREDENTIAL";
        public const string KeyNameStatus = "STATUS";
        public const string KeyNameStage = "STAGE";
        public const string KeyNameTimeout = "TIMEOUT";
        public const string KeyNameHostAddress = "IP";
        public const string KeyNameHostPort = "PORT";
        public const string KeyNameTriesLeft = "TRIES_LEFT";
        /// <summary>
        /// A key whose value is a length-prefixed binary block rather than CRLF-ended text.
        /// </summary>
        public const string KeyNameData = "DATA";
        public const string KeyNameTransactionStatus = "TX_STATUS";
        public const string KeyNameAuthCode = "AUTH_CODE";
        public const string KeyNameApproval = "APPROVAL";
        public const string KeyNameTransactionLocalDate = "TX_DATE_LOCAL";
        public const string KeyNameTransactionLocalTime = "TX_TIME_LOCAL";
        public const string KeyNameRetrievalReferenceNumber = "RRN";
        public const string KeyNameTerminalID = "TERMINAL_ID";
        public const string KeyNameMerchantName = "MERCHANT_NAME";
        public const string KeyNameMerchantID = "MERCHANT_ID";
        public const string KeyNamePAN = "PAN_MASKED";
        public const string KeyNameEmbossName = "EMBOSS_NAME";
        public const string KeyNameApplicationID = "AID";
        public const string KeyNameApplicationIDName = "AID_NAME";
        public const string KeyNameSystemTraceAuditNumber = "STAN";
        public const string KeyNameSignatureNotRequired = "SIGNATURE_NOT_REQ";
        public const string KeyNameHasPrinter = "PRINTER";
        public const string KeyNamePrimaryFingerprint = "PRIMARY_FINGERPRINT";
        public const string KeyNameSecondaryFingerprint = "SECONDARY_FINGERPRINT";
        /// <summary>
        /// Also parsed as a length-prefixed binary block, like DATA.
        /// </summary>
        public const string KeyNameCertificate = "CERT";
        public const string KeyNameCurrentVersion = "CURRENT_VERSION";
        public const string KeyNameMerchantCityAndCountry = "MERCHANT_AL1";
        public const string KeyNameMerchantAddress = "MERCHANT_AL2";

        /// Protocol name
        public const string ProtocolName = "IPP";

        /// Protocol version
        public static string ProtocolVersion = "106";

        /// Request Enums
        public enum RequestLanguage
        {
            RequestLanguageUnknown,
            RequestLanguageBulgarian,
            RequestLanguageCroatian,
            RequestLanguageEnglish
        }

        public enum ReceiptType
        {
            ReceiptTypeUnknown,
            ReceiptTypePaper,
            ReceiptTypeEmail,
            ReceiptTypeSMS
        }

        public enum ReversalReason
        {
            ReversalReasonUnknown,
            ReversalReasonUserCancellation,
            ReversalReasonSystemError,
            ReversalReasonPartial
        }
        
        /// Default values
        public const string DefaultLanguage = "EN";

        /// Protocol methods
        public const string ProtocolMethodPurchase = "PURCHASE";
        public const string ProtocolMethodCompleteTransaction = "COMPLETE_TX";
        public const string ProtocolMethodCancelTransaction = "CANCEL_TX";
        public const string ProtocolMethodReversal = "REVERSAL";
        public const string ProtocolMethodRefund = "REFUND";
        public const string ProtocolMethodGetTransactionStatus = "GET_STATUS";
        public const string ProtocolMethodPrintRandomData = "PRINT_EXT";
        public const string ProtocolMethodActivate = "ACTIVATE";
        public const string ProtocolMethodUpdate = "UPDATE";
        public const string ProtocolMethodReprintReceipt = "REPRINT_RECEIPT";
        public const string ProtocolMethodDeactivate = "DEACTIVATE";
        public const string ProtocolMethodGetCertificate = "GET_CERTIFICATE";

        ///////////////////////////AID///////////////////////////////////
        public const string ApplicationIdMaestro = "A0000000043060";
        public const string ApplicationIdMasterCard = "A0000000041010";
        public const string ApplicationIdVisa = "A0000000031010";
        public const string ApplicationIdVisaElectron = "A0000000032010";
        public const string ApplicationIdVPay = "A0000000032020";
        public const string ApplicationIdJCB = "A0000000651010";
        ////////////////////////////////////////////////////////////////

        /// Packages constants
        public const int PACKET_HEADER_SIZE = 2;

        /// Status enums
        public enum TransactionStatus
        {
            TransactionStatusUnknown,                       // Unknown status
            TransactionStatusHaveData,                      // The response message have complete content that should be interpreted. The value of [STAGE] key is 3.
            TransactionStatusSentToHOST,                    // The request was sent to host system. The value of [STAGE] key is 4.
            TransactionStatusReceivedFromHOST,              // The response message received from host system contains complete content that should be shared with the VPOS client. The value of [STAGE] key is 5.
            TransactionStatusNoCard,                        // Card reader timeout expired - no card was inserted/presented in the given time interval. The value of [STAGE] key is 2.
            TransactionStatusHOSTReceiveError,              // transaction reqest sending failed.
            TransactionStatusUserCancel,                    // The user canceled the loaded transaction
            TransactionStatusInternalError,                 // Fatal error in POS application - please contact system administrator.
            TransactionStatusHOSTConnectionError,           // The POS application can not reach transaction host.
            TransactionStatusSSLError,                      // In case of incorrect certificate or connection cannot be established
            TransactionStatusCardNotSupported,              // The card in use is not supported by the POS application - try other paiment method
            TransactionStatusCardChipError,                 // Card chip error - retry
            TransactionStatusCardEMVDecline,                // Transaction was declined on EMV level.
            TransactionStatusCardEMVApproved,               // The POS application have sufficient information to send the complete financial transaction to the host system.
            TransactionStatusCardEMVGoOnline,               // The POS application have sufficient information to send the complete financial transaction to the host system.
            TransactionStatusCardEMVApprovedOffline,        // Transaction approved on EMV level.
            TransactionStatusHavePartialData,               // The response message have partial data from the host system - have to wait for the complete message.    
            TransactionStatusApplicationReversalNotFound,   // No reversal found for the provided transaction
            TransactionStatusApplicationReversalFound,      // User should be advised for the reversal
            TransactionStatusApplicationInvalidReversalAmount,  // Reversal request amount is different than the original transaction amount.
            TransactionStatusApplicationNotSupported        // The POS application considers the transaction request as not supported.
        }

        /// Status enums
        public enum MPOSStatus
        {
            MPOSStatusUnknown = -1,                     // Unknown status - library internal error.
            MPOSStatusOK = 0,                           // The action completed successfully.
            MPOSStatusTerminalBusy = 1,                 // The POS application is processing another request - please wait.
            MPOSStatusSyntaxError = 2,                  // There is a syntax error in the request message. There is some missing or incorrect data
            MPOSStatusNotSupportedParam = 3,            // Specified configuration key is not supported by the POS application.
            MPOSStatusNotSupportedMethod = 4,           // The POS application does not support the specified method.
            MPOSStatusNoCardFound = 5,                  // Card reader timeout expired - no card was presented in the given time interval.
            MPOSStatusNotSupportedCard = 6,             // The card in use is not supported by the POS application - try other payment method.
            MPOSStatusCardChipError = 7,                // Card chip failure
            MPOSStatusFallbackToMagstripe = 8,          // The card is not EMV. The POS application should be able to handle the transaction as magnetic stripe transaction.
            MPOSStatusInvalidPIN = 9,                   // Incorrect PIN.
            MPOSStatusMaxPINCountExceeded = 10,         // Too many incorrect PIN trials - card is blocked.
            MPOSStatusPINCheckOnline = 11,              // The POS application does not support offline PIN check.
            MPOSStatusHOSTReceiveError = 12,            // Incorrect (malformed) response from transaction HOST.
            MPOSStatusUserCancel = 13,                  // The user canceled the loaded transaction.
            MPOSStatusInternalError = 14,               // Please contact system administrator.
            MPOSStatusConnectionError = 15,             // The POS application can not reach transaction host.
            MPOSStatusSSLError = 16,                    // In case of incorrect certificate or connection cannot be established.
            MPOSStatusTransactionNotFound = 17,         // No reversal found for the provided transaction.
            MPOSStatusReversalNotFound = 18,            // This application status as a response inside the response messages will be supported in version 1.03.
            MPOSStatusInvalidReversalAmount = 19,       // A reversal with a different amount than the original transaction amount is received.
            MPOSStatusLastTransactionNotCompleted = 20, // This application status is not in use. The POS application will perform automatically an automatic reversal in the case an ongoing transaction exists.
            MPOSStatusNoPrinterAvailable = 21,          
            MPOSStatusNoPaper = 22,
            MPOSStatusIncorrectPrintData = 23,
            MPOSStatusIncorrectLogoIndex = 24,

            MPOSStatusActivationRequired = 25,
            MPOSStatusUpdateRequired = 26,
            MPOSStatusActivationNotRequired = 27,
            MPOSStatusActivationUnsuccessful = 28,
            MPOSStatusUpdateNotFound = 29,
            MPOSStatusUpdateUnsuccessful = 30,
            MPOSStatusUpdateDoNotWaitHost = 31,
            MPOSStatusUpdateWaitHost = 32     ,
            MPOSStatusDeactivationUnsuccessful = 33,
            MPOSStatusUpdateOptional = 34,
            MPOSStatusWrongCode = 35,
            MPOSStatusDeactivationNotFinished = 36,
            MPOSStatusFingerprintNotFound = 37,
            MPOSStatusUnsupportedProtocolVersion = 38,

            MPOSStatusOKWithInfo = 100                  // The action completed successfully. Detail information is provided in a description object.

        }

        /// Stage enums
        public enum MPOSStage
        {
            MPOSStageUnknown,                                    // Unknown stage
            MPOSStageCheckRequestData,                           // Request fields check - during this stage checked are fields such as language, pin pad capabilities, receipt settings, etc
            MPOSStageCardHandle,                                 // Card handle - during this stage the POS application expect card to be inserted/presented for reading
            MPOSStagePINHandle,                                  // PIN handle - it is used when the card requires PIN code for the transaction (valid for EMV transactions only)
            MPOSStageProcessingData,                             // Transaction processing - the POS application will initiate the specified transaction as soon as all the needed data is provided.
            MPOSStageProcessingOutcome                           // Response - this is the transaction result stage. 
        }
    }
}
