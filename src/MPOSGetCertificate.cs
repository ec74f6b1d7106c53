/*
 * Keeps the fingerprints and the downloaded certificates as primary and secondary files in the
 * working directory, and checks TLS server certificates against those files. A server chain whose
 * only error is an untrusted root is accepted when that root is byte-for-byte identical to a saved
 * certificate file. As a transaction, it sends its request through the first stage and then the
 * fifth. TransactionFlow.downloadCertificate creates an instance without a request only to use the
 * file and comparison helpers.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using iPOSSlaveSimulator.Log;
using iPOSSlaveSimulator.Sources.Structures;


namespace iPOSSlaveSimulator.Sources
{
    class MPOSGetCertificate: TransactionFlow
    {
        public MPOSGetCertificate(MPOSRequest oRequest):base(oRequest)
        {
        }

        public MPOSGetCertificate()
        {
            
        }
        public override bool MakeTransaction()
        {
            bool bResult = true;

            // First stage send message
            if (!base.MakeTransaction())
                bResult = false;

            if (!bResult || !FifthStage())
                bResult = false;

            return bResult;
			       
        }

        /// <summary>
        /// Replaces both files in the working directory. Unlike the other helpers, this method does
        /// not catch file errors, so they reach the caller.
        /// </summary>
        public void SaveFingerprints(byte[] bytePrimaryFingerprint, byte[] byteSecondaryFingerprint)
        {
            File.WriteAllBytes("PrimaryFingerprint.dat", bytePrimaryFingerprint);
            File.WriteAllBytes("SecondaryFingerprint.dat", byteSecondaryFingerprint);
        }

        /// <summary>
        /// Returns the saved primary or secondary fingerprint, or null when the file is missing or
        /// unreadable.
        /// </summary>
        public byte [] ReadFingerprints(bool bPrimary)
        {
            string strFileName = string.Empty;
            byte [] byteFingerprint = null;

            if(bPrimary)
                strFileName = "PrimaryFingerprint.dat";
            else
                strFileName = "SecondaryFingerprint.dat";

            try
            {
                byteFingerprint = File.ReadAllBytes(strFileName);            
            }
            catch
            {
                Log.LogString.DebugInst.Add("Error reading fingerprints.");
            }

            return byteFingerprint;
        }

        /// <summary>
        /// Overwrites primary.crt or secondary.crt. Write errors are only logged, so the caller
        /// cannot tell whether the file was saved.
        /// </summary>
        public void SaveCertificates(bool bPrimary, byte[] Certificate)
        {          
            try
            {
                if (bPrimary)
                    File.WriteAllBytes("primary.crt", Certificate);
                else
                    File.WriteAllBytes("secondary.crt", Certificate);
            }
            catch
            {
                Log.LogString.DebugInst.Add("Error saving certificates.");
            }
        }

        /// <summary>
        /// Returns the name of certificate to use
        /// Throws exception when certificate name not available
        /// </summary>
        public string GetCertificateName(bool bPrimary)
        {
            string strCertificate = null;
            if (bPrimary)
                strCertificate = "primary.crt";
            else
                strCertificate = "secondary.crt";

            // Only the file's existence is checked here; its contents are not read.
            if (!File.Exists(strCertificate))
            {
                throw new FileNotFoundException("MISSING_CERTIFICATE");
            }

            return strCertificate;

        }


        
        /// <summary>
        /// Returns true for the same reference, including both null, and false when exactly one is
        /// null or the lengths differ. Otherwise it compares byte by byte, so {1,2} and {1,3}
        /// differ at index 1.
        /// </summary>
        public bool equals(byte[] a1, byte[] a2)
        {
            if (a1 == a2)
                return true;
            if (a1 != null && a2 != null)
            {
                if (a1.Length != a2.Length)
                    return false;
                for (int i = 0; i < a1.Length; i++)
                    if (a1[i] != a2[i])
                        return false;
                return true;
            }
            return false;
        }


       
        /// <summary>
        /// Has the shape of a RemoteCertificateValidationCallback. A certificate with no policy
        /// errors passes. When the only policy error is a chain error, every chain status must be
        /// NoError or an untrusted root whose root certificate matches a saved file. Any other
        /// policy error, alone or combined with chain errors, is refused.
        /// </summary>
        public bool ValidateServerCertificate(object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                if (chain == null || chain.ChainStatus == null || chain.ChainElements.Count == 0)
                {
                    Log.LogString.DebugInst.Add("Certificate error: " + sslPolicyErrors);
                    return false;
                }

                // The last chain element is the root end of the chain.
                X509Certificate2 root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;

                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    // Status is compared for equality, so an entry that combines UntrustedRoot
                    // with another flag goes to the else branch and fails.
                    if ((status.Status == X509ChainStatusFlags.UntrustedRoot) &&
                            IsDownloadedCertificate(root))
                    {
                        // An untrusted root is valid when it is one of the downloaded certificates.
                        continue;
                    }
                    else
                    {
                        if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            // If there are any other errors in the certificate chain, the certificate is invalid,
                            // so the method returns false.
                            Log.LogString.DebugInst.Add("Certificate error: " + sslPolicyErrors);
                            return false;
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for downloaded certificates, so return true.
                return true;
            }
            else
            {
                // In all other cases, return false.
                Log.LogString.DebugInst.Add("Certificate error: " + sslPolicyErrors);
                return false;
            }
        }


        /// <summary>
        /// Compares the DER bytes of the certificate with each saved file that exists; a file that
        /// cannot be loaded is logged, and the next one is tried.
        /// </summary>
        private bool IsDownloadedCertificate(X509Certificate certificate)
        {
            if (certificate == null)
                return false;

            foreach (string name in new string[] { "primary.crt", "secondary.crt" })
            {
                try
                {
                    if (File.Exists(name) &&
                        equals(new X509Certificate(name).GetRawCertData(), certificate.GetRawCertData()))
                        return true;
                }
                catch
                {
                    Log.LogString.DebugInst.Add("Error reading certificates.");
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the named file into a one-certificate collection; a missing file throws the same
        /// MISSING_CERTIFICATE FileNotFoundException as GetCertificateName.
        /// </summary>
        public X509CertificateCollection GetX509CertificateCollection(string CertificateName)
        {
            // if no certificate exit
            if (!File.Exists(CertificateName))
            {
                throw new FileNotFoundException("MISSING_CERTIFICATE");
            }

            X509Certificate2 x509 = new X509Certificate2(CertificateName);
            X509CertificateCollection collection = new X509CertificateCollection() { x509 };

            return collection;

        }
    }
}
