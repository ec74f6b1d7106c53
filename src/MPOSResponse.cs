/*
 * Holds the fields of one response message as raw byte arrays keyed by ASCII name. Parse fills it
 * from a received buffer, and the string indexer reads it back. Parse splits text fields on '='
 * and CRLF, reads DATA and CERT as length-prefixed binary blocks, and lets fingerprint values
 * contain '='. isValid checks the protocol and version fields, while ToString and getContents
 * render fields as ASCII and hide binary ones.
 */
using System;
using System.Collections.Generic;
using System.Text;
using iPOSSlaveSimulator.Sources.TransactionClasses;

namespace iPOSSlaveSimulator.Sources
{
    public class MPOSResponse
    {
        /// <summary>
        /// A repeated key keeps the last value written through the indexer.
        /// </summary>
        private Dictionary<string, byte[]> m_oResponse = new Dictionary<string, byte[]>();
        /// <summary>
        /// Null means no error; hasErrors only tests for null, so setError(null) clears it.
        /// </summary>
        private string error = null;
        private string comPort = null;

        public string ComPort
        {
            get { return comPort; }
            set { comPort = value; }
        }

        public void setError(string error)
        {
            this.error = error;
        }

        public bool hasErrors() {
            return error != null;
        }

        /// <summary>
        /// Returns an empty response, not null, for null, empty or out-of-range input. The loop
        /// runs from offset up to count, so count acts as an end index rather than a length. A text
        /// field is stored only when its CRLF is reached, so a trailing field without CRLF is
        /// dropped.
        /// </summary>
        public static MPOSResponse Parse(byte[] response, int offset, int count)
        {
            MPOSResponse oParsedResponse = new MPOSResponse();

            if (response == null || response.Length == 0 || count <= 0 || offset < 0)
                return oParsedResponse;

            if (offset > response.Length || count > response.Length)
                return oParsedResponse;

            byte[] postLineBreakChars = Encoding.ASCII.GetBytes("\r\n");
            byte previousByte = 0;
            bool isKeyNamePart = true;
            bool isDataPackage = false;
            // Set for fingerprint keys so that a '=' inside their value is kept as data instead of
            // being read as a separator.
            bool isSpecialPackage = false;
            // Total length of the binary block including its 2 header bytes; replaced once the
            // header has been read.
            int dataPackageSize = 2;

            List<byte> keyNameBuffer = new List<byte>();
            List<byte> valueBuffer = new List<byte>();

            for (int i = offset; i < count; i++)
            {
                // Ordinary byte in text mode: it goes to the key until '=' is seen, then to the
                // value.
                if (!isDataPackage && response[i] != '=' && response[i] != postLineBreakChars[0] && response[i] != postLineBreakChars[1])
                {
                    if (isKeyNamePart)
                        keyNameBuffer.Add(response[i]);
                    else
                        valueBuffer.Add(response[i]);
                }
                else
                {
                    if (!isDataPackage && response[i] == '=')
                    {
                        if (isSpecialPackage)
                        {
                            valueBuffer.Add(response[i]);
                        }
                        else
                        {
                            isKeyNamePart = false;
                            byte[] keyBuffer = keyNameBuffer.ToArray();
                            string KeyName = ByteArray.ToASCII(keyBuffer);
                            // DATA and CERT values may contain '=', CR or LF bytes, so they are
                            // read by length instead of by delimiters.
                            if (KeyName == UATProtocol.KeyNameData || KeyName == UATProtocol.KeyNameCertificate)
                                isDataPackage = true;
                            if (KeyName == UATProtocol.KeyNamePrimaryFingerprint ||
                                KeyName == UATProtocol.KeyNameSecondaryFingerprint || 
                                KeyName == UATProtocol.KeyNameFingerprint)
                                isSpecialPackage = true;
                        }
                    }
                    else if (!isDataPackage && previousByte == postLineBreakChars[0] && response[i] == postLineBreakChars[1])
                    {
                        // A CR directly followed by LF ends the field; a field with an empty key
                        // is discarded.
                        isKeyNamePart = true;
                        if (keyNameBuffer.Count > 0)
                        {
                            byte[] keyBuffer = keyNameBuffer.ToArray();
                            string KeyName = ByteArray.ToASCII(keyBuffer);
                            oParsedResponse[KeyName] = valueBuffer.ToArray();
                        }

                        keyNameBuffer.Clear();
                        valueBuffer.Clear();
                        isSpecialPackage = false;
                    }
                    else if (isDataPackage)
                    {
                        /// Processing of data packages
                        valueBuffer.Add(response[i]);
                        // The first two value bytes are a big-endian length, e.g. 0x00 0x05 gives
                        // 5: two header bytes plus three payload bytes, and the stored value keeps
                        // the header.
                        if (valueBuffer.Count == UATProtocol.PACKET_HEADER_SIZE)
                        {
                            byte[] sizeByteArray = valueBuffer.ToArray();
                            dataPackageSize = (sizeByteArray[0] << 8) | sizeByteArray[1];
                        } else if (valueBuffer.Count == dataPackageSize)
                        {
                            // Block complete, so parsing returns to text mode; a CRLF right after
                            // it stores nothing because the key buffer is already empty.
                            isKeyNamePart = true;
                            isDataPackage = false;

                            if (keyNameBuffer.Count > 0)
                            {
                                byte[] keyBuffer = keyNameBuffer.ToArray();
                                string KeyName = ByteArray.ToASCII(keyBuffer);
                                oParsedResponse[KeyName] = valueBuffer.ToArray();
                            }

                            keyNameBuffer.Clear();
                            valueBuffer.Clear();
                        }
                    } 
                    else if (isSpecialPackage && response[i] == '=')
                    {
                        valueBuffer.Add(response[i]);
                    }
                    else if (isSpecialPackage && (i + 1 == response.Length || response[i+1] != postLineBreakChars[1]))
                    {
                        // In a fingerprint value, a CR or LF that is not the CR of a CRLF pair is
                        // kept as data; in other fields such stray bytes are dropped.
                        valueBuffer.Add(response[i]);
                    }
                }
                previousByte = response[i];
            }

            return oParsedResponse;
        }

