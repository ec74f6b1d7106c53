/*
 * Runs the device side of a transaction as ordered stages over an MPOSCommunication link, reading
 * responses, checking them and relaying data between the device and the payment host. FirstStage
 * sends the request and must run first: it records the request used for every later SID check,
 * along with the host address, port and fingerprint that the relay stages need. Most stages wait
 * for each read using the TIMEOUT of the previous response. On a read timeout they store a
 * response marked TIMEOUT and return false. Bad statuses go through InCaseOfError, which throws
 * only when TranslateStatus says the transaction cannot continue; such throws end a stage with
 * false.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using static iPOSSlaveSimulator.Sources.UATProtocol;
using iPOSSlaveSimulator.Sources;
using iPOSSlaveSimulator.Sources.TransactionClasses;
using System.IO;

namespace iPOSSlaveSimulator.Sources.Stages
{
    class StageHandler: NottifyStuff
    {
        /// <summary>
        /// Every stage sends and reads through this link, so it must be set before FirstStage runs.
        /// </summary>
        protected MPOSCommunication m_oMPOSCommunication = null;
        /// <summary>
        /// Latest response read, or a synthetic response carrying a TIMEOUT error after a read
        /// timeout; it is the result each stage leaves behind.
        /// </summary>
        protected MPOSResponse m_oResponse = null;
        /// <summary>
        /// Used for the first read only; each accepted response then replaces it with its TIMEOUT
        /// in seconds times 1000, so TIMEOUT 45 gives 45000.
        /// </summary>
        private int m_nStageTimeOut = 30000; // ms
        private MPOSStatus m_oStatus = MPOSStatus.MPOSStatusUnknown;
        private string m_strHostAddress = string.Empty;
        /// <summary>
        /// A value of -1 means no port has been received; EstablishSocket rejects any negative
        /// value.
        /// </summary>
        private int m_nHostPortNumber = -1;
        /// <summary>
        /// Taken from the FINGERPRINT field in FirstStage; it is passed to the host request in
        /// FourthAndFifthStage, and EstablishSocket refuses to continue without it.
        /// </summary>
        byte[] m_byteFingerprint = null;
        /// <summary>
        /// The request sent in FirstStage; the SID of every response checked later is compared
        /// against it.
        /// </summary>
        private MPOSRequest m_oRequest = null;

        //Protected methods
        protected static bool checkSid(MPOSResponse oResponse, MPOSRequest oRequest)
        {
            // A missing request or response counts as a mismatch, so a check made before
            // FirstStage has stored its request always fails.
            if (oRequest == null || oResponse == null)
            {
                return false;
            }
            if (oRequest.getSID() != oResponse.getSID())
            {
                Log.LogString.DebugInst.Add(String.Format("SID does not match, request: {0}, response: {1}",
                oRequest.getSID(), oResponse.getSID()));
                return false;
            }
            return true;
        }
        public bool FirstStage(MPOSRequest oRequest)   // non virtual public interface method
        {
            bool bRes = true;
            try
            {
                // This InCaseOfError overload only logs, so a failed send does not stop the method
                // from waiting for a reply.
                if (!m_oMPOSCommunication.SendMPOS(oRequest.ToBytes()))
                    InCaseOfError("Can not send data.", TransactionStatus.TransactionStatusAbort);

                m_oRequest = oRequest;
                // Responses with another SID are dropped and the read repeats, each time waiting
                // up to the full timeout; only a matching reply or a timeout leaves the loop.
                do
                {
                    m_oResponse = m_oMPOSCommunication.ReadMPOS(m_nStageTimeOut);
                    if (m_oResponse == null)
                    {
                        m_oResponse = new MPOSResponse();
                        m_oResponse.setError("TIMEOUT");
                        return false;
                    }
                } while (!checkSid(m_oResponse, m_oRequest));
                // Validates the status and adopts the device's timeout; a rejected status or SID
                // throws, and the catch below turns that into false.
                m_nStageTimeOut = CheckResponseAndGetTimeOut(m_oResponse);
                // IP and PORT are optional; when absent, the previous host address and port are
                // kept.
                if (m_oResponse["IP"] != null)
                    m_strHostAddress = ByteArray.ToASCII(m_oResponse["IP"]);

                if (m_oResponse["PORT"] != null)
                    m_nHostPortNumber = ByteArray.ToInt32(m_oResponse["PORT"]);

                // Overwritten on every FirstStage, and set to null when the response has no
                // FINGERPRINT.
                m_byteFingerprint = m_oResponse["FINGERPRINT"];

            }
            catch
            {
                bRes = false;
            }
            return bRes;
        }
        public bool SecondStage()
        {
            bool bRes = true;
            try
            {
                // Fallback-to-magstripe and unsupported-card statuses are logged and the next
                // response is awaited; any other status that is not OK goes to InCaseOfError,
                // which either throws and ends the stage with false, or returns so that the loop
                // reads again. Only OK ends the stage successfully.
                while (true)
                {
                    m_oResponse = m_oMPOSCommunication.ReadMPOS(m_nStageTimeOut);
                    if (m_oResponse == null)
                    {
                        m_oResponse = new MPOSResponse();
                        m_oResponse.setError("TIMEOUT");
                        return false;
                    }
                    m_oStatus = GetRespStatus(m_oResponse);
                    // The timeout is read directly instead of through CheckResponseAndGetTimeOut,
                    // so responses in this stage are not checked against the request SID.
                    m_nStageTimeOut = (ByteArray.ToInt32(m_oResponse["TIMEOUT"]) * 1000);
                    if (m_oStatus == MPOSStatus.MPOSStatusFallbackToMagstripe)
                        Log.LogString.DebugInst.Add("Transaction(Stage 2): Fallback to magstripe");
                    else if (m_oStatus == MPOSStatus.MPOSStatusNotSupportedCard)
                        Log.LogString.DebugInst.Add("Transaction(Stage 2): PayPass Card Err");
                    else if (m_oStatus != MPOSStatus.MPOSStatusOK)
                        InCaseOfError("Transaction(Stage 2): Bad Status", m_oStatus);
                    else
                        break;
                }
            }
            catch
            {
                bRes = false;
            }
            return bRes;
        }
        public bool ThirdStage()
        {
            bool bRes = true;
            try
            {
                while (true)
                {
                    m_oResponse = m_oMPOSCommunication.ReadMPOS(m_nStageTimeOut);
                    if (m_oResponse == null)
                    {
                        m_oResponse = new MPOSResponse();
                        m_oResponse.setError("TIMEOUT");
                        return false;
                    }
                    m_oStatus = GetRespStatus(m_oResponse);
                    m_nStageTimeOut = ByteArray.ToInt32(m_oResponse["TIMEOUT"]) * 1000;
                    // An invalid PIN keeps the stage waiting for the next response, while
                    // PIN-check-online ends the stage with true, just as OK does.
                    if (m_oStatus == MPOSStatus.MPOSStatusInvalidPIN)
                    {
                        Log.LogString.DebugInst.Add("Invalid pin");
                        continue;
                    }
                    if (m_oStatus == MPOSStatus.MPOSStatusPINCheckOnline)
                    {
                        Log.LogString.DebugInst.Add("Pin check online");
                        break;
                    }
                    if (m_oStatus != MPOSStatus.MPOSStatusOK)
                        InCaseOfError("Transaction(Stage 3): Bad Status", m_oStatus);
                    else
                        break;
                }
            }
            catch
            {
                bRes = false;
            }
            return bRes;
        }
        /// <summary>
        /// Relays until the device reports the processing-outcome stage: the DATA of every other
        /// response goes to the host, and the host's reply returns to the device as a HostData
        /// request that echoes the response's STAGE, SID and METHOD.
        /// </summary>
        public bool FourthAndFifthStage()
        {
            bool bRes = true;
            try
            {
                while (true)
                {
                    m_oResponse = m_oMPOSCommunication.ReadMPOS(m_nStageTimeOut);
                    byte[] oStageRaw, oSid, oDataRaw, oMethod;
                    oStageRaw = oSid = oDataRaw = oMethod = null;
                    if (m_oResponse == null)
                    {
                        m_oResponse = new MPOSResponse();
                        m_oResponse.setError("TIMEOUT");
                        return false;
                    }
                    // Checked before the stage test, so a mismatched SID or a rejected status ends
                    // the loop even on the outcome response.
                    m_nStageTimeOut = CheckResponseAndGetTimeOut(m_oResponse);
                    MPOSStage oStage = (MPOSStage)ByteArray.ToInt32(m_oResponse["STAGE"]);
                    if (oStage == MPOSStage.MPOSStageProcessingOutcome)
                        break;
                    else
                    {
                        oStageRaw = m_oResponse["STAGE"];
                        oSid = m_oResponse["SID"];
                        oDataRaw = m_oResponse["DATA"];
                        oMethod = m_oResponse["METHOD"];

                        if (oDataRaw != null && oDataRaw.Length > 0)
                        {
                            byte[] baHostRes = null;
                            // A missing certificate file is the only host error passed upward: it
                            // marks the response MISSING_CERTIFICATE and is rethrown. Any other
                            // host failure is swallowed and leaves baHostRes null.
                            try
                            {
                                baHostRes = IPAYHostCommunication.Request(m_strHostAddress, m_nHostPortNumber, oDataRaw, m_byteFingerprint);
                            }
                            catch (FileNotFoundException fe)
                            {
                                m_oResponse.setError("MISSING_CERTIFICATE");
                                throw fe;
                            }  
                            catch (Exception)
                            {}
                            // With no host reply, or with no DATA to send, the error is only
                            // logged and the loop reads the next device response.
                            if (baHostRes != null)
                            {
                                MPOSRequest oRequest = MPOSRequest.HostData(oStageRaw, oSid, baHostRes, oMethod);
                                Log.LogString.DebugInst.Add(oRequest.ToString());

                                if (!m_oMPOSCommunication.SendMPOS(oRequest.ToBytes()))
                                    InCaseOfError("Can not send data.", TransactionStatus.TransactionStatusContinue);
                            }
                            else
                                InCaseOfError("No data from HOST", TransactionStatus.TransactionStatusContinue);
                        }
                        else
                            InCaseOfError("Nothing to send to HOST", TransactionStatus.TransactionStatusContinue);
                    }
                }
            }
            catch (FileNotFoundException fe)
            {
                // Rethrown so the caller sees the missing certificate instead of a false result;
                // any other exception is logged with its stack trace and the stage returns false.
                Log.LogString.DebugInst.Add("Certificate missing.");
                throw fe;
            }
            catch (Exception ex)
            {
                Log.LogString.DebugInst.Add("Exception at Stage 4: " + ex.Message + ex.StackTrace);
                bRes = false;
            }
            return bRes;
        }
        /// <summary>
        /// The same relay loop as FourthAndFifthStage, but over one TLS connection, opened before
        /// the loop with bPrimary false and reused for every host exchange.
        /// </summary>
        public bool FourthAndFifthStageUpdate()
        {
            bool responseStatus = true;
            bool bPrimary = false;
            string strCertificateName = String.Empty;
            MPOSGetCertificate oCert = new MPOSGetCertificate();
            TcpClient sender;
            SslStream sslStream;
            EstablishSocket(bPrimary, ref strCertificateName, oCert, out sender, out sslStream);
            try
            {
                while (true)
                {
                    byte[] oStageRaw, oSid, oDataRaw, oMethod;
                    oStageRaw = oSid = oDataRaw = oMethod = null;
                    m_oResponse = m_oMPOSCommunication.ReadMPOS(m_nStageTimeOut);
                    if (m_oResponse == null)
                    {
                        m_oResponse = new MPOSResponse();
                        m_oResponse.setError("TIMEOUT");
                        return false;
                    }
                    m_nStageTimeOut = CheckResponseAndGetTimeOut(m_oResponse);
                    MPOSStage oStage = (MPOSStage)ByteArray.ToInt32(m_oResponse["STAGE"]);
                    MPOSStatus stageStatus = (MPOSStatus)ByteArray.ToInt32(m_oResponse["STATUS"]);
                    // A processing-data response whose status is not OK, OK-with-info or one of
                    // the two update-host statuses ends the stage with false, without throwing.
                    if (oStage == MPOSStage.MPOSStageProcessingOutcome)
                        break;
                    else if(oStage == MPOSStage.MPOSStageProcessingData && stageStatus != MPOSStatus.MPOSStatusOK &&
                        stageStatus != MPOSStatus.MPOSStatusOKWithInfo && stageStatus != MPOSStatus.MPOSStatusUpdateDoNotWaitHost &&
                        stageStatus != MPOSStatus.MPOSStatusUpdateWaitHost)
                    {
                        responseStatus = false;
                        break;
                    }
                    else
                    {
                        oStageRaw = m_oResponse["STAGE"];
                        oSid = m_oResponse["SID"];
                        oDataRaw = m_oResponse["DATA"];
                        oMethod = m_oResponse["METHOD"];
                        if (oDataRaw != null && oDataRaw.Length > 0)
                        {
                            byte[] baHostRes = null;
                            bool ignoreResp = false;
                            // For do-not-wait-host the data is still sent, but the host call is
                            // told to ignore the reply, and nothing is relayed back to the device
                            // before the next read.
                            if(stageStatus == MPOSStatus.MPOSStatusUpdateDoNotWaitHost)
                            {
                                ignoreResp = true;
                            }
                            baHostRes = IPAYHostCommunication.RequestUpdate(oDataRaw, sslStream, ignoreResp);
                            if (ignoreResp)
                                continue;
                            if (baHostRes != null)
                            {
                                MPOSRequest oRequest = MPOSRequest.HostData(oStageRaw, oSid, baHostRes, oMethod);
                                Log.LogString.DebugInst.Add(oRequest.ToString());
                                // These InCaseOfError overloads only log, so after a failed send
                                // or an empty host reply the loop keeps reading.
                                if (!m_oMPOSCommunication.SendMPOS(oRequest.ToBytes()))
                                    InCaseOfError("Can not send data.");
                            }
                            else
                                InCaseOfError("No data from HOST");
                        }
                        else
                            InCaseOfError("Nothing to send to HOST");
                    }
                }
            }
            catch (FileNotFoundException fe)
            {
                Log.LogString.DebugInst.Add("Certificate missing.");
                throw fe;
            }
            catch (Exception)
            {
                // Any other failure, including a SID or status rejected by
                // CheckResponseAndGetTimeOut, marks the current response COMMUNICATION_ERROR and
                // returns false.
                m_oResponse.setError("COMMUNICATION_ERROR");
                responseStatus = false;
            }
            try
            {
                // Errors while closing are ignored, for example when EstablishSocket returned
                // early and sender or sslStream is still null.
                sender.GetStream().Close();
                sender.Close();
                sslStream.Close();
            }
            catch (Exception)
            {
            }
            return responseStatus;
        }
        /// <summary>
        /// Returns false before connecting when the host address is empty or the port is negative;
        /// the fingerprint check comes only after the TCP connection is open. On success, sender
        /// and sslStream hold an authenticated TLS connection.
        /// </summary>
        private bool EstablishSocket(bool bPrimary, ref string strCertificateName, MPOSGetCertificate oCert, out TcpClient sender, out SslStream sslStream)
        {

            strCertificateName = null;

            sender = null;
            sslStream = null;
            if (String.IsNullOrEmpty(m_strHostAddress))
            {
                Log.LogString.DebugInst.Add("Invalid Host Address. Null or empty.");
                return false;
            }

            if (m_nHostPortNumber < 0)
            {
                Log.LogString.DebugInst.Add("Invalid Host Port.");
                return false;
            }

            // Parse accepts only a literal IP address and throws otherwise; that exception is not
            // caught in this method.
            IPAddress oIPAddress = IPAddress.Parse(m_strHostAddress);

            IPEndPoint oEndPoint = new IPEndPoint(oIPAddress, m_nHostPortNumber);
            try
            {
                sender = new TcpClient(m_strHostAddress, m_nHostPortNumber);
            }
            catch (Exception e)
            {
                Log.LogString.DebugInst.Add("TcpClient Exception: " + e.Message);
                return false;
            }
            if (sender == null)
                return false;

            sslStream = new SslStream(
                sender.GetStream(),
                false,
                new RemoteCertificateValidationCallback(oCert.ValidateServerCertificate),
                null);

            // A client certificate name is chosen only when the locally stored fingerprint for
            // bPrimary equals the one the device sent; otherwise strCertificateName is still null
            // when the handshake starts.
            if (m_byteFingerprint != null)
            {
                byte[] byteFingerprint = oCert.ReadFingerprints(bPrimary);
                if (oCert.equals(byteFingerprint, m_byteFingerprint) == true)
                {
                    strCertificateName = oCert.GetCertificateName(bPrimary);
                }
            }
            else
            {
                Log.LogString.DebugInst.Add("No fingerprint found.");
                return false;
            }

            try
            {
                Log.LogString.DebugInst.Add("Using SSL...");
                // Allows TLS 1.2 and 1.3; the last argument turns off revocation checking. Server
                // validation goes through the callback given to the SslStream.
                sslStream.AuthenticateAsClient(m_strHostAddress, oCert.GetX509CertificateCollection(strCertificateName), SslProtocols.Tls12 | SslProtocols.Tls13, false);
            }
            catch (AuthenticationException e)
            {
                Log.LogString.DebugInst.Add("Exception: " + e.Message);
                if (e.InnerException != null)
                {
                    Log.LogString.DebugInst.Add("Inner exception: " + e.InnerException.Message);
                }
                Log.LogString.DebugInst.Add("Authentication failed - closing the connection.");
                // A failed handshake closes the network stream, the client and the TLS stream
                // before returning false.
                sender.GetStream().Close();
                sender.Close();
                sslStream.Close();

                return false;

            }

            return true;
        }
        /// <summary>
        /// Reads a single response and discards the new timeout; a null read or a rejected SID or
        /// status throws inside the check, which yields false while m_oResponse keeps what was
        /// read.
        /// </summary>
        public bool FifthStage()
        {
            bool bRes = true;
            try
            {
                m_oResponse = m_oMPOSCommunication.ReadMPOS(m_nStageTimeOut);
                CheckResponseAndGetTimeOut(m_oResponse);
            }
            catch (Exception)
            {
                bRes = false;
            }
            return bRes;
        }
        //Private methods
        private int CheckResponseAndGetTimeOut(MPOSResponse oResp)
        {
            // Each path returns TIMEOUT seconds times 1000, for example 30 gives 30000; an
            // accepted or informational status returns it directly, and any other status goes
            // first to InCaseOfError, which throws unless that status translates to continue.
            MPOSStatus oStatus = GetRespStatus(oResp);
            // On a SID mismatch the response is marked INVALID_RESPONSE before the exception, so a
            // handler that catches NOT_SAME_SID still finds an error on the response.
            if (!checkSid(oResp, m_oRequest))
            {
                oResp.setError("INVALID_RESPONSE");
                throw new Exception("NOT_SAME_SID");
            }
            string str = ByteArray.ToASCII(oResp["METHOD"]);
            // COMPLETE_TX with OK-with-info is accepted here, but PURCHASE with OK-with-info is
            // not and falls through to InCaseOfError; UpdateRequired is accepted for every method
            // except REVERSAL, REFUND and PURCHASE.
            if ((str == "GET_STATUS" && (UATProtocol.MPOSStatus)oStatus == UATProtocol.MPOSStatus.MPOSStatusDeactivationNotFinished) ||
                oStatus == MPOSStatus.MPOSStatusOK ||
                oStatus == MPOSStatus.MPOSStatusUpdateOptional ||//New in MPOS 2.0.2
                (str == "UPDATE" && (oStatus == MPOSStatus.MPOSStatusUpdateDoNotWaitHost || oStatus == MPOSStatus.MPOSStatusUpdateWaitHost)) ||
                ((str == "REVERSAL" || str == "COMPLETE_TX" || str == "CANCEL_TX" || str == "GET_STATUS") && oStatus == MPOSStatus.MPOSStatusOKWithInfo) ||
                ((str != "REVERSAL" && str != "REFUND" && str != "PURCHASE") && oStatus == MPOSStatus.MPOSStatusUpdateRequired))
            {
                return ByteArray.ToInt32(oResp["TIMEOUT"]) * 1000;
            }
            bool addedInfo;
            // addedInfo is true for UpdateNotFound, for ActivationNotRequired, and for
            // TransactionNotFound unless METHOD is CANCEL_TX or COMPLETE_TX; TransactionNotFound
            // on GET_STATUS returns the wait, while on CANCEL_TX it goes to InCaseOfError.
            if (oStatus != MPOSStatus.MPOSStatusUpdateNotFound && oStatus != MPOSStatus.MPOSStatusActivationNotRequired &&
                !(oStatus == MPOSStatus.MPOSStatusTransactionNotFound && str != "CANCEL_TX" && str != "COMPLETE_TX"))
                addedInfo = false;
            else
                addedInfo = true;
            if (addedInfo)
            {
                return ByteArray.ToInt32(oResp["TIMEOUT"]) * 1000;
            }
            InCaseOfError("Bad status!", oStatus);
            return ByteArray.ToInt32(oResp["TIMEOUT"]) * 1000;
        }
        private MPOSStatus GetRespStatus(MPOSResponse oResp)
        {
            // A null response is only logged; the indexer access that follows then throws, and the
            // calling stage's catch turns that into false.
            if (oResp == null)
            {
                InCaseOfError("Bad response!");
            }
            return (MPOSStatus)ByteArray.ToInt32(oResp["STATUS"]);
        }
        /// <summary>
        /// This overload and the TransactionStatus one only log and never throw, so the caller
        /// always carries on after them.
        /// </summary>
        private void InCaseOfError(string strErrMessage)
        {
            // Message can be shown
            Log.LogString.DebugInst.Add(strErrMessage);
        }
        private void InCaseOfError(string strErrMessage, TransactionStatus status)
        {
            // Message can be shown
            Log.LogString.DebugInst.Add(strErrMessage);
        }
        private void InCaseOfError(string strErrMessage, MPOSStatus oStatus)
        {
            // Message can be shown
            Log.LogString.DebugInst.Add(strErrMessage);

            // When the status translates to continue, the method returns and the caller carries
            // on, as SecondStage does by reading again.
            TransactionStatus retStat = TranslateStatus((UATProtocol.MPOSStatus)oStatus);
            if (retStat != TransactionStatus.TransactionStatusContinue)
            {
                // Throwing an exception will cause the transaction to "unwind"
                throw new Exception(strErrMessage + ", status = " + oStatus);
            }

            return;
        }
    }
}
