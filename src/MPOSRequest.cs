/*
 * Builds device requests as named byte-array fields and serializes them into KEY=value lines. Each
 * factory sets PROTOCOL to IPP, then the protocol version and a METHOD, and then adds the session
 * id and the fields specific to that method. Most values are ASCII-encoded, so non-ASCII
 * characters become '?'. Where a factory handles REFERENCE, it adds the field only for a non-empty
 * reference code. ToString gives a log view that masks DATA.
 */
using System.Text;
using System.IO;
using System.Collections.Generic;
using iPOSSlaveSimulator.Sources.Structures;

namespace iPOSSlaveSimulator.Sources
{
    public class MPOSRequest
    {
        /// <summary>
        /// Maps field names to raw values; names are unique, so setting a name twice keeps only the
        /// last value.
        /// </summary>
        Dictionary<string, byte[]> m_oRequest = new Dictionary<string, byte[]>();

        string strFingerprint = string.Empty;
        /// <summary>
        /// ToBytes writes the separator after each name and the line terminator after each value.
        /// </summary>
        byte[] equalsSign = Encoding.ASCII.GetBytes("=");
        byte[] eol = Encoding.ASCII.GetBytes("\r\n");

        public MPOSRequest()
        {
        }

        // windows-1250 (PRINT_DATA for HR) is served only through the code-page provider.
        static MPOSRequest()
        {
            // Runs once before the type is first used, so every factory and SwitchEncoding can
            // rely on the code-page encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Reads SID directly from the dictionary, so unlike the indexer it throws
        /// KeyNotFoundException when no SID was set.
        /// </summary>
        public string getSID()
        { return ByteArray.ToASCII(m_oRequest["SID"]);}
		
        /// <summary>
        /// Getting a missing name returns null, and setting a name adds or replaces it. A null
        /// value can be stored, but ToBytes reads its Length and then throws.
        /// </summary>
        public byte[] this[string key]
        {
            get
            {
                if (m_oRequest.ContainsKey(key))
                {
                    return m_oRequest[key];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (!m_oRequest.ContainsKey(key))
                {
                    m_oRequest.Add(key, value);
                }
                else
                {
                    m_oRequest[key] = value;
                }
            }
        }

        /// <summary>
        /// Builds an ACTIVATE request with the session id and language code; Update and Deactivate
        /// build the same fields under their own METHOD.
        /// </summary>
        public static MPOSRequest Activate(InterfaceDataStruct oIntData)
		{
            MPOSRequest oRequest = new MPOSRequest();
            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
			oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
			oRequest["METHOD"] = Encoding.ASCII.GetBytes("ACTIVATE");
			oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
			oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));

			if(!string.IsNullOrEmpty(oIntData.strRefCode))
			{
				oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);
			}

            return oRequest;
		}