        /// <summary>
        /// A missing key reads as null; setting an existing key replaces its value.
        /// </summary>
        public byte[] this[string key]
        {
            get
            {
                if (m_oResponse.ContainsKey(key))
                {
                    return m_oResponse[key];
                }
                return null;
            }

            set
            {
                if (!m_oResponse.ContainsKey(key))
                {
                    m_oResponse.Add(key, value);
                }
                else
                {
                    m_oResponse[key] = value;
                }
            }
        }

        /// <summary>
        /// True only when PROTOCOL decodes to IPP and VERSION equals the current value of the
        /// mutable static UATProtocol.ProtocolVersion.
        /// </summary>
        public bool isValid
        {
            get
            {
                if (!m_oResponse.ContainsKey("PROTOCOL") || !m_oResponse.ContainsKey("VERSION"))
                    return false;

                return ((ByteArray.ToASCII(m_oResponse["PROTOCOL"])) == "IPP" && (ByteArray.ToASCII(m_oResponse["VERSION"])) == UATProtocol.ProtocolVersion);
            }
        }

        /// <summary>
        /// DATA is shown as a placeholder, while CERT and the fingerprint keys are still decoded as
        /// ASCII.
        /// </summary>
        public override String ToString()
        {
            StringBuilder oString = new StringBuilder();
            oString.Append("MPOSResponse\r\n");
            oString.Append("{\r\n");

            foreach (KeyValuePair<string, byte[]> item in m_oResponse)
            {
                oString.Append("\t");
                oString.Append(item.Key);
                if (item.Key != "DATA")
                {
                    oString.Append(" = ");
                    oString.Append(ByteArray.ToASCII(item.Value));
                }
                else
                {
                    oString.Append(" = Crypt Data");
                }
                oString.Append(";\r\n");
            }

            oString.Append("}\r\n");

            return oString.ToString();
        }

        /// <summary>
        /// DATA, CERT and the three fingerprint keys are left out, and the rest are decoded as
        /// ASCII.
        /// </summary>
        public Dictionary<string, string> getContents()
        {
            Dictionary<string, string> responses = new Dictionary<string, string>();
            foreach (KeyValuePair<string, byte[]> item in m_oResponse)
            {
                if (item.Key != "DATA" && item.Key != "PRIMARY_FINGERPRINT" && item.Key != "SECONDARY_FINGERPRINT" && item.Key != "FINGERPRINT" && item.Key != "CERT")
                {
                    responses.Add(item.Key, ByteArray.ToASCII(item.Value));
                }
            }
            return responses;
        }

        internal string getError()
        {
            return error;
        }

        internal string getSID()
        {
            // Throws KeyNotFoundException when there is no SID field, unlike the indexer, which
            // returns null.
            return ByteArray.ToASCII(m_oResponse["SID"]);
        }
    }
}
