/*
 * Event data for a transaction outcome: a TransactionStatus, the session ID, the related response
 * and whether a complete call is still needed. The defaults are TransactionStatusUnknown, an empty
 * session ID and a null response.
 */
using System;

namespace iPOSSlaveSimulator.Sources
{
    public class MPOSTransactionEventArgs : EventArgs
    {
        private TransactionStatus m_oStatus = TransactionStatus.TransactionStatusUnknown;
        private string m_strTransactionSessionID = "";
        /// <summary>
        /// Defaults to true, so a handler must clear it when no completion step should follow.
        /// </summary>
        private bool m_bCompleteMethodRequired = true;
        public MPOSResponse Response;

        public MPOSTransactionEventArgs()
            : base()
        {
        }

        public MPOSTransactionEventArgs(TransactionStatus oStatus)
            : base()
        {
            m_oStatus = oStatus;
        }

        public MPOSTransactionEventArgs(TransactionStatus oStatus, string strSessionID)
            : base()
        {
            m_oStatus = oStatus;
            m_strTransactionSessionID = strSessionID;
        }

        public TransactionStatus Status
        {
            get { return m_oStatus; }
            set { m_oStatus = value; }
        }

        public string SessionID
        {
            get { return m_strTransactionSessionID; }
            set { m_strTransactionSessionID = value; }
        }

        public bool CompleteRequired
        {
            get { return m_bCompleteMethodRequired; }
            set { m_bCompleteMethodRequired = value; }
        }
    }
}
