/*
 * Event data pairing a library status with a session ID and a response; the status defaults to
 * MPOSStatusUnknown and the session ID to an empty string.
 */
using System;

namespace iPOSSlaveSimulator.Sources
{
    public class MPOSStatusEventArgs : EventArgs
    {
        private MPOSStatus m_oStatus = MPOSStatus.MPOSStatusUnknown;
        private string m_strTransactionSessionID = "";
        /// <summary>
        /// Public field, null unless whoever raises the event assigns it.
        /// </summary>
        public MPOSResponse Response;

        public MPOSStatusEventArgs()
            :base()
        {
        }

        public MPOSStatusEventArgs(MPOSStatus oStatus)
            :base()
        {
            m_oStatus = oStatus;
        }

        public MPOSStatusEventArgs(MPOSStatus oStatus, string strSessionID)
            :base()
        {
            m_oStatus = oStatus;
            m_strTransactionSessionID = strSessionID;
        }

        public MPOSStatus Status
        {
            get { return m_oStatus; }
            set { m_oStatus = value; }
        }

        public string SessionID
        {
            get { return m_strTransactionSessionID; }
            set { m_strTransactionSessionID = value; }
        }
    }
}
