// Stand-in part: the terminal's length-framed KEY=value packets, as src/ writes and parses them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Stubs
{
    public static class IppFrame
    {
        /// <summary>
        /// Reads one frame (2-byte big-endian length that counts itself, then KEY=value CRLF lines)
        /// into its fields; a DATA value keeps its own 2-byte length, which does not count itself.
        /// Null at the end of the stream.
        /// </summary>
        public static Dictionary<string, byte[]> Read(Stream oStream)
        {
            byte[] aHeader = ReadExactly(oStream, 2);
            if (aHeader == null)
                return null;
            byte[] aBody = ReadExactly(oStream, ((aHeader[0] << 8) | aHeader[1]) - 2);
            if (aBody == null)
                return null;

            Dictionary<string, byte[]> oFields = new Dictionary<string, byte[]>();
            int nPos = 0;
            while (nPos < aBody.Length)
            {
                int nEquals = System.Array.IndexOf(aBody, (byte)'=', nPos);
                string strKey = Encoding.ASCII.GetString(aBody, nPos, nEquals - nPos);
                int nEnd = nEquals + 1;
                if (strKey == "DATA")
                    nEnd += 2 + ((aBody[nEnd] << 8) | aBody[nEnd + 1]);
                else
                    while (aBody[nEnd] != '\r' || aBody[nEnd + 1] != '\n')
                        nEnd++;
                oFields[strKey] = aBody[(nEquals + 1)..nEnd];
                nPos = nEnd + 2;
            }
            return oFields;
        }

        /// <summary>
        /// Writes one frame; DATA and CERT values go as blocks whose 2-byte size counts itself.
        /// </summary>
        public static void Write(Stream oStream, IEnumerable<(string, byte[])> oFields)
        {
            List<byte> oFrame = new List<byte> { 0, 0 };
            foreach ((string strKey, byte[] aValue) in oFields)
            {
                oFrame.AddRange(Encoding.ASCII.GetBytes(strKey + "="));
                if (strKey == "DATA" || strKey == "CERT")
                    oFrame.AddRange(new byte[] { (byte)((aValue.Length + 2) >> 8), (byte)(aValue.Length + 2) });
                oFrame.AddRange(aValue);
                oFrame.AddRange(new byte[] { (byte)'\r', (byte)'\n' });
            }
            oFrame[0] = (byte)(oFrame.Count >> 8);
            oFrame[1] = (byte)oFrame.Count;
            oStream.Write(oFrame.ToArray());
            oStream.Flush();
        }

        /// <summary>
        /// A terminal reply to a request: its METHOD and SID echoed, then the stage, status, timeout in seconds and further fields.
        /// </summary>
        public static void WriteReply(Stream oStream, Dictionary<string, byte[]> oRequest, int nStage, int nStatus, int nTimeout, params (string, byte[])[] aFields)
        {
            (string, byte[])[] aHead =
            {
                ("PROTOCOL", Ascii("IPP")), ("VERSION", Ascii("106")), ("METHOD", oRequest["METHOD"]), ("SID", oRequest["SID"]),
                ("STAGE", Ascii(nStage.ToString())), ("STATUS", Ascii(nStatus.ToString())), ("TIMEOUT", Ascii(nTimeout.ToString()))
            };
            Write(oStream, aHead.Concat(aFields));
        }

        public static byte[] Ascii(string strText)
        {
            return Encoding.ASCII.GetBytes(strText);
        }

        public static string Text(Dictionary<string, byte[]> oFields, string strKey)
        {
            return oFields.TryGetValue(strKey, out byte[] aValue) ? Encoding.ASCII.GetString(aValue) : null;
        }

        /// <summary>
        /// A host's frame: 2-byte big-endian length that does not count itself, then the bytes.
        /// </summary>
        public static byte[] HostFrame(byte[] aPayload)
        {
            return new byte[] { (byte)(aPayload.Length >> 8), (byte)aPayload.Length }.Concat(aPayload).ToArray();
        }

        public static byte[] ReadExactly(Stream oStream, int nCount)
        {
            byte[] aBuffer = new byte[nCount];
            try
            {
                oStream.ReadExactly(aBuffer);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            return aBuffer;
        }
    }
}
