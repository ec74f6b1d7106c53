/*
 * Drives one request at a time through the stage methods inherited from StageHandler, and exposes
 * the last response and the serial link. MakeTransaction sends the stored request with FirstStage,
 * and subclasses append later stages. The certificate, status, cancel and complete helpers each
 * replace the stored request with a newly built one and run their own stage sequence. In each
 * sequence, a later stage runs only after the previous one succeeded.
 */
using System;

using iPOSSlaveSimulator.Log;
using iPOSSlaveSimulator.Sources.Structures;

namespace iPOSSlaveSimulator.Sources
{
    class TransactionFlow: iPOSSlaveSimulator.Sources.Stages.StageHandler
    {
        /// <summary>
        /// FirstStage sends this request; the helper methods overwrite it.
        /// </summary>
        protected MPOSRequest m_oRequest = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="oRequest"> MPOS request </param>
        public TransactionFlow(MPOSRequest oRequest)
        {
            m_oRequest = oRequest;
        }
        public TransactionFlow()
        {
            
        }

		/// <summary>
		/// Exposes the base class's m_oMPOSCommunication field.
		/// </summary>
		public MPOSCommunication MPOSComm
		{	get
			{	return m_oMPOSCommunication;}
			set
			{	m_oMPOSCommunication = value;}
		}

        
        /// <summary>
        /// Sends the stored request with FirstStage only; overrides call this first and add later
        /// stages when it succeeds.
        /// </summary>
        public virtual bool MakeTransaction()
        {
            return FirstStage(m_oRequest);
        }

        public MPOSResponse Response
        {
            get { return m_oResponse; }
        }
		 
		 /// <summary>
		 /// Fetches the primary first and the secondary only if the primary run succeeded. The
		 /// result reflects the stage runs, not whether a certificate file was saved.
		 /// </summary>
		 public bool DownloadCertificates(byte[] primary, byte[] secondary)
        {
            bool bResult = true;

            //download primary certificate
            Log.LogString.DebugInst.Add("Downloading certificates.");

            
            bResult = downloadCertificate(primary, true);
            if(bResult)
                bResult = downloadCertificate(secondary, false);
            
            return bResult;
        }

        public bool downloadCertificate(byte[] fingerprint, bool bPrimary)
        {
            bool bResult = true;
            // Each download uses a fresh GUID as its session id.
            string strSessionId = Guid.NewGuid().ToString();

            // Create Host request
            m_oRequest = MPOSRequest.GetCertificate(strSessionId, fingerprint);

            // Cretate Send 
            bResult = FirstStage(m_oRequest);

            // Process response
            if (bResult)
                bResult = FifthStage();

            // The status is read only when the stages succeeded; a failed stage may leave no
            // response or one without STATUS.
            MPOSResponse oResponse = this.Response;
            MPOSGetCertificate oMPOSCert = new MPOSGetCertificate();
            UATProtocol.MPOSStatus oStatus = UATProtocol.MPOSStatus.MPOSStatusUnknown;
            if (bResult)
                oStatus = (UATProtocol.MPOSStatus)ByteArray.ToInt32(oResponse["STATUS"]);

            // The received fingerprint is compared with the one saved by SaveFingerprints. A
            // missing file reads as null and fails against any non-null received fingerprint.
            if (oStatus == UATProtocol.MPOSStatus.MPOSStatusOK)
            {
                // get sent fingerprint
                byte[] sendFingerprint = oMPOSCert.ReadFingerprints(bPrimary);

                // get recieved fingerprint
                byte[] certFingerprint = oResponse["FINGERPRINT"];

                //validate fingerprint
                if (oMPOSCert.equals(sendFingerprint, certFingerprint) == true)
                {
                    byte[] certField = oResponse["CERT"];

                    // The CERT value starts with a PACKET_HEADER_SIZE-byte header that is stripped
                    // before saving, so a 1000-byte field saves 1000 minus that size. A field
                    // shorter than the header gives a negative array size and throws.
                    byte[] certificate = new byte[certField.Length - UATProtocol.PACKET_HEADER_SIZE];

                    System.Buffer.BlockCopy(certField, UATProtocol.PACKET_HEADER_SIZE, certificate, 0, certField.Length - UATProtocol.PACKET_HEADER_SIZE);

                    oMPOSCert.SaveCertificates(bPrimary, certificate);

                }
            }
            // A fingerprint mismatch still returns the stage result.
            return bResult;
        }

        /// <summary>
        /// Sends GET_STATUS under a fresh session id and runs FifthStage only if sending succeeded;
        /// the status is left in Response for the caller.
        /// </summary>
        public bool CheckLastTransStatus(UATProtocol.RequestLanguage oLang)
        {
            bool bResult = true;

            // Create and send previous transaction retrieval request
            Log.LogString.DebugInst.Add("Running Get Last Transaction"); 
            string strSessionId = Guid.NewGuid().ToString();
            m_oRequest = MPOSRequest.GetTransactionStatus(strSessionId, oLang);
            bResult = FirstStage(m_oRequest);

            if (bResult)
                bResult = FifthStage();


            return bResult;

        }

        /// <summary>
        /// Builds a CANCEL_TX request, logs it and sends it, and only on success runs the combined
        /// fourth and fifth stages. CompleteLastTransaction follows the same sequence with
        /// COMPLETE_TX.
        /// </summary>
        public bool CancelLastTransaction(string strSessionID, string strOriginalSessionID, 
UATProtocol.RequestLanguage oLang)
		{
        	bool bResult = true;
					
			// Create and send notify advice message
			m_oRequest = MPOSRequest.CancelTransaction(strSessionID, strOriginalSessionID, oLang);
            Log.LogString.DebugInst.Add(m_oRequest.ToString());
            bResult = FirstStage(m_oRequest);
            if (bResult) bResult = FourthAndFifthStage();
			
			return bResult;
		}

        public bool CompleteLastTransaction(string strSessionID, string strOriginalSessionID,
            UATProtocol.ReceiptType oReceiptType, string strCredential, UATProtocol.RequestLanguage oLang)
        {
            bool bResult = true;

            // Create and send notify advice message
            m_oRequest = MPOSRequest.CompleteTransaction(strSessionID, strOriginalSessionID, oReceiptType, strCredential, oLang);
            Log.LogString.DebugInst.Add(m_oRequest.ToString());
            bResult = FirstStage(m_oRequest);
            if (bResult) bResult = FourthAndFifthStage();

            return bResult;
        }
    }
}
