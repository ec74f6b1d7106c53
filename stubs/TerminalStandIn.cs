// Stand-in for the card-payment terminal, a device that can't be had here. It answers the requests
// that src/ sends over the serial line with the stages that src/ reads, hands its transactions to
// the host stand-ins through MPOS's relay, and prints PRINT_EXT data on its own output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using static Stubs.IppFrame;

namespace Stubs
{
    public sealed class TerminalStandIn : IDisposable
    {
        const int nTimeout = 30;
        static readonly string[] aCurrencies = { "978", "840", "975" };

        readonly PseudoTerminal m_oPort;
        readonly HostStandIns m_oHosts;
        readonly TextWriter m_oPrinter;
        readonly HashSet<string> m_oTransactions = new HashSet<string>();

        public TerminalStandIn(HostStandIns oHosts, TextWriter oPrinter)
        {
            m_oHosts = oHosts;
            m_oPrinter = oPrinter;
            m_oPort = new PseudoTerminal("Terminal_Stand-in");
            new Thread(Run) { IsBackground = true }.Start();
        }

        public string LinkPath => m_oPort.LinkPath;
        public string SlavePath => m_oPort.SlavePath;

        void Run()
        {
            try
            {
                Dictionary<string, byte[]> oRequest = Read(m_oPort.Master);
                while (oRequest != null)
                    oRequest = Answer(oRequest) ?? Read(m_oPort.Master);
            }
            catch (IOException)
            {
                // the port was closed
            }
        }

        /// <summary>
        /// Answers one request; returns a frame that arrived in its place while a host answer was
        /// awaited, which is then taken as the next request.
        /// </summary>
        Dictionary<string, byte[]> Answer(Dictionary<string, byte[]> oRequest)
        {
            switch (Text(oRequest, "METHOD"))
            {
                case "GET_STATUS":
                    Reply(oRequest, 1, 0);
                    Reply(oRequest, 5, 0, ("PRIMARY_FINGERPRINT", Ascii(HostStandIns.Fingerprint(m_oHosts.PaymentCertificate))),
                        ("SECONDARY_FINGERPRINT", Ascii(HostStandIns.Fingerprint(m_oHosts.UpdateCertificate))));
                    return null;
                case "GET_CERTIFICATE":
                    X509Certificate2 oCertificate = new[] { m_oHosts.PaymentCertificate, m_oHosts.UpdateCertificate }
                        .FirstOrDefault(c => HostStandIns.Fingerprint(c) == Text(oRequest, "FINGERPRINT"));
                    if (oCertificate == null)
                    {
                        Reply(oRequest, 1, 37);
                        return null;
                    }
                    Reply(oRequest, 1, 0);
                    Reply(oRequest, 5, 0, ("FINGERPRINT", oRequest["FINGERPRINT"]), ("CERT", oCertificate.RawData));
                    return null;
                case "PURCHASE":
                case "REFUND":
                    if (!decimal.TryParse(Text(oRequest, "AMOUNT"), NumberStyles.Number, CultureInfo.InvariantCulture, out _) ||
                        !aCurrencies.Contains(Text(oRequest, "CURRENCY")))
                    {
                        Reply(oRequest, 1, 2);
                        return null;
                    }
                    Reply(oRequest, 1, 0, PaymentHost());
                    Reply(oRequest, 2, 0);
                    Reply(oRequest, 3, 0);
                    m_oTransactions.Add(Text(oRequest, "SID"));
                    return Relay(oRequest);
                case "REVERSAL":
                case "CANCEL_TX":
                case "COMPLETE_TX":
                    if (!m_oTransactions.Contains(Text(oRequest, "SID_ORIGINAL") ?? ""))
                    {
                        Reply(oRequest, 1, 17);
                        Reply(oRequest, 5, 17);
                        return null;
                    }
                    Reply(oRequest, 1, 0, PaymentHost());
                    return Relay(oRequest);
                case "ACTIVATE":
                case "DEACTIVATE":
                    Reply(oRequest, 1, 0, PaymentHost());
                    return Relay(oRequest);
                case "UPDATE":
                    return RunUpdate(oRequest);
                case "PRINT_EXT":
                    byte[] aPrintData = oRequest.GetValueOrDefault("PRINT_DATA");
                    if (aPrintData == null || aPrintData.Length == 0)
                    {
                        Reply(oRequest, 5, 23);
                        return null;
                    }
                    Encoding oEncoding = Text(oRequest, "LANG") == "HR" ? CodePagesEncodingProvider.Instance.GetEncoding("windows-1250") : Encoding.ASCII;
                    m_oPrinter.WriteLine(oEncoding.GetString(aPrintData));
                    Reply(oRequest, 5, 0);
                    return null;
                default:
                    Reply(oRequest, 1, 4);
                    return null;
            }
        }

