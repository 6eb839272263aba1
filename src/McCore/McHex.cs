/*
 * Converts between bytes and hex text. Dump renders bytes as uppercase pairs, and Parse pulls hex
 * digits out of free text; the two share no state.
 */
using System;
using System.Text;

namespace zenrelin.McCore
{
    /// <summary>Hex dump / parse helpers.</summary>
    public static class McHex
    {
        /// <summary>Space separated uppercase hex, e.g. "50 00 00 FF FF 03 00 0C 00 01 04 00 00 FF".</summary>
        public static string Dump(byte[] data, int maxBytes)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }
            // A maxBytes of zero or less, or one not below the length, dumps everything; e.g. 40
            // bytes with maxBytes 20 prints 20 pairs, breaks the line before the 17th and then
            // appends the ellipsis.
            int count = maxBytes > 0 && maxBytes < data.Length ? maxBytes : data.Length;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    // line break every 16 bytes for readability
                    builder.Append(i % 16 == 0 ? Environment.NewLine : " ");
                }
                builder.Append(data[i].ToString("X2"));
            }
            if (count < data.Length)
            {
                builder.Append(" ...");
            }
            return builder.ToString();
        }

        /// <summary>Parse a hex string ("50000000FF03" / "50 00 00 ...") into bytes.</summary>
        public static byte[] Parse(string text)
        {
            if (text == null)
            {
                return new byte[0];
            }
            StringBuilder digits = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if ((ch >= '0' && ch <= '9') ||
                    (ch >= 'a' && ch <= 'f') ||
                    (ch >= 'A' && ch <= 'F'))
                {
                    digits.Append(ch);
                }
            }
            // Non-hex characters are dropped first, then digits pair up from the left; a trailing
            // odd digit is ignored, so "5 0 0" gives the single byte 0x50.
            string pure = digits.ToString();
            byte[] result = new byte[pure.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(pure.Substring(i * 2, 2), 16);
            }
            return result;
        }
    }
}
