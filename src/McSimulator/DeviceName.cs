/*
 * Validates a device address: after trimming, it must match, ignoring case, an area code, optional
 * D- or H-prefixed hex digits around exactly four decimal digits, and an optional dot suffix.
 * Codes the pattern accepts but the prefix list lacks, such as Z or a lone S, still fail.
 */
using System;
using System.Text.RegularExpressions;

namespace zenrelin.McSimulator
{
    internal static class DeviceName
    {
        /// <summary>区间编号（小写）。</summary>
        public static readonly string[] AreaPrefixes =
            { "cy", "cx", "sd", "sm", "ct", "st", "tc", "ts", "tm", "x", "y", "m", "l", "f",
              "r", "ld", "dt", "wl", "wx", "wy", "wr", "wm", "k", "e" };

        public static bool TryParse(string s, out string area, out int number)
        {
            area = null; number = 0;
            if (s == null) return false;
            var m = Regex.Match(s.Trim(),
                @"^(CY|CX|SD|SM|CT|ST|TC|TS|TM|[XYMLFRSTC]|LD|DT|WL|WX|WY|WR|WM|EK|EV|EY|EX|Z)" +
                @"(?:D([0-9A-F]))*?(?:H([0-9A-F]))*?([0-9]{4})" + @"(?:D([0-9A-F]))*?(?:H([0-9A-F]))*?" +
                @"(?:\.([0-9A-F]))*?$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            area = m.Groups[1].Value.ToLowerInvariant();
            // Only the four-digit group becomes the number, so X0012 gives area x and number 12.
            number = Convert.ToInt32(m.Groups[4].Value);
            return Array.IndexOf(AreaPrefixes, area) >= 0;
        }

        /// <summary>The bit areas among AreaPrefixes; the rest hold words.</summary>
        private static readonly string[] BitAreas =
            { "cy", "cx", "sm", "ct", "st", "tc", "ts", "x", "y", "m", "l", "f" };

        public static bool IsBitArea(string area)
        {
            return Array.IndexOf(BitAreas, area) >= 0;
        }
    }
}
