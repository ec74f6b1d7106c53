// Stand-ins for the bank's payment host and update host, servers that can't be had here: two TLS 1.3
// servers on a local address with self-signed certificates made at start. The payment host answers
// each relayed frame with an approval computed from it; the update host serves an update image
// block by block on one connection.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class HostStandIns : IDisposable
    {
        public const string UpdateVersion = "2.1.0";
        const int nBlockSize = 100;
        static readonly byte[] aImage = Encoding.ASCII.GetBytes("VERSION=" + UpdateVersion + "\n" + new string('#', 250));

        readonly TcpListener m_oPaymentListener;
        readonly TcpListener m_oUpdateListener;

        public HostStandIns(string strAddress, int nPaymentPort, int nUpdatePort)
        {
            Address = strAddress;
            PaymentCertificate = MakeCertificate("Payment host stand-in", strAddress);
            UpdateCertificate = MakeCertificate("Update host stand-in", strAddress);
            m_oPaymentListener = Listen(nPaymentPort, PaymentCertificate, ServePayment);
            m_oUpdateListener = Listen(nUpdatePort, UpdateCertificate, ServeUpdate);
        }

        public string Address { get; }
        public X509Certificate2 PaymentCertificate { get; }
        public X509Certificate2 UpdateCertificate { get; }
        public int PaymentPort => ((IPEndPoint)m_oPaymentListener.LocalEndpoint).Port;
        public int UpdatePort => ((IPEndPoint)m_oUpdateListener.LocalEndpoint).Port;

        /// <summary>
        /// What the terminal reports for a certificate: base64 of its SHA-256 hash.
        /// </summary>
        public static string Fingerprint(X509Certificate2 oCertificate)
        {
            return Convert.ToBase64String(SHA256.HashData(oCertificate.RawData));
        }

        static X509Certificate2 MakeCertificate(string strName, string strAddress)
        {
            using RSA oKey = RSA.Create(2048);
            CertificateRequest oRequest = new CertificateRequest("CN=" + strName, oKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder oNames = new SubjectAlternativeNameBuilder();
            oNames.AddIpAddress(IPAddress.Parse(strAddress));
            oRequest.CertificateExtensions.Add(oNames.Build());
            using X509Certificate2 oCertificate = oRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(oCertificate.Export(X509ContentType.Pfx), null);
        }

        TcpListener Listen(int nPort, X509Certificate2 oCertificate, Action<Stream> oServe)
        {
            TcpListener oListener = new TcpListener(IPAddress.Parse(Address), nPort);
            oListener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient oClient = oListener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            using (oClient)
                            using (SslStream oStream = new SslStream(oClient.GetStream()))
                            {
                                try
                                {
                                    oStream.AuthenticateAsServer(oCertificate, false, SslProtocols.Tls13, false);
                                    oServe(oStream);
                                }
                                catch (Exception e) when (e is IOException || e is AuthenticationException)
                                {
                                    Console.Error.WriteLine("host stand-in: " + e.Message);
                                }
                            }
                        });
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            return oListener;
        }

        /// <summary>
        /// A relayed frame is the terminal's DATA block, whose 2-byte size counts itself.
        /// </summary>
        static byte[] ReadRelayedFrame(Stream oStream)
        {
            byte[] aHeader = IppFrame.ReadExactly(oStream, 2);
            if (aHeader == null)
                return null;
            return IppFrame.ReadExactly(oStream, ((aHeader[0] << 8) | aHeader[1]) - 2);
        }

        static void ServePayment(Stream oStream)
        {
            byte[] aFrame = ReadRelayedFrame(oStream);
            if (aFrame == null)
                return;
            string strAuthCode = Convert.ToHexString(SHA256.HashData(aFrame)).Substring(0, 6);
            oStream.Write(IppFrame.HostFrame(Encoding.ASCII.GetBytes("APPROVAL=APPROVED\nAUTH_CODE=" + strAuthCode)));
        }

        /// <summary>
        /// Answers "GET_BLOCK n" with "n/count" on a line and the block; any other frame ends the update unanswered.
        /// </summary>
        static void ServeUpdate(Stream oStream)
        {
            int nCount = (aImage.Length + nBlockSize - 1) / nBlockSize;
            byte[] aFrame;
            while ((aFrame = ReadRelayedFrame(oStream)) != null)
            {
                string strAsk = Encoding.ASCII.GetString(aFrame);
                if (!strAsk.StartsWith("GET_BLOCK ") || !int.TryParse(strAsk.Substring(10), out int nBlock) || nBlock < 0 || nBlock >= nCount)
                    return;
                byte[] aBlock = aImage.Skip(nBlock * nBlockSize).Take(nBlockSize).ToArray();
                oStream.Write(IppFrame.HostFrame(Encoding.ASCII.GetBytes(nBlock + "/" + nCount + "\n").Concat(aBlock).ToArray()));
            }
        }

        public void Dispose()
        {
            m_oPaymentListener.Stop();
            m_oUpdateListener.Stop();
        }
    }
}
