using System;
using System.IO;

namespace iPOSSlaveSimulator.Log
{
    /// <summary>
    /// Debug log: each line is appended with a time stamp to MPOS.log in the working directory;
    /// the request threads share it, so writes are serialised.
    /// </summary>
    public class LogString
    {
        private static readonly LogString m_oDebugInst = new LogString("MPOS.log");
        private readonly object m_oLock = new object();
        private readonly string m_strFileName;

        public static LogString DebugInst
        {
            get { return m_oDebugInst; }
        }

        private LogString(string strFileName)
        {
            m_strFileName = strFileName;
        }

        public void Add(string strLine)
        {
            lock (m_oLock)
            {
                File.AppendAllText(m_strFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + strLine + Environment.NewLine);
            }
        }
    }
}
