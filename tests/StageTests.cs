/*
 * Drives single stages of the MPOS flows by hand. ScriptedTerminal reads each request the session
 * sends as a field dictionary, and the test answers with Reply, giving a stage number, a status
 * and, where needed, a timeout and extra fields. The tests cover a failing status at a stage,
 * replies for another SID, timeouts, requests that can not be built, and a request whose fields
 * must survive a second request arriving at once. MPOSUpdate.MakeTransaction and
 * DownloadCertificates block on the terminal, so they run on a task while the test thread replies.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using iPOSSlaveSimulator.Sources;
using iPOSSlaveSimulator.Sources.Structures;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stages' error paths, against a terminal scripted by the test.
    /// </summary>
    public class StageTests
    {
        [Fact]
        public void FailingStatusAtTheCardStageReachesTheEvent()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();
            oTerminal.Session.Mpos.Purchase(null, "1.00", 978, null, 0);
            var oRequest = oTerminal.Read();

            // Stage 1 is accepted with status 0, then the card stage, stage 2, fails, and that
            // status must reach the event unchanged.
            oTerminal.Reply(oRequest, 1, 0);
            oTerminal.Reply(oRequest, 2, (int)MPOSStatus.MPOSStatusNoCardFound);

            Assert.Equal(MPOSStatus.MPOSStatusNoCardFound, oTerminal.Session.Next().Status);
        }

        [Fact]
        public void ReplyWithAForeignSIDIsSkipped()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();
            oTerminal.Session.Mpos.Language = UATProtocol.RequestLanguage.RequestLanguageEnglish;
            oTerminal.Session.Mpos.Print("S1", "text");
            var oRequest = oTerminal.Read();
            // The language set on the Mpos appears in the request as LANG=EN.
            Assert.Equal("EN", IppFrame.Text(oRequest, "LANG"));

            // This copy of the request has its SID swapped, so the reply built from it belongs to
            // another session.
            var oForeign = new System.Collections.Generic.Dictionary<string, byte[]>(oRequest) { ["SID"] = IppFrame.Ascii("S0") };
            // This NoPaper reply must be skipped. Only the reply that carries S1 decides the
            // event, which therefore reads OK.
            oTerminal.Reply(oForeign, 5, (int)MPOSStatus.MPOSStatusNoPaper);
            oTerminal.Reply(oRequest, 5, 0);

            MPOSStatusEventArgs e = oTerminal.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("S1", e.Response.getContents()["SID"]);
        }

        [Fact]
        public void NoReplyEndsAfterTheTimeoutTheTerminalGave()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();
            oTerminal.Session.Mpos.Purchase(null, "1.00", 978, null, 0);
            var oRequest = oTerminal.Read();
            Stopwatch oClock = Stopwatch.StartNew();

            // The fourth argument is the timeout the terminal reports, one second here. No further
            // reply follows, so the session must give up with ConnectionError and no response.
            oTerminal.Reply(oRequest, 1, 0, 1);

            MPOSStatusEventArgs e = oTerminal.Session.Next(10);
            Assert.Equal(MPOSStatus.MPOSStatusConnectionError, e.Status);
            Assert.Null(e.Response);
            // The elapsed time must be between one and five seconds: no earlier than the timeout,
            // and not long after it.
            Assert.InRange(oClock.ElapsedMilliseconds, 1000, 5000);
        }

        [Fact]
        public void UpdateWithAFailingStatusAtStageFour()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();

            oTerminal.Session.Mpos.Update(null);
            var oRequest = oTerminal.Read();
            oTerminal.Reply(oRequest, 1, 0);
            // Stage 4 carries the update's own result. The same terminal then runs a second update
            // to check a different failure.
            oTerminal.Reply(oRequest, 4, (int)MPOSStatus.MPOSStatusUpdateNotFound);
            Assert.Equal(MPOSStatus.MPOSStatusUpdateNotFound, oTerminal.Session.Next().Status);

            oTerminal.Session.Mpos.Update(null);
            oRequest = oTerminal.Read();
            oTerminal.Reply(oRequest, 1, 0);
            oTerminal.Reply(oRequest, 4, (int)MPOSStatus.MPOSStatusUpdateUnsuccessful);
            MPOSStatusEventArgs e = oTerminal.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusUpdateUnsuccessful, e.Status);
            // UpdateUnsuccessful also carries COMMUNICATION_ERROR as the response's error.
            Assert.Equal("COMMUNICATION_ERROR", e.Response.getError());
        }

        [Fact]
        public void UpdateFlowFailsWhenTheRelayFails()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();
            // The flow is built directly on a connection from the terminal, with no session in
            // between.
            MPOSUpdate oFlow = new MPOSUpdate(MPOSRequest.Update(new InterfaceDataStruct { strSessionID = "U1" })) { MPOSComm = oTerminal.Connect() };

            // MakeTransaction blocks while it waits for terminal replies, so it runs on a task and
            // this thread answers them.
            Task<bool> oResult = Task.Run(oFlow.MakeTransaction);
            var oRequest = oTerminal.Read();
            oTerminal.Reply(oRequest, 1, 0);
            oTerminal.Reply(oRequest, 4, (int)MPOSStatus.MPOSStatusUpdateUnsuccessful);

            // Result waits for the flow to end, and the failed stage 4 must make the flow return
            // false.
            Assert.False(oResult.Result);
        }

        [Fact]
        public void CertificateDownloadWithNoFinalReplyReturnsFalse()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();
            TransactionFlow oFlow = new TransactionFlow { MPOSComm = oTerminal.Connect() };

            Task<bool> oResult = Task.Run(() => oFlow.DownloadCertificates(IppFrame.Ascii("P"), IppFrame.Ascii("S")));
            // Stage 1 is acknowledged with a one-second timeout and nothing more, so the download
            // must end in false instead of waiting on.
            oTerminal.Reply(oTerminal.Read(), 1, 0, 1);

            Assert.False(oResult.Result);
        }

        [Fact]
        public void RequestThatCanNotBeBuiltStillEndsInAnEvent()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();

            // A null amount keeps the request from being built, yet the session must still raise
            // an event, with status Unknown.
            oTerminal.Session.Mpos.Purchase(null, null, 978, null, 0);

            Assert.Equal(MPOSStatus.MPOSStatusUnknown, oTerminal.Session.Next(10).Status);
        }

        [Fact]
        public void FailedFlowWhoseReplyReadsOKIsReportedAsInvalid()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();
            oTerminal.Session.Mpos.Print("S1", "text");

            // The reply carries status 0 with a 30-second timeout and an extra PORT field of
            // "none". The flow still fails, and because the reply's own status reads OK, the event
            // reports InvalidResponse.
            oTerminal.Reply(oTerminal.Read(), 5, 0, 30, ("PORT", IppFrame.Ascii("none")));

            MPOSStatusEventArgs e = oTerminal.Session.Next(10);
            Assert.Equal(MPOSStatus.MPOSStatusInvalidResponse, e.Status);
        }

        [Fact]
        public void RequestKeepsItsFieldsWhenAnotherFollowsAtOnce()
        {
            GatedMpos oMpos = new GatedMpos();
            using ScriptedTerminal oTerminal = new ScriptedTerminal(oMpos);

            // Purchase returns while its request thread is held at the gate inside
            // CheckStateReady.
            oMpos.Purchase("S1", "1.00", 978, null, 0);
            // The test waits until the purchase thread has entered, so that the print below
            // arrives while that thread is held.
            Assert.True(oMpos.Entered.Wait(5000));
            // GatedMpos refuses this print because Entered is set, and the print must not change
            // the fields the held purchase will read.
            oMpos.Print("S2", "text");
            oMpos.Gate.Set();

            // Once the gate opens, the request the terminal reads is the purchase, with its own
            // METHOD and SID.
            var oRequest = oTerminal.Read();
            Assert.Equal("PURCHASE", IppFrame.Text(oRequest, "METHOD"));
            Assert.Equal("S1", IppFrame.Text(oRequest, "SID"));
        }

        /// <summary>
        /// Holds the first request's thread before it reads its fields; later requests are refused.
        /// </summary>
        sealed class GatedMpos : MPOS
        {
            /// <summary>
            /// Entered tells the test that the first call is held, and Gate releases that call.
            /// </summary>
            public ManualResetEventSlim Entered { get; } = new ManualResetEventSlim();
            public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim();

            /// <summary>
            /// The first call sets Entered and blocks on Gate before the real check runs. Any later
            /// call sees Entered set and is refused at once, without waiting.
            /// </summary>
            protected override bool CheckStateReady(string strMethod, string strSerialPort)
            {
                if (Entered.IsSet)
                    return false;
                Entered.Set();
                Gate.Wait();
                return base.CheckStateReady(strMethod, strSerialPort);
            }
        }
    }
}
