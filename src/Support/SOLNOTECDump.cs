using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Dump debugging logic.
    /// </summary>
    public static class SOLNOTECDump
    {
        /// <summary>
        /// Dump a normalized or binary string
        /// </summary>
        /// <param name="lead">Leading string</param>
        /// <param name="data">Data to be hexified</param>
        /// <returns>Dumped output</returns>
        public static string Hex(string lead, string data) {
            // Chars above 0xFF are cut to their low byte by StringToBytes.
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }
        /// <summary>
        /// Dump binary data conforming to prettyness.
        /// </summary>
        /// <param name="lead">Leading string</param>
        /// <param name="data">Data to be hexified</param>
        /// <returns>Dumped output</returns>
        public static string Hex(string lead, byte[] data) {
            if (lead == null) {
                lead = string.Empty;
            }
            if (data == null || data.Length == 0) {
                // Null or empty data returns the lead alone.
                return lead;
            }
            // Ceiling division: 45 bytes need 3 rows.
            int rows = (data.Length + 20 - 1) / 20;               // Number of rows of 20 bytes
            // Three chars per byte cover two hex digits plus a separator.
            StringBuilder stringBuilder = new StringBuilder (lead.Length + data.Length * 3 + rows * 2); // prewrote size of leader, padded data, and carriage returns
            stringBuilder.Append (lead);
            for (int i = 0; i < data.Length; i++) {
                if (i > 0) {
                    // Every 20th byte starts a new line instead of taking a space; the first byte
                    // follows the lead directly.
                    if (i % 20 == 0) {
                        stringBuilder.Append("\r\n");
                    } else {
                        stringBuilder.Append(' ');
                    }
                }
                stringBuilder.Append (data[i].ToString("x2"));
            }
            return stringBuilder.ToString();
        }
    }
}
