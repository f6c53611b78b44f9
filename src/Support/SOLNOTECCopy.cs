using System;
using System.Linq;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Utility for common type casting with reduced number of unicode/string type calls.
    /// </summary>
    public static class SOLNOTECCopy
    {
        /// <summary>
        /// Converts a byte array to an ASCII charset string.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string BytesToString (byte[] data) {
            if (data == null) {
                return string.Empty;
            }
            char[] array = new char[data.Length];
            for (int i = 0; i < data.Length; i++) {
                // Each byte becomes the char with the same code, 0 to 255. No Encoding is
                // involved, so bytes above 127 are kept as they are.
                array[i] = (char)data[i];
            }
            return new string (array);
        }

        /// <summary>
        /// Converts a string to an ASCII byte[]
        /// </summary>
        /// <param name="data"> Data to convert to byte array</param>
        /// <returns></returns>
        public static byte[] StringToBytes (string data) {
            if (data == null) {
                return new byte[0];
            }
            byte[] array = new byte[data.Length];
            for (int i = 0; i < data.Length; i++) {
                array[i] = (byte)data[i];
            }
            return array;
        }
        /// <summary>
        /// Convert a string that contains rogue \xHH (HH=0..ff) and produce a binary string of all characters
        /// in ASCII domain and rogue HH characters absolutely.
        /// </summary>
        /// <param name="input">input to be converted to binary set</param>
        /// <returns>A string that conforms to ASCII 0..127 and rogue 128..255 indivdually escaped</returns>
        public static string ToBinaryString(string input) {
            if (string.IsNullOrEmpty(input)) {
                return string.Empty;
            }
            StringBuilder stringBuilder = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++) {
                // All four characters must be present. A trailing "\x4" or a bad digit leaves the
                // backslash as literal text, and scanning carries on.
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x') {
                    int high = HexNibble(input[i + 2]);
                    int low = HexNibble(input[i + 3]);
                    if (high >= 0 && low >= 0) {
                        // Two hex digits give one char, 0 to 255: "\x7f" becomes the char with
                        // code 127.
                        stringBuilder.Append((char)((high << 4) | low));
                        i += 3;
                        continue;
                    }
                }
                stringBuilder.Append(input[i]);
            }
            return stringBuilder.ToString();
        }
        static int HexNibble(char c) {
            if (c >= '0' && c <= '9') {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f') {
                // Other characters return -1, which rejects the escape.
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'F') {
                return c - 'A' + 10;
            }
            return -1;
        }

    }
}
