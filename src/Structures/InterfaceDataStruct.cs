/*
 * Value type carrying the fields of one request: method, amount, currency, session IDs, receipt,
 * reversal, language and fingerprint choices.
 */
namespace iPOSSlaveSimulator.Sources.Structures
{
    /// <summary>
    /// Structure which stores request information
    /// </summary>
    public struct InterfaceDataStruct
    {
        public string strMethod;
        /// <summary>
        /// The amount is kept as text, while the currency code is an int.
        /// </summary>
        public string strSum;
        public int nCurrCode;
        public string strRefCode;
        public string strSessionID;
        public string strOriginalSessionID;
        public UATProtocol.ReceiptType oReceiptType;
        public string strCredentials;
        public UATProtocol.ReversalReason oReason;
        public UATProtocol.RequestLanguage oLang;
        public string strPrintData;
        public int nReceiptConfiguration;
        public bool bPrimaryFingerprint;
    }
}
