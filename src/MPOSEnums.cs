namespace iPOSSlaveSimulator.Sources
{
    /// <summary>
    /// The library-level transaction result. It has no explicit values, so inserting members shifts
    /// every later number.
    /// </summary>
    public enum TransactionStatus
    {
        TransactionStatusUnknown,                       // Unknown status
        TransactionStatusInProgress,                    // Transaction is in progress
        TransactionStatusAskForReceipt,
        TransactionStatusEndSuccess,                    // End success
        TransactionStatusSettlemetEndSuccess,           // End success
        TransactionStatusContinue,                      // Response message should continue in the poller
        TransactionStatusInvalidPIN,                    // Incorrect PIN
        TransactionStatusDataNotCorrect,                // Data not correct
        TransactionStatusUserCancel,                    // Transaction is canceled by user
        TransactionStatusBusy,                          // Library is busy
        TransactionStatusSerialPortNotOpen,             // Serial port is not opened
        TransactionStatusAbort,                         // Transaction aborted
        TransactionStatusCardBlocked,                   // Too many incorrect PIN trials - card is blocked   
        TransactionStatusHostCommunicationFail,	        // Transaction response can't be received from the host
        TransactionStatusDeclinedByHost,	            // Declined by the host
        TransactionStatusDeclinedByCardOrTerminal,	    // Decline by the card or terminal
        TransactionStatusNotFound,	                    // Reversal not found
        // Printer statuses
        // Some of these is also used for the other methods
        PrinterStatusNoPrinterAvailable,                // No printer available
        PrinterStatusNoPaper,                           // No paper in the printer
        PrinterStatusIncorrectPrintData,                // Print data is incorrect
        PrinterStatusIncorrectLogoIndex,                // Logo not found
        // Maintenance statuses
        ActivationRequired,                             // Activation needed
        UpdateRequired,                                 // Update needed
        ActivationNotRequired,                          // Activation not required
        ActivationUnsuccessful,                         // Unsuccessful activation
        UpdateNotFound,                                 // No update file found
        UpdateUnsuccessful,                             // Unsuccessful update
        UpdateDoNotWaitHost,                            // Waiting is not required
        UpdateWaitHost,                                 // Waiting is required
        DeactivationUnsuccessful,                       // Unsuccessful deactivation
        UpdateOptional,                                 // Update on demand
        WrongCode,                                      // Wrong activation code
        DeactivationNotFinished,                        // Deactivation is not completed
        FingerprintNotFound                             // Fingerprint for a active key is not found in the response
    }

    /// <summary>
    /// Matches the protocol codes up to 100. The codes from 1000 upward exist only in the library
    /// and are never sent by the terminal.
    /// </summary>
    public enum MPOSStatus
    {
        MPOSStatusUnknown = -1,                         // Unknown status - library internal error.
        MPOSStatusOK = 0,                               // The action completed successfully.
        MPOSStatusTerminalBusy = 1,                     // The POS application is processing another request - please wait.
        MPOSStatusSyntaxError = 2,                      // There is a syntax error in the request message. There is some missing or incorrect data
        MPOSStatusNotSupportedParam = 3,                // Specified configuration key is not supported by the POS application.
        MPOSStatusNotSupportedMethod = 4,               // The POS application does not support the specified method.
        MPOSStatusNoCardFound = 5,                      // Card reader timeout expired - no card was presented in the given time interval.
        MPOSStatusNotSupportedCard = 6,                 // The card in use is not supported by the POS application - try other payment method.
        MPOSStatusCardChipError = 7,                    // Card chip failure
        MPOSStatusFallbackToMagstripe = 8,              // The card is not EMV. The POS application should be able to handle the transaction as magnetic stripe transaction.
        MPOSStatusInvalidPIN = 9,                       // Incorrect PIN.
        MPOSStatusMaxPINCountExceeded = 10,             // Too many incorrect PIN trials - card is blocked.
        MPOSStatusPINCheckOnline = 11,                  // The POS application does not support offline PIN check.
        MPOSStatusHOSTReceiveError = 12,                // Incorrect (malformed) response from transaction HOST.
        MPOSStatusUserCancel = 13,                      // The user canceled the loaded transaction.
        MPOSStatusInternalError = 14,                   // Please contact system administrator.
        MPOSStatusConnectionError = 15,                 // The POS application can not reach transaction host.
        MPOSStatusSSLError = 16,                        // In case of incorrect certificate or connection cannot be established.
        MPOSStatusTransactionNotFound = 17,             // No reversal found for the provided transaction.
        MPOSStatusReversalNotFound = 18,                // This application status as a response inside the response messages will be supported in version 1.03.
        MPOSStatusInvalidReversalAmount = 19,           // A reversal with a different amount than the original transaction amount is received.
        MPOSStatusLastTransactionNotCompleted = 20,     // This application status is not in use. The POS application will perform automatically an automatic reversal in the case an ongoing transaction exists.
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
        MPOSStatusUpdateWaitHost = 32,
        MPOSStatusDeactivationUnsuccessful = 33,
        MPOSStatusUpdateOptional = 34,
        MPOSStatusWrongCode = 35,
        /// <summary>
        /// The spelling differs from the UATProtocol member of the same value, so code that maps by
        /// name will not match them.
        /// </summary>
        MPOSStatusDeactivaitonNotFinished = 36,
        MPOSStatusFingerprintNotFound = 37,
        MPOSStatusUnsupportedProtocolVersion = 38,

        MPOSStatusOKWithInfo = 100,                     // The action completed successfully. Detail information is provided in a description object.
        
        /// <summary>
        /// These start at 1000 so they cannot collide with terminal codes.
        /// </summary>
        MPOSStatusCertificateMissing = 1000,            // Custom status for the request which needs a certificate but it is missing

        MPOSStatusDeviceNotFound = 1001,                // New status for the process of connecting to devices
        
        MPOSStatusInvalidResponse = 1002                // Response does not contain valid fields
    }
}
