/*
 * Drives a payment terminal over a serial port for a caller that only sees status events. Each
 * public request method fills the shared m_oInterfaceData with a session ID, a method name and its
 * arguments, then starts a worker thread and passes that data to it. The worker connects, builds
 * an MPOSRequest and a matching flow object, runs the flow, and reports the outcome through
 * NottifyParentAboutStatus or NottifyParentAboutStatusWithNoResponse. Both raise the
 * status-changed event of the NottifyStuff base. Complete and Cancel use a separate settlement
 * thread that acts on whatever flow m_oTranFlow currently holds, which is the initial
 * TransactionFlow if no transaction request has run yet.
 */
using System;
using System.IO.Ports;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Threading;
using iPOSSlaveSimulator.Sources;
using iPOSSlaveSimulator.Sources.Stages;
using iPOSSlaveSimulator.Sources.TransactionClasses;
using iPOSSlaveSimulator.Sources.Structures;

namespace iPOSSlaveSimulator.Sources
{
	public class MPOS: NottifyStuff
	{
        /// <summary>
        /// The worker threads read this property when they run, not when the request is queued, so
        /// a change made in between affects a request that is already pending.
        /// </summary>
        public string SerialPort
        {
            get { return m_strSerialPort; }
            set { m_strSerialPort = value; }
        }
        /// <summary>
        /// The worker copies this into the request data before building a request; GET_STATUS,
        /// COMPLETE_TX and CANCEL_TX pass it straight to the flow instead.
        /// </summary>
        public UATProtocol.RequestLanguage Language
        {
            get { return m_oLang; }
            set { m_oLang = value; }
        }

        public int PrinterLineChars
        {
            get { return m_nPrinterLineChars; }
            set { m_nPrinterLineChars = value; }
        }

        public void Purchase(string sid, string fSum, int nCurrCode, string strRefCode, int nReceiptConfiguration)
        {
            // A null or empty sid is replaced by a fresh GUID string, so every request carries a
            // session ID; GetStatus skips this test and always generates one.
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "PURCHASE";
            m_oInterfaceData.strSum = fSum;
            m_oInterfaceData.nCurrCode = nCurrCode;
            m_oInterfaceData.strRefCode = strRefCode;
            m_oInterfaceData.nReceiptConfiguration = nReceiptConfiguration;

            StartCommunicationThread();
        }

        public void Reversal(string sid, string originalSid, string fSum, int nCurrCode, UATProtocol.ReversalReason reason)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "REVERSAL";
            // strRefCode and nReceiptConfiguration are not set here, so they keep whatever an
            // earlier Purchase or Refund left in the shared data.
            m_oInterfaceData.strOriginalSessionID = originalSid;
            m_oInterfaceData.strSum = fSum;
            m_oInterfaceData.nCurrCode = nCurrCode;
            m_oInterfaceData.oReason = reason;
            StartCommunicationThread();
        }
        public void Refund(string sid, string fSum, int nCurrCode, string strRefCode, int nReceiptConfiguration)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "REFUND";
            m_oInterfaceData.strSum = fSum;
            m_oInterfaceData.nCurrCode = nCurrCode;
            m_oInterfaceData.strRefCode = strRefCode;
            m_oInterfaceData.nReceiptConfiguration = nReceiptConfiguration;

