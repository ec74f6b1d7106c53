/*
 * Tests the layer below the job flows. It covers MPOSResponse.Parse on well-formed, cut and
 * out-of-range input, how MPOSRequest builds requests and encodes print text, and how terminal
 * statuses map to transaction statuses. It also covers server certificate validation and the event
 * raised when no terminal is found. Bytes joins ASCII text and raw byte arrays, so that a packet
 * can be written as a mix of parts.
 */
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iPOSSlaveSimulator.Sources;
using iPOSSlaveSimulator.Sources.Structures;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        static byte[] Bytes(params object[] aParts)
        {
            // Strings become ASCII bytes, and any other part must be a byte array or the cast
            // throws.
            return aParts.SelectMany(o => o is string s ? Encoding.ASCII.GetBytes(s) : (byte[])o).ToArray();
        }

        [Fact]
        public void ParseReadsTextFieldsAndRawBlocks()
        {
            // The block holds CR LF and '=' bytes, so it survives whole only if the parser takes
            // it as raw data instead of splitting it on those characters.
            byte[] aBlock = { 0x00, 0x08, (byte)'\r', (byte)'\n', (byte)'=', 0x01, (byte)'\r', (byte)'\n' };
            // Two zero bytes lead the packet, and the second CERT block is followed directly by
            // METHOD with no line break between them.
            byte[] aPacket = Bytes(new byte[] { 0, 0 }, "STATUS=0\r\nDATA=", aBlock, "\r\nPRIMARY_FINGERPRINT=ab+c=\r\nCERT=", aBlock, "METHOD=GET_STATUS\r\n");

            // The third argument is an end position, not a count. Read as a count, 2 plus the
            // length would run past the array, and the out-of-range case in the next test shows
            // that such input yields nothing.
            MPOSResponse oResponse = MPOSResponse.Parse(aPacket, 2, aPacket.Length);

            Assert.Equal("0", ByteArray.ToASCII(oResponse["STATUS"]));
            Assert.Equal(aBlock, oResponse["DATA"]);
            // The trailing '=' must stay in the value, so a later '=' on the line does not split
            // the value again.
            Assert.Equal("ab+c=", ByteArray.ToASCII(oResponse["PRIMARY_FINGERPRINT"]));
            Assert.Equal(aBlock, oResponse["CERT"]);
            // getContents lists only STATUS and METHOD, in packet order, so the raw blocks and the
            // fingerprint can be reached only through the indexer.
            Assert.Equal(new[] { "STATUS", "METHOD" }, oResponse.getContents().Keys);
        }

        [Fact]
        public void ParseOfEmptyOutOfRangeOrCutInputDoesNotThrow()
        {
            byte[] aPacket = Bytes("STATUS=0\r\n");
            // The cut packet ends in a lone CR, so its last line never completes, yet the complete
            // STATUS line before it must still be read.
            byte[] aCut = Bytes("STATUS=0\r\nPRIMARY_FINGERPRINT=ab\r");
            Assert.Equal("0", ByteArray.ToASCII(MPOSResponse.Parse(aCut, 0, aCut.Length)["STATUS"]));
            // Null input, empty input, an end past the array and a start past the array all give
            // empty contents instead of an exception.
            Assert.Empty(MPOSResponse.Parse(null, 0, 5).getContents());
            Assert.Empty(MPOSResponse.Parse(new byte[0], 0, 0).getContents());
            Assert.Empty(MPOSResponse.Parse(aPacket, 0, aPacket.Length + 1).getContents());
            Assert.Empty(MPOSResponse.Parse(aPacket, aPacket.Length + 1, 2).getContents());
        }

        [Fact]
        public void RequestIsKeyValueLinesInTheOrderSet()
        {
            InterfaceDataStruct oData = new InterfaceDataStruct { strSessionID = "S1", strSum = "1.50", nCurrCode = 978, strRefCode = "R7",
                oLang = UATProtocol.RequestLanguage.RequestLanguageEnglish };

            string strRequest = ByteArray.ToASCII(MPOSRequest.Purchase(oData).ToBytes());

            // The fixed PROTOCOL and VERSION lines come first, then the fields in the order
            // Purchase sets them, each ending in CR LF. PRINT_RECEIPT is written as 0 although the
            // data struct never sets it, and the currency goes out as the number given.
            Assert.Equal("PROTOCOL=IPP\r\nVERSION=106\r\nMETHOD=PURCHASE\r\nSID=S1\r\nAMOUNT=1.50\r\nCURRENCY=978\r\nLANG=EN\r\nPRINT_RECEIPT=0\r\nREFERENCE=R7\r\n", strRequest);
        }

        [Fact]
        public void PrintDataIsEncodedByLanguage()
        {
            InterfaceDataStruct oData = new InterfaceDataStruct { strSessionID = "S1", strPrintData = "čšž" };

            oData.oLang = UATProtocol.RequestLanguage.RequestLanguageCroatian;
            // Croatian gives one byte for each of the three characters, while Bulgarian turns each
            // character into '?'. The value is read raw through the indexer.
            Assert.Equal(new byte[] { 0xE8, 0x9A, 0x9E }, MPOSRequest.Print(oData, "PRINT_EXT")["PRINT_DATA"]);
            oData.oLang = UATProtocol.RequestLanguage.RequestLanguageBulgarian;
            Assert.Equal(Encoding.ASCII.GetBytes("???"), MPOSRequest.Print(oData, "PRINT_EXT")["PRINT_DATA"]);
            // With REPRINT_RECEIPT the print text is not sent at all, so the field is absent and
            // the indexer gives null.
            Assert.Null(MPOSRequest.Print(oData, "REPRINT_RECEIPT")["PRINT_DATA"]);
        }

        [Theory]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusOKWithInfo, TransactionStatus.TransactionStatusContinue)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusTerminalBusy, TransactionStatus.TransactionStatusBusy)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusInvalidReversalAmount, TransactionStatus.TransactionStatusDataNotCorrect)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusNoCardFound, TransactionStatus.TransactionStatusAbort)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusSSLError, TransactionStatus.TransactionStatusHostCommunicationFail)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusMaxPINCountExceeded, TransactionStatus.TransactionStatusCardBlocked)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusPINCheckOnline, TransactionStatus.TransactionStatusUnknown)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusUserCancel, TransactionStatus.TransactionStatusUserCancel)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusReversalNotFound, TransactionStatus.TransactionStatusNotFound)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusNoPaper, TransactionStatus.PrinterStatusNoPaper)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusUpdateWaitHost, TransactionStatus.UpdateWaitHost)]
        [InlineData(UATProtocol.MPOSStatus.MPOSStatusUnsupportedProtocolVersion, TransactionStatus.TransactionStatusAbort)]
        public void TranslateStatusGroupsTheTerminalStatuses(UATProtocol.MPOSStatus oStatus, TransactionStatus oExpected)
        {
            // Several terminal statuses share one transaction status: both NoCardFound and
            // UnsupportedProtocolVersion map to Abort, and PINCheckOnline falls to Unknown.
            Assert.Equal(oExpected, NottifyStuff.TranslateStatus(oStatus));
        }

        [Fact]
        public void HostCertificateMustBeDownloadedAndNamedForTheHost()
        {
            using Stubs.HostStandIns oHosts = new Stubs.HostStandIns("127.0.0.1", 0, 0);
            // The certificate is written under primary.crt, the name GetStatus stores the payment
            // certificate under, so the validator finds it as a downloaded certificate.
            File.WriteAllBytes("primary.crt", oHosts.PaymentCertificate.RawData);
            using X509Chain oChain = new X509Chain();
            // Revocation checking is turned off so that the chain builds without any online
            // revocation lookup.
            oChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            oChain.Build(oHosts.PaymentCertificate);
            MPOSGetCertificate oCertificate = new MPOSGetCertificate();

            // A chain error alone is accepted for the stored certificate, but the same call fails
            // once a name mismatch is added.
            Assert.True(oCertificate.ValidateServerCertificate(null, oHosts.PaymentCertificate, oChain, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(oCertificate.ValidateServerCertificate(null, oHosts.PaymentCertificate, oChain,
                SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            File.Delete("primary.crt");
        }

        [Fact]
        public void NoTerminalAttachedGivesOneDeviceNotFoundEvent()
        {
            // The test assumes no terminal is attached to the machine, so the port lookup finds
            // nothing.
            Assert.Null(PC_API_Console.Program.GetPAXPort());
            Session oSession = new Session("/dev/ttyNoTerminal");

            oSession.Mpos.GetStatus();

            // The session is opened on a port path with no device behind it, so the status request
            // must end in DeviceNotFound.
            Assert.Equal(MPOSStatus.MPOSStatusDeviceNotFound, oSession.Next(10).Status);
            // Quiet returning true means no second event arrives within the wait, so the failure
            // is reported once.
            Assert.True(oSession.Quiet(1000));
        }
    }
}