        (string, byte[])[] PaymentHost()
        {
            return new[] { ("IP", Ascii(m_oHosts.Address)), ("PORT", Ascii(m_oHosts.PaymentPort.ToString())),
                ("FINGERPRINT", Ascii(HostStandIns.Fingerprint(m_oHosts.PaymentCertificate))) };
        }

        /// <summary>
        /// Stage 4 hands the transaction's own fields to the payment host through MPOS; stage 5 reports the host's authorization code.
        /// </summary>
        Dictionary<string, byte[]> Relay(Dictionary<string, byte[]> oRequest)
        {
            string strFields = string.Join("\n", oRequest.Select(kvp => kvp.Key + "=" + Encoding.ASCII.GetString(kvp.Value)));
            Reply(oRequest, 4, 0, ("DATA", Ascii(strFields)));
            Dictionary<string, byte[]> oAnswer = Read(m_oPort.Master);
            if (!IsHostAnswer(oAnswer, oRequest))
                return oAnswer;
            string strAuthCode = HostPayload(oAnswer).Split('\n').FirstOrDefault(s => s.StartsWith("AUTH_CODE="))?.Substring(10) ?? "";
            Reply(oRequest, 5, 0, ("AUTH_CODE", Ascii(strAuthCode)));
            return null;
        }

        /// <summary>
        /// Asks the update host for each block through MPOS (wait for host), then tells it the update is
        /// done (do not wait) and reports the version that the received image carries.
        /// </summary>
        Dictionary<string, byte[]> RunUpdate(Dictionary<string, byte[]> oRequest)
        {
            Reply(oRequest, 1, 0, ("IP", Ascii(m_oHosts.Address)), ("PORT", Ascii(m_oHosts.UpdatePort.ToString())),
                ("FINGERPRINT", Ascii(HostStandIns.Fingerprint(m_oHosts.UpdateCertificate))));
            StringBuilder oImage = new StringBuilder();
            for (int nBlock = 0, nCount = 1; nBlock < nCount; nBlock++)
            {
                Reply(oRequest, 4, 32, ("DATA", Ascii("GET_BLOCK " + nBlock)));
                Dictionary<string, byte[]> oAnswer = Read(m_oPort.Master);
                if (!IsHostAnswer(oAnswer, oRequest))
                    return oAnswer;
                string strPayload = HostPayload(oAnswer);
                int nNewLine = strPayload.IndexOf('\n');
                nCount = int.Parse(strPayload.Substring(0, nNewLine).Split('/')[1]);
                oImage.Append(strPayload.Substring(nNewLine + 1));
            }
            Reply(oRequest, 4, 31, ("DATA", Ascii("DONE")));
            string strVersion = oImage.ToString().Split('\n')[0].Replace("VERSION=", "");
            Reply(oRequest, 5, 0, ("CURRENT_VERSION", Ascii(strVersion)));
            return null;
        }

        static bool IsHostAnswer(Dictionary<string, byte[]> oFrame, Dictionary<string, byte[]> oRequest)
        {
            return oFrame != null && oFrame.ContainsKey("DATA") && Text(oFrame, "SID") == Text(oRequest, "SID");
        }

        /// <summary>
        /// The DATA that MPOS relays back is the host's own frame: a 2-byte length, then the bytes.
        /// </summary>
        static string HostPayload(Dictionary<string, byte[]> oAnswer)
        {
            return Encoding.ASCII.GetString(oAnswer["DATA"], 2, oAnswer["DATA"].Length - 2);
        }

        /// <summary>
        /// MPOS drops what arrives before it starts to read, so each reply comes after a short wait,
        /// as a terminal's would while it waits on a card or a PIN.
        /// </summary>
        void Reply(Dictionary<string, byte[]> oRequest, int nStage, int nStatus, params (string, byte[])[] aFields)
        {
            Thread.Sleep(500);
            WriteReply(m_oPort.Master, oRequest, nStage, nStatus, nTimeout, aFields);
        }

        public void Dispose()
        {
            m_oPort.Dispose();
        }
    }
}