        public static MPOSRequest Update(InterfaceDataStruct oIntData)
        {
            MPOSRequest oRequest = new MPOSRequest();
            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("UPDATE");
            oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));

            if (!string.IsNullOrEmpty(oIntData.strRefCode))
            {
                oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);
            }

            return oRequest;
        }
		
		 public static MPOSRequest Deactivate(InterfaceDataStruct oIntData)
		 {
			 MPOSRequest oRequest = new MPOSRequest();
			 oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
			 oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
			 oRequest["METHOD"] = Encoding.ASCII.GetBytes("DEACTIVATE");
			 oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
			 oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));

			 if(!string.IsNullOrEmpty(oIntData.strRefCode))
			 {
				 oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);
			 }

			 return oRequest;
		 }
		
        /// <summary>
        /// METHOD is the Protocol argument as given. PRINT_DATA is added only when that argument is
        /// exactly PRINT_EXT. The data is encoded as windows-1250 for HR and as ASCII for any other
        /// language, so with BG a Cyrillic character in the print text becomes '?'.
        /// </summary>
        public static MPOSRequest Print(
            InterfaceDataStruct oIntData, string Protocol)
        {
            MPOSRequest oRequest = new MPOSRequest();
            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes(Protocol);
            oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));
            
            if (Protocol == "PRINT_EXT")
            {
                // need to use encoding accoring to $LANG
                Encoding encoding = SwitchEncoding(Language(oIntData.oLang));
                // GetBytes throws when strPrintData is null.
                oRequest["PRINT_DATA"] = encoding.GetBytes(oIntData.strPrintData); 
            }
			
			if(!string.IsNullOrEmpty(oIntData.strRefCode))
			{
				oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);
			}
			
            return oRequest;
        }

        /// <summary>
        /// AMOUNT is the sum string copied as ASCII without reformatting. CURRENCY and
        /// PRINT_RECEIPT are the decimal text of their integers, so 123 becomes the bytes of "123".
        /// </summary>
        public static MPOSRequest Purchase(InterfaceDataStruct oIntData)
        {
            MPOSRequest oRequest = new MPOSRequest();
            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("PURCHASE");
            oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
            oRequest["AMOUNT"] = Encoding.ASCII.GetBytes(oIntData.strSum);
            oRequest["CURRENCY"] = Encoding.ASCII.GetBytes(oIntData.nCurrCode.ToString());
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));
            oRequest["PRINT_RECEIPT"] = Encoding.ASCII.GetBytes(oIntData.nReceiptConfiguration.ToString());

			if(!string.IsNullOrEmpty(oIntData.strRefCode))
			{
				oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);
			}
            return oRequest;
        }

        /// <summary>
        /// Stores the caller's arrays as they are, without encoding or copying, so later changes to
        /// them show in the request. No LANG field is set.
        /// </summary>
        public static MPOSRequest HostData(byte[] oStage, byte[] oSession, byte[] oData,
           byte[] oMethod)
        {
            MPOSRequest oRequest = new MPOSRequest();

            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = oMethod;
            oRequest["SID"] = oSession;
            oRequest["STAGE"] = oStage;
            oRequest["DATA"] = oData;

            return oRequest;
        }

        /// <summary>
        /// REASON is the numeric value of the reason enum as decimal text; SID_ORIGINAL carries the
        /// original session id from the interface data.
        /// </summary>
        public static MPOSRequest Reversal(InterfaceDataStruct oIntData, string strBatchNumber)
        {
            MPOSRequest oRequest = new MPOSRequest();
            int nRevReason = (int)oIntData.oReason;

            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("REVERSAL");
            oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
            oRequest["SID_ORIGINAL"] = Encoding.ASCII.GetBytes(oIntData.strOriginalSessionID);
            oRequest["REASON"] = Encoding.ASCII.GetBytes(nRevReason.ToString());
            oRequest["AMOUNT"] = Encoding.ASCII.GetBytes(oIntData.strSum);
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));
			if(!string.IsNullOrEmpty(oIntData.strRefCode))
			    oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);

            return oRequest;
        }

        /// <summary>
        /// Builds the same field set as Purchase under METHOD REFUND.
        /// </summary>
        public static MPOSRequest Refund(InterfaceDataStruct oIntData)
		{
            MPOSRequest oRequest = new MPOSRequest();
            
            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("REFUND");
            oRequest["SID"] = Encoding.ASCII.GetBytes(oIntData.strSessionID);
            oRequest["AMOUNT"] = Encoding.ASCII.GetBytes(oIntData.strSum);
            oRequest["CURRENCY"] = Encoding.ASCII.GetBytes(oIntData.nCurrCode.ToString());
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oIntData.oLang));
            oRequest["PRINT_RECEIPT"] = Encoding.ASCII.GetBytes(oIntData.nReceiptConfiguration.ToString());
            
			if(!string.IsNullOrEmpty(oIntData.strRefCode))
			    oRequest["REFERENCE"] = Encoding.ASCII.GetBytes(oIntData.strRefCode);

            return oRequest;
		}

        /// <summary>
        /// A GET_STATUS request needs only a session id and a language code.
        /// </summary>
        public static MPOSRequest GetTransactionStatus(string strSession, UATProtocol.RequestLanguage oLang)
		{
            MPOSRequest oRequest = new MPOSRequest();

            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("GET_STATUS");
            oRequest["SID"] = Encoding.ASCII.GetBytes(strSession);
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oLang));

            return oRequest;
        }

        /// <summary>
        /// A null session id makes Encoding.GetBytes throw ArgumentNullException.
        /// </summary>
        public static MPOSRequest CancelTransaction(string strSession, string strOriginalSession, UATProtocol.RequestLanguage oLang)
        {
               MPOSRequest oRequest = new MPOSRequest();
            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("CANCEL_TX");
            oRequest["SID"] = Encoding.ASCII.GetBytes(strSession);
            oRequest["SID_ORIGINAL"] = Encoding.ASCII.GetBytes(strOriginalSession);
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oLang));

            return oRequest;
        }

        /// <summary>
        /// RECEIPT_TYPE is the enum's numeric value as decimal text, and CREDENTIAL is sent as
        /// ASCII.
        /// </summary>
        public static MPOSRequest CompleteTransaction(string strSession, string strOriginalSession, UATProtocol.ReceiptType oReceipt, string strCredential, UATProtocol.RequestLanguage oLang)
        {
            MPOSRequest oRequest = new MPOSRequest();
            int nReceipttype = (int)oReceipt;

            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("COMPLETE_TX");
            oRequest["SID"] = Encoding.ASCII.GetBytes(strSession);
            oRequest["SID_ORIGINAL"] = Encoding.ASCII.GetBytes(strOriginalSession);
            oRequest["RECEIPT_TYPE"] = Encoding.ASCII.GetBytes(nReceipttype.ToString());
            oRequest["CREDENTIAL"] = Encoding.ASCII.GetBytes(strCredential);
            oRequest["LANG"] = Encoding.ASCII.GetBytes(Language(oLang));

            return oRequest;
        }

        /// <summary>
        /// The fingerprint is stored as raw bytes, and no LANG field is sent.
        /// </summary>
        public static MPOSRequest GetCertificate(string strSession, byte [] Fingerprint)
		{
            MPOSRequest oRequest = new MPOSRequest();

            oRequest["PROTOCOL"] = Encoding.ASCII.GetBytes("IPP");
            oRequest["VERSION"] = Encoding.ASCII.GetBytes(UATProtocol.ProtocolVersion);
            oRequest["METHOD"] = Encoding.ASCII.GetBytes("GET_CERTIFICATE");
            oRequest["SID"] = Encoding.ASCII.GetBytes(strSession);
            oRequest["FINGERPRINT"] = Fingerprint;            

            return oRequest;
        }

        /// <summary>
        /// The match is case-sensitive: only "HR" selects windows-1250, and any other code,
        /// including "hr", gives ASCII.
        /// </summary>
        public static System.Text.Encoding SwitchEncoding(string strLang)
        {
            System.Text.Encoding encoding = System.Text.Encoding.Default;
            if (strLang == "HR")
            {
                encoding = System.Text.Encoding.GetEncoding("windows-1250");
            }
            else
            {
                encoding = System.Text.Encoding.ASCII;
            }

            return encoding;
        }

        /// <summary>
        /// Writes each field as its ASCII name, '=', the raw value bytes and CR LF, in the
        /// dictionary's enumeration order and without escaping. PROTOCOL=IPP and METHOD=ACTIVATE
        /// give "PROTOCOL=IPP\r\nMETHOD=ACTIVATE\r\n", and an empty request gives an empty array.
        /// </summary>
        public byte[] ToBytes()
        {
            using (MemoryStream oMemoryStream = new MemoryStream())
            {
                foreach (KeyValuePair<string, byte[]> kvp in m_oRequest)
                {
                    byte[] oKeyBytes = Encoding.ASCII.GetBytes(kvp.Key);
                    oMemoryStream.Write(oKeyBytes, 0, oKeyBytes.Length);
                    oMemoryStream.Write(equalsSign, 0, equalsSign.Length);
                    oMemoryStream.Write(kvp.Value, 0, kvp.Value.Length);
                    oMemoryStream.Write(eol, 0, 2);
                }
                return oMemoryStream.ToArray();
            }
        }

        
        /// <summary>
        /// Gives a log view with one line per field; DATA is replaced by fixed text, so its bytes
        /// never reach the log.
        /// </summary>
        public override string ToString()
        {
            StringBuilder oSB = new StringBuilder();
            oSB.Append("MPOSRequest\r\n");
            oSB.Append("{\r\n");

            foreach (KeyValuePair<string, byte[]> kvp in m_oRequest)
            {
                oSB.Append("\t");
                oSB.Append(kvp.Key);

                if (kvp.Key != "DATA")
                {
                    oSB.Append(" = ");
                    oSB.Append(ByteArray.ToASCII(kvp.Value));
                }
                else
                {
                    oSB.Append(" = Crypt Data");
                }
                oSB.Append(";\r\n");
            }
            oSB.Append("}\r\n");
            return oSB.ToString();
        }

        /// <summary>
        /// Maps the request language to a two-letter code: Bulgarian gives BG, English gives EN and
        /// Croatian gives HR. Any other value keeps HR.
        /// </summary>
        private static string Language(UATProtocol.RequestLanguage oLanguage)
        {
            string strValue = "HR";

            switch (oLanguage)
            {
                case UATProtocol.RequestLanguage.RequestLanguageBulgarian:
                    strValue = "BG";
                    break;
                case UATProtocol.RequestLanguage.RequestLanguageEnglish:
                    strValue = "EN";
                    break;
				case UATProtocol.RequestLanguage.RequestLanguageCroatian:
					strValue = "HR";
					break;
				default:
					// don't change, this is for languages that are not translated.
					break;
            }

            return (strValue != null) ? strValue : "EN";
        }

    }
}
