using System.Globalization;
using System.Text;

namespace iPOSSlaveSimulator.Sources
{
    /// <summary>
    /// Reads the terminal's field values, which are ASCII text.
    /// </summary>
    public static class ByteArray
    {
        public static string ToASCII(byte[] oData)
        {
            return Encoding.ASCII.GetString(oData);
        }

        /// <summary>
        /// Decimal text such as STATUS, TIMEOUT, STAGE or PORT; throws on a missing or non-numeric value.
        /// </summary>
        public static int ToInt32(byte[] oData)
        {
            return int.Parse(ToASCII(oData), CultureInfo.InvariantCulture);
        }
    }
}
