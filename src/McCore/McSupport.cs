/*
 * Small protocol helpers the device server calls: controller types and their device sizes, whole
 * frame reading and splitting, end codes, field readers, device symbols and debug logging.
 */
using System;
using System.IO;

namespace zenrelin.McCore
{
    /// <summary>
    /// Every value is passed to McProfile.DeviceLimits, and SimPlcProfile.Of walks all of them when
    /// a model needs the largest sizes.
    /// </summary>
    public enum SimPlcType { Generic, R04, R08, R16, R32, R120, FX5S, FX5U, FX5UC, FX5, L02, Q03UDE, Q02 }

    /// <summary>Device sizes of one model, taken from McProfile.DeviceLimits; a model without its
    /// own limits there gets the largest size any model has.</summary>
    public sealed class SimPlcProfile
    {
        /// <summary>
        /// One count per device kind, copied from the limits array at the matching McDevices index.
        /// </summary>
        public int DeviceX, DeviceY, DeviceM, DeviceL, DeviceF, DeviceV, DeviceB, DeviceSM, DeviceSB,
            DeviceD, DeviceW, DeviceSD, DeviceSW, DeviceR, DeviceZR, DeviceS, DeviceTN, DeviceCN;

        public static SimPlcProfile Of(SimPlcType type)
        {
            int[] t = McProfile.DeviceLimits(type);
            // A D size of zero counts as a model with no limits of its own; each slot is then
            // raised to its maximum over every value of the enum.
            if (t[McDevices.D] == 0)
                foreach (SimPlcType other in Enum.GetValues(typeof(SimPlcType)))
                {
                    int[] o = McProfile.DeviceLimits(other);
                    for (int i = 0; i < t.Length; i++) t[i] = Math.Max(t[i], o[i]);
                }
            return new SimPlcProfile
            {
                DeviceX = t[McDevices.X], DeviceY = t[McDevices.Y], DeviceM = t[McDevices.M], DeviceL = t[McDevices.L],
                DeviceF = t[McDevices.F], DeviceV = t[McDevices.V], DeviceB = t[McDevices.B], DeviceSM = t[McDevices.SM],
                DeviceSB = t[McDevices.SB], DeviceD = t[McDevices.D], DeviceW = t[McDevices.W], DeviceSD = t[McDevices.SD],
                DeviceSW = t[McDevices.SW], DeviceR = t[McDevices.R], DeviceZR = t[McDevices.ZR], DeviceS = t[McDevices.S],
                DeviceTN = t[McDevices.TN], DeviceCN = t[McDevices.CN]
            };
        }
    }

    public static class McFrame
    {
        /// <summary>Reads one whole 3E (50 00) or 4E (54 00) binary request; null when the peer closed.</summary>
        public static byte[] ReadFrame(Stream s)
        {
            // Only the first sub-header byte is checked; if the stream ends at any point while
            // reading, the result is null rather than an error.
            byte[] sub = ReadExact(s, 2);
            if (sub == null) return null;
            bool is4E = sub[0] == McProtocol.SubHeader4EReq;
            if (!is4E && sub[0] != McProtocol.SubHeader3EReq)
                throw new InvalidDataException("未知子头 " + McProtocol.ToHex(sub));
            // The seven bytes both formats share are network, PC, two I/O bytes, station and a
            // two-byte length; 4E adds four bytes ahead of them, including the sequence that
            // SplitRequest reads at offset 2.
            byte[] head = ReadExact(s, (is4E ? 4 : 0) + 7);
            if (head == null) return null;
            // The length field closes the header and counts every byte after it, so the body is
            // read in one exact call: a 3E request is 9 header bytes plus len.
            int len = McProtocol.ReadUInt16(head, head.Length - 2);
            byte[] body = ReadExact(s, len);
            if (body == null) return null;
            // The frame comes back exactly as sent, sub-header included, which is the layout
            // SplitRequest indexes into.
            var frame = new byte[2 + head.Length + len];
            Array.Copy(sub, frame, 2);
            Array.Copy(head, 0, frame, 2, head.Length);
            Array.Copy(body, 0, frame, 2 + head.Length, len);
            return frame;
        }

