using System.Diagnostics;
using iPOSSlaveSimulator.Sources;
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
            Assert.Equal("EN", IppFrame.Text(oRequest, "LANG"));

            var oForeign = new System.Collections.Generic.Dictionary<string, byte[]>(oRequest) { ["SID"] = IppFrame.Ascii("S0") };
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

            oTerminal.Reply(oRequest, 1, 0, 1);

            MPOSStatusEventArgs e = oTerminal.Session.Next(10);
            Assert.Equal(MPOSStatus.MPOSStatusConnectionError, e.Status);
            Assert.Null(e.Response);
            Assert.InRange(oClock.ElapsedMilliseconds, 1000, 5000);
        }

        [Fact]
        public void UpdateWithAFailingStatusAtStageFour()
        {
            using ScriptedTerminal oTerminal = new ScriptedTerminal();

            oTerminal.Session.Mpos.Update(null);
            var oRequest = oTerminal.Read();
            oTerminal.Reply(oRequest, 1, 0);
            oTerminal.Reply(oRequest, 4, (int)MPOSStatus.MPOSStatusUpdateNotFound);
            Assert.Equal(MPOSStatus.MPOSStatusUpdateNotFound, oTerminal.Session.Next().Status);

            oTerminal.Session.Mpos.Update(null);
            oRequest = oTerminal.Read();
            oTerminal.Reply(oRequest, 1, 0);
            oTerminal.Reply(oRequest, 4, (int)MPOSStatus.MPOSStatusUpdateUnsuccessful);
            MPOSStatusEventArgs e = oTerminal.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusUpdateUnsuccessful, e.Status);
            Assert.Equal("COMMUNICATION_ERROR", e.Response.getError());
        }
    }
}
