using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using iPOSSlaveSimulator.Sources;
using Stubs;
using Xunit;

// The tests share the port link under /dev/serial/by-id and the files MPOS writes in the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// MPOS joined as the console joins it: SerialPort set and MPOSStatusEvent subscribed.
    /// </summary>
    sealed class Session
    {
        readonly BlockingCollection<MPOSStatusEventArgs> m_oEvents = new BlockingCollection<MPOSStatusEventArgs>();

        public Session(string strPort, MPOS oMpos = null)
        {
            Mpos = oMpos ?? new MPOS();
            Mpos.SerialPort = strPort;
            Mpos.MPOSStatusEvent += (sender, e) => m_oEvents.Add(e);
        }

        public MPOS Mpos { get; }

        public MPOSStatusEventArgs Next(int nSeconds = 60)
        {
            Assert.True(m_oEvents.TryTake(out MPOSStatusEventArgs e, nSeconds * 1000), "no status event");
            return e;
        }

        public bool Quiet(int nMilliseconds)
        {
            return !m_oEvents.TryTake(out _, nMilliseconds);
        }
    }

    /// <summary>
    /// The terminal and host stand-ins started in the test process, with a session on the terminal.
    /// </summary>
    sealed class StandIns : IDisposable
    {
        public StandIns()
        {
            foreach (string strFile in new[] { "PrimaryFingerprint.dat", "SecondaryFingerprint.dat", "primary.crt", "secondary.crt" })
                File.Delete(strFile);
            Hosts = new HostStandIns("127.0.0.1", 0, 0);
            Terminal = new TerminalStandIn(Hosts, TextWriter.Synchronized(Printer));
            Session = new Session(Terminal.LinkPath);
        }

        public HostStandIns Hosts { get; }
        public TerminalStandIn Terminal { get; }
        public Session Session { get; }
        public StringWriter Printer { get; } = new StringWriter();

        /// <summary>
        /// Status, then the wait for the two certificates that MPOS downloads after its event.
        /// </summary>
        public MPOSStatusEventArgs GetStatus()
        {
            Session.Mpos.GetStatus();
            MPOSStatusEventArgs e = Session.Next();
            for (int i = 0; i < 100 && !(File.Exists("primary.crt") && File.Exists("secondary.crt")); i++)
                Thread.Sleep(100);
            return e;
        }

        public string Purchase()
        {
            Session.Mpos.Purchase(null, "12.50", 978, null, 0);
            MPOSStatusEventArgs e = Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            return e.Response.getContents()["SID"];
        }

        public void Dispose()
        {
            Terminal.Dispose();
            Hosts.Dispose();
        }
    }

    /// <summary>
    /// A terminal played by the test on a pseudo-terminal of its own.
    /// </summary>
    sealed class ScriptedTerminal : IDisposable
    {
        readonly PseudoTerminal m_oPort = new PseudoTerminal("Scripted");

        public ScriptedTerminal(MPOS oMpos = null)
        {
            Session = new Session(m_oPort.LinkPath, oMpos);
        }

        public Session Session { get; }

        public Dictionary<string, byte[]> Read()
        {
            Task<Dictionary<string, byte[]>> oRead = Task.Run(() => IppFrame.Read(m_oPort.Master));
            Assert.True(oRead.Wait(30000), "no request");
            return oRead.Result;
        }

        /// <summary>
        /// MPOS drops what arrives before it starts to read, so the reply waits a little.
        /// </summary>
        public void Reply(Dictionary<string, byte[]> oRequest, int nStage, int nStatus, int nTimeout = 30, params (string, byte[])[] aFields)
        {
            Thread.Sleep(500);
            IppFrame.WriteReply(m_oPort.Master, oRequest, nStage, nStatus, nTimeout, aFields);
        }

        /// <summary>
        /// A port opened on this terminal for a flow driven by the test itself.
        /// </summary>
        public MPOSCommunication Connect()
        {
            MPOSCommunication oCommunication = new MPOSCommunication();
            Assert.True(Session.Mpos.MakeConn(oCommunication, m_oPort.LinkPath));
            return oCommunication;
        }

        public void Dispose()
        {
            m_oPort.Dispose();
        }
    }
}