        private static byte[] ReadExact(Stream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count; )
            {
                // Stream.Read may return fewer bytes than asked for, so this loops; a zero return
                // means the peer closed, and that becomes null.
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }

        /// <summary>Splits the header; dataStart is the command word after the monitoring timer and
        /// dataLen counts command, subcommand and request data.</summary>
        public static void SplitRequest(byte[] frame, out bool is4E, out int sequence, out byte netNo, out byte pcNo,
            out byte ioLo, out byte ioHi, out byte stationNo, out int dataLen, out int dataStart)
        {
            is4E = frame[0] == McProtocol.SubHeader4EReq;
            // p is the offset of the network number: 6 after a 4E sub-header and sequence block, 2
            // after a 3E sub-header.
            int p = is4E ? 6 : 2;
            sequence = is4E ? McProtocol.ReadUInt16(frame, 2) : 0;
            netNo = frame[p]; pcNo = frame[p + 1]; ioLo = frame[p + 2]; ioHi = frame[p + 3]; stationNo = frame[p + 4];
            // The length also covers the two-byte monitoring timer, which is taken off here.
            dataLen = McProtocol.ReadUInt16(frame, p + 5) - 2;
            // Nine bytes past p skip network, PC, the two I/O bytes, station, the length and the
            // timer; for 3E that puts the command at offset 11, for 4E at 15.
            dataStart = p + 9;
        }
    }

    /// <summary>
    /// End codes under the names the device server uses; each one is the matching McProtocol value.
    /// </summary>
    public static class McError
    {
        public const int OK = McProtocol.EndOk;
        public const int BadCommand = McProtocol.EndCommandError;
        public const int AddressOutOfRange = McProtocol.EndDeviceError;
        public const int BadDataLength = McProtocol.EndDataLengthError;
        public const int BadSubcommand = McProtocol.EndRequestContentError;
        public const int BadPointCount = McProtocol.EndRequestDataError;
    }

    public static class McPacketReader
    {
        public static int Int24(byte[] buf, int offset) { return McProtocol.ReadUInt24(buf, offset); }
        public static int Uint16(byte[] buf, int offset) { return McProtocol.ReadUInt16(buf, offset); }
    }

    public static class McEndian
    {
        /// <summary>
        /// Keeps the low 16 bits: 0x12345 becomes 0x2345 and -1 becomes 0xFFFF.
        /// </summary>
        public static ushort Word(int value) { return (ushort)(value & 0xFFFF); }
    }

    public static class McAddress
    {
        public const byte SM = McDevices.SM, M = McDevices.M, X = McDevices.X, Y = McDevices.Y;

        public static bool IsBit(byte code)
        {
            McDeviceInfo d = McDevices.Find(code);
            // Codes that McDevices.Find does not know are reported as word devices.
            return d != null && d.IsBit;
        }

        public static string Prefix(byte code)
        {
            switch (code)
            {
                case McDevices.SM: return "SM"; case McDevices.SB: return "SB"; case McDevices.X: return "X";
                case McDevices.Y: return "Y"; case McDevices.M: return "M"; case McDevices.L: return "L";
                case McDevices.F: return "F"; case McDevices.V: return "V"; case McDevices.S: return "S";
                // Timer and counter codes print with the TS and CS prefixes.
                case McDevices.B: return "B"; case McDevices.T: return "TS"; case McDevices.C: return "CS";
                case McDevices.SD: return "SD"; case McDevices.SW: return "SW"; case McDevices.D: return "D";
                case McDevices.W: return "W"; case McDevices.R: return "R"; case McDevices.ZR: return "ZR";
                case McDevices.TN: return "TN"; case McDevices.CN: return "CN";
                // Unknown codes print as ?, so Name still returns text for them.
                default: return "?";
            }
        }

        /// <summary>
        /// Formatting the number is left to McNumber.ToText, which is given the device code as
        /// well.
        /// </summary>
        public static string Name(byte code, int number) { return Prefix(code) + McNumber.ToText(code, number); }
    }

    public static class McLog
    {
        /// <summary>
        /// Calls to Debug.WriteLine are dropped unless DEBUG is defined, so release builds write
        /// nothing.
        /// </summary>
        public static void Dbg(string tag, string msg) { System.Diagnostics.Debug.WriteLine("[" + tag + "] " + msg); }
    }
}