            StartCommunicationThread();
        }
        public void Cancel(string sid, string strOriginalSessionID)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strOriginalSessionID = strOriginalSessionID;
            m_oInterfaceData.strMethod = "CANCEL_TX";

            // Cancel builds no new request: the settlement thread calls CancelLastTransaction on
            // the flow currently held in m_oTranFlow.
            StartSettlementThread();
        }
        public void Complete(string sid, string strOriginalSessionID, UATProtocol.ReceiptType oReceiptType, string strCredentials)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strOriginalSessionID = strOriginalSessionID;
            m_oInterfaceData.strMethod = "COMPLETE_TX";
            m_oInterfaceData.oReceiptType = oReceiptType;
            m_oInterfaceData.strCredentials = strCredentials;

            // The receipt type and credentials reach the device through CompleteLastTransaction on
            // the current flow, not through a new MPOSRequest.
            StartSettlementThread();
        }
        public void Print(string sid, string printData)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "PRINT_EXT";
            m_oInterfaceData.strPrintData = printData;
            StartCommunicationThread();
        }
        public void GetStatus()
        {
            m_oInterfaceData.strSessionID = Guid.NewGuid().ToString();
            m_oInterfaceData.strMethod = "GET_STATUS";

            StartCommunicationThread();
        }
        public void Activate(string sid)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "ACTIVATE";
            StartCommunicationThread();
        }
        public void Update(string sid)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "UPDATE";
            StartCommunicationThread();
        }
        public void Deactivate(string sid)
        {
            m_oInterfaceData.strSessionID = (sid == null || sid == "") ? Guid.NewGuid().ToString() : sid;
            m_oInterfaceData.strMethod = "DEACTIVATE";
            StartCommunicationThread();
        }
        private void StartCommunicationThread()
        {
            // Each call starts its own thread and returns at once; the result arrives only through
            // the status-changed event.
            Thread work = new Thread(ThreadRun);
            // The thread gets its own copy of the request fields, so a following call can't change them.
            work.Start(m_oInterfaceData);
        }
        private void ThreadRun(object oData)
        {
            InterfaceDataStruct oInterfaceData = (InterfaceDataStruct)oData;
            // If CheckStateReady refuses this method on this port, the thread ends without raising
            // any event.
            if (!CheckStateReady(oInterfaceData.strMethod, m_strSerialPort))
                return;

            try
            {
                using (MPOSCommunication oMPOSCommunication = new MPOSCommunication())
                {
                    // The existing flow gets this connection because GET_STATUS runs on it; the
                    // other methods replace m_oTranFlow in the switch and attach the connection to
                    // the new flow later.
                    m_oTranFlow.MPOSComm = oMPOSCommunication;

                    if (!MakeConn(oMPOSCommunication, this.SerialPort))
                    {
                        // A port that cannot be opened or a device that does not connect is
                        // reported only as device-not-found, with no response attached.
                        NottifyParentAboutStatusWithNoResponse(MPOSStatus.MPOSStatusDeviceNotFound);
                        return;
                    }

                    MPOSResponse oResponse = null;
                    oInterfaceData.oLang = m_oLang;
                    switch (oInterfaceData.strMethod)
                    {
                        case "GET_STATUS":
                            // GET_STATUS is reported at once here; its response is examined again
                            // after the switch so that certificate fingerprints can be stored.
                            m_oTranFlow.CheckLastTransStatus(this.Language);
                            if (m_oTranFlow.Response != null)
                                m_oTranFlow.Response.ComPort = oMPOSCommunication.getPortName();
                            NottifyParentAboutStatus(m_oTranFlow.Response);
                            break;
                        case "PURCHASE":
                            // Each transaction method builds its request from the copied data and
                            // replaces m_oTranFlow with the matching flow class; REFUND is run by
                            // TransactionVoid.
                            m_oTransRequest = MPOSRequest.Purchase(oInterfaceData);
                            m_oTranFlow = new TransactionPurchase(m_oTransRequest);
                            break;
                        case "REFUND":
                            m_oTransRequest = MPOSRequest.Refund(oInterfaceData);
                            m_oTranFlow = new TransactionVoid(m_oTransRequest);
                            break;
                        case "REVERSAL":
                            m_oTransRequest = MPOSRequest.Reversal(oInterfaceData, "");
                            m_oTranFlow = new TransactionReversal(m_oTransRequest);
                            break;
                        case "PRINT_EXT":
                            m_oTransRequest = MPOSRequest.Print(oInterfaceData, "PRINT_EXT");
                            m_oTranFlow = new MPOSPrint(m_oTransRequest);
                            break;
                        case "ACTIVATE":
                            m_oTransRequest = MPOSRequest.Activate(oInterfaceData);
                            m_oTranFlow = new MPOSActivate(m_oTransRequest);
                            break;
                        case "UPDATE":
                            m_oTransRequest = MPOSRequest.Update(oInterfaceData);
                            m_oTranFlow = new MPOSUpdate(m_oTransRequest);
                            break;
                        case "REPRINT_RECEIPT":
                            m_oTransRequest = MPOSRequest.Print(oInterfaceData, "REPRINT_RECEIPT");
                            m_oTranFlow = new MPOSPrint(m_oTransRequest);
                            break;
                        case "DEACTIVATE":
                            m_oTransRequest = MPOSRequest.Deactivate(oInterfaceData);
                            m_oTranFlow = new MPOSDeactivate(m_oTransRequest);
                            break;
                        case "GET_CERTIFICATE":
                            MPOSGetCertificate getCert = new MPOSGetCertificate();
                            // The fingerprint that was stored earlier for the choice in
                            // bPrimaryFingerprint is sent to the device inside the request.
                            byte[] cert = getCert.ReadFingerprints(oInterfaceData.bPrimaryFingerprint);
                            m_oTransRequest = MPOSRequest.GetCertificate(oInterfaceData.strSessionID, cert);
                            m_oTranFlow = new MPOSGetCertificate(m_oTransRequest);
                            break;
                        // An unrecognised method builds nothing and is not in the list below, so
                        // the thread ends without an event.
                        default:
                            break;
                    }

                    // This list must match the switch cases that build a new flow, because only
                    // those cases leave m_oTransRequest and m_oTranFlow set for this request.
                    if (oInterfaceData.strMethod == "PURCHASE" ||
                        oInterfaceData.strMethod == "REVERSAL" ||
                        oInterfaceData.strMethod == "REFUND" ||
                        oInterfaceData.strMethod == "PRINT_EXT" ||
                        oInterfaceData.strMethod == "ACTIVATE" ||
                        oInterfaceData.strMethod == "UPDATE" ||
                        oInterfaceData.strMethod == "REPRINT_RECEIPT" ||
                        oInterfaceData.strMethod == "DEACTIVATE" ||
                        oInterfaceData.strMethod == "GET_CERTIFICATE")
                    {
                        Log.LogString.DebugInst.Add(m_oTransRequest.ToString());
                        // The new flow did not exist when the connection was made, so it receives
                        // the connection here, before MakeTransaction uses it.
                        m_oTranFlow.MPOSComm = oMPOSCommunication;
                        oResponse = null;
                        if (!m_oTranFlow.MakeTransaction())
                        {
                            oResponse = m_oTranFlow.Response;
                            MPOSStatus status;
                            try
                            {
                                // A null response, or one whose STATUS cannot be read, throws
                                // here, and the status is then treated as a syntax error.
                                status = (MPOSStatus)ByteArray.ToInt32(m_oTranFlow.Response["STATUS"]);

                            }
                            catch
                            {
                                status = MPOSStatus.MPOSStatusSyntaxError;
                            }
                            // A failed flow with errors, a status other than OK or OK-with-info, or
                            // no response is reported as such; a failure that still reads OK is
                            // reported as an invalid response.
                            if (oResponse == null || oResponse.hasErrors() || status != MPOSStatus.MPOSStatusOK && status != MPOSStatus.MPOSStatusOKWithInfo)
                            {
                                // Status and Response are already filled in the object.
                                NottifyParentAboutStatus(oResponse);
                            }
                            else
                                NottifyParentAboutStatusWithNoResponse(MPOSStatus.MPOSStatusInvalidResponse);
                            // Returning here keeps the success path below from raising a second
                            // event for the same request.
                            return;
                        }
                        oResponse = m_oTranFlow.Response;
                        // Both branches report the flow's response, so each successful transaction
                        // request ends with exactly one event.
                        switch (oInterfaceData.strMethod)
                        {
                            case "PRINT_EXT": // Status and Response are already filled in the object
                            case "ACTIVATE":
                            case "UPDATE":
                            case "DEACTIVATE":
                                NottifyParentAboutStatus(oResponse);
                                break;
                            default:    // Purchase, Refund, Reversal; Status and Response are already filled in the object
                                NottifyParentAboutStatus(oResponse);
                                break;
                        }
                    }
                    else if (oInterfaceData.strMethod == "GET_STATUS" && m_oTranFlow.Response?["PRIMARY_FINGERPRINT"] != null)
                    {
                        oResponse = m_oTranFlow.Response;
                        MPOSGetCertificate oCert = new MPOSGetCertificate();
                        oCert.SaveFingerprints(oResponse["PRIMARY_FINGERPRINT"]
                                                , oResponse["SECONDARY_FINGERPRINT"]);
                        m_oTranFlow.DownloadCertificates(oResponse["PRIMARY_FINGERPRINT"]
                                                , oResponse["SECONDARY_FINGERPRINT"]);
                    }
                } // using
            } catch (Exception ex) {
                // Any exception in the worker, including a disposal failure of the connection,
                // becomes one event through handleExceptions.
                handleExceptions(ex);
            }
        }

        /// <summary>
        /// MISSING_CERTIFICATE and NOT_SAME_SID are reported with the flow's response; any other
        /// exception is reported as an unknown status with no response.
        /// </summary>
        private void handleExceptions(Exception e)
        {
            // Matching is done on the message text, so this literal must stay equal to the message
            // thrown elsewhere, as with NOT_SAME_SID thrown by StageHandler's SID check.
            if (e.Message == "MISSING_CERTIFICATE")
            {
                // The flow's response may be null; the error is set only when it exists, and a
                // null response is then reported as a connection error by
                // NottifyParentAboutStatus.
                MPOSResponse resp = m_oTranFlow.Response;
                if (resp != null)
                {
                    resp.setError("MISSING_CERTIFICATE");
                }
                NottifyParentAboutStatus(resp);
            }
            else if (e.Message == "NOT_SAME_SID")
            {
                MPOSResponse resp = m_oTranFlow.Response;
                NottifyParentAboutStatus(resp);
            }
            else
                NottifyParentAboutStatusWithNoResponse(MPOSStatus.MPOSStatusUnknown);
        }

        private void MPOSStatusEvent(object sender, MPOSStatusEventArgs e)
        {

        }

        private void StartSettlementThread()
        {
            Thread work = new Thread(ThreadSettlementRun);
            work.Start(m_oInterfaceData);
        }

        private void ThreadSettlementRun(object oData)
        {
            InterfaceDataStruct oInterfaceData = (InterfaceDataStruct)oData;
            if (!CheckStateReady(oInterfaceData.strMethod, m_strSerialPort))
                return;

            try
            {
                using (MPOSCommunication oMPOSCommunication = new MPOSCommunication())
                {
                    // m_oTranFlow is not replaced here, so Complete or Cancel act on the
                    // transaction left by the last communication thread.
                    m_oTranFlow.MPOSComm = oMPOSCommunication;

                    if (!MakeConn(oMPOSCommunication, this.SerialPort))
                    {
                        NottifyParentAboutStatusWithNoResponse(MPOSStatus.MPOSStatusDeviceNotFound);
                        return;
                    }

                    if (oInterfaceData.strMethod == "COMPLETE_TX")
                    {
                        // A failed completion or cancellation is only logged; the flow's response
                        // is reported either way after this block.
                        if (!m_oTranFlow.CompleteLastTransaction(oInterfaceData.strSessionID, oInterfaceData.strOriginalSessionID, oInterfaceData.oReceiptType, oInterfaceData.strCredentials, this.Language))
                            Log.LogString.DebugInst.Add("Last Transaction Not Completed");
                    }
                    else
                        if (oInterfaceData.strMethod == "CANCEL_TX")
                        {
                            if (!m_oTranFlow.CancelLastTransaction(oInterfaceData.strSessionID, oInterfaceData.strOriginalSessionID, this.Language))
                                Log.LogString.DebugInst.Add("Last Transaction Not Canceled");
                        }
                    NottifyParentAboutStatus(m_oTranFlow.Response);
                } // using
            } catch (Exception ex) {
                handleExceptions(ex);
            }
        }

        /// <summary>
        /// Used when there is no device response to forward: args.Response stays unset and only the
        /// status reaches the listener.
        /// </summary>
        private void NottifyParentAboutStatusWithNoResponse(MPOSStatus status)
        {
            MPOSStatusEventArgs args = new MPOSStatusEventArgs();
            args.Status = status;
            OnMPOSStatusChanged(args);
            Log.LogString.DebugInst.Add("Request Completed");
        }
        private void NottifyParentAboutStatus(MPOSResponse oResp)
        {
            MPOSStatusEventArgs args = new MPOSStatusEventArgs();

            {
                try
                {
                    // If oResp is null or STATUS cannot be read, this throws before Response is
                    // assigned, so the event carries a connection error and no response.
                    args.Status = (MPOSStatus)ByteArray.ToInt32(oResp["STATUS"]);
                    args.Response = oResp;
                }
                catch
                {
                    args.Status = MPOSStatus.MPOSStatusConnectionError;
                }
            }
            // Unknown is never passed on as such; whether it came from the device or was left
            // unset, it is reported as an invalid response.
            if (args.Status == MPOSStatus.MPOSStatusUnknown)
            {
                args.Status = MPOSStatus.MPOSStatusInvalidResponse;
            }
            base.OnMPOSStatusChanged(args);
            Log.LogString.DebugInst.Add("Request Completed");
        }

        /// <summary>
        /// Port initialisation must succeed before ConnectMPOS is tried; each failure logs the step
        /// that failed and returns false, which both worker threads report as device-not-found.
        /// </summary>
        public bool MakeConn(MPOSCommunication oMPOSCommunication, string strSerialPort)
        {
            if (!oMPOSCommunication.InitSerialPort(strSerialPort))
            {
                Log.LogString.DebugInst.Add("Init MPOS port");
                return false;
            }
            if (!oMPOSCommunication.ConnectMPOS())
            {
                Log.LogString.DebugInst.Add("Connect MPOS");
                return false;
            }
            return true;
        }
        UATProtocol.RequestLanguage m_oLang = UATProtocol.RequestLanguage.RequestLanguageCroatian;
        string m_strSerialPort = string.Empty;
        int m_nPrinterLineChars = 32;
        /// <summary>
        /// Scratch area that the public request methods fill and that StartCommunicationThread or
        /// StartSettlementThread hand to the worker when it starts.
        /// </summary>
        InterfaceDataStruct m_oInterfaceData = new InterfaceDataStruct();
        /// <summary>
        /// Static, so one request object is shared by all MPOS instances; the initialisers below
        /// give it to the initial flow and the print flow.
        /// </summary>
        private static MPOSRequest m_oTransRequest = new MPOSRequest();
        /// <summary>
        /// Holds the flow of the most recent transaction request; GET_STATUS, Complete and Cancel
        /// run on whatever flow it holds at that moment.
        /// </summary>
        TransactionFlow m_oTranFlow = new TransactionFlow(m_oTransRequest);
        MPOSPrint m_oPrintFlow = new MPOSPrint(m_oTransRequest);

    }
}
