/*
 * Simulates device memory as one byte array per device code, created on first use and sized from
 * per-code limits that SetProfile loads from the chosen model. Word devices use two bytes per
 * word, low byte first; bit devices pack eight bits per byte, lowest bit first. Single-value
 * getters and setters quietly return 0 or ignore out-of-range addresses, while the Try batch
 * methods and the bit-range Read and Write check bounds and return false. Float and 32-bit values
 * span two consecutive words, low word first. Only SetProfile and the parameterless Clear take the
 * lock.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.McCore
{
    /// <summary>
    /// Single simulated MC device space. Addressing is unified as (deviceCode, @word, @bit).
    /// </summary>
    public class PlcMemory
    {
        /// <summary>
        /// Each code is both the index into _limits and the key into _areas.
        /// </summary>
        public const byte AreaX = 0x9C;
        public const byte AreaY = 0x9D;
        public const byte AreaM = 0x90;
        public const byte AreaL = 0x92;
        public const byte AreaF = 0x93;
        public const byte AreaV = 0x94;
        public const byte AreaB = 0xA0;
        public const byte AreaS = 0x98;
        public const byte AreaSM = 0x91;
        public const byte AreaSB = 0xA1;
        public const byte AreaD = 0xA8;
        public const byte AreaW = 0xB4;
        public const byte AreaR = 0xAF;
        public const byte AreaZR = 0xB0;
        public const byte AreaSD = 0xA9;
        public const byte AreaSW = 0xB5;
        public const byte AreaTN = 0xC2;
        public const byte AreaCN = 0xC5;

        private readonly object _sync = new object();
        /// <summary>
        /// Buffers keyed by device code, added lazily by ResolveArea; once added, an entry is never
        /// removed or resized in this class.
        /// </summary>
        private readonly Dictionary<byte, byte[]> _areas;
        /// <summary>
        /// Indexed directly by a byte code, so all 256 codes are valid indexes; codes SetProfile
        /// doesn't set stay 0, which ResolveArea and CheckRange treat as no such device.
        /// </summary>
        private int[] _limits;
        private SimPlcType _plcType;

        /// <summary>
        /// Starts as the Q02 model with AutoCreateDb on; no buffer exists until something accesses
        /// an area.
        /// </summary>
        public PlcMemory()
        {
            this._areas = new Dictionary<byte, byte[]>();
            this._limits = new int[256];
            this.AutoCreateDb = true;
            this.SetProfile(SimPlcType.Q02);
        }

        /// <summary>
        /// Only the limits change here; a buffer that was already allocated keeps the size it got
        /// when ResolveArea created it.
        /// </summary>
        public void SetProfile(SimPlcType type)
        {
            lock (this._sync)
            {
                this._plcType = type;
                SimPlcProfile p = SimPlcProfile.Of(type);
                // MC device code -> profile limit
                this._limits[AreaX] = p.DeviceX;
                this._limits[AreaY] = p.DeviceY;
                this._limits[AreaM] = p.DeviceM;
                this._limits[AreaL] = p.DeviceL;
                this._limits[AreaF] = p.DeviceF;
                this._limits[AreaV] = p.DeviceV;
                this._limits[AreaB] = p.DeviceB;
                this._limits[AreaSM] = p.DeviceSM;
                this._limits[AreaSB] = p.DeviceSB;
                this._limits[AreaD] = p.DeviceD;
                this._limits[AreaW] = p.DeviceW;
                this._limits[AreaSD] = p.DeviceSD;
                this._limits[AreaSW] = p.DeviceSW;
                this._limits[AreaR] = p.DeviceR;
                this._limits[AreaZR] = p.DeviceZR;
                this._limits[AreaS] = p.DeviceS;
                this._limits[AreaTN] = p.DeviceTN;
                this._limits[AreaCN] = p.DeviceCN;
            }
        }

        public SimPlcType PlcType
        {
            get { return this._plcType; }
        }

        public int LimitOf(byte code)
        {
            return this._limits[code];
        }

        /// <summary>Bit devices are addressed by bit; word devices take two bytes per word. TN/CN belong to the word space.</summary>
        public static bool IsBitDevice(byte code)
        {
            switch (code)
            {
                case AreaX: case AreaY: case AreaM: case AreaL: case AreaF:
                case AreaB: case AreaS: case AreaSM: case AreaSB:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates and caches the buffer on first request: a bit device gets limit bytes and a word
        /// device limit*2, e.g. a word limit of 12288 gives 24576 bytes. When the limit is not
        /// positive it returns null and creates nothing.
        /// </summary>
        private byte[] ResolveArea(byte code)
        {
            byte[] buffer;
            if (!this._areas.TryGetValue(code, out buffer))
            {
                int limit = this._limits[code];
                if (limit <= 0)
                {
                    return null;
                }
                buffer = new byte[IsBitDevice(code) ? limit : limit * 2];
                this._areas.Add(code, buffer);
            }
            return buffer;
        }

        /// <summary>
        /// Checks against the profile limit in the device's own units; e.g. with limit 2048 and
        /// start 2046, a count of 2 passes and a count of 3 fails. A zero count passes whenever
        /// start is within 0..limit.
        /// </summary>
        public bool CheckRange(byte code, int start, int count)
        {
            int limit = this._limits[code];
            if (limit <= 0 || start < 0 || count < 0)
            {
                return false;
            }
            return start + count <= limit;
        }

        public bool IsValid(byte code, int start) { return this.CheckRange(code, start, 1); }

        public bool IsValid(byte code, int start, int count) { return this.CheckRange(code, start, count); }

        public ushort[] ReadWords(byte code, int start, int count)
        {
            ushort[] values;
            this.TryReadWords(code, start, count, out values);
            return values;
        }

        // ---- word space ----

        public ushort GetWord(byte code, int address)
        {
            byte[] buffer = this.ResolveArea(code);
            if (buffer == null)
            {
                return 0;
            }
            // Word n sits at byte 2n, low byte first, so the bytes 0x34 0x12 read as 0x1234.
            int offset = address * 2;
            if (offset + 2 > buffer.Length)
            {
                return 0;
            }
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        public void SetWord(byte code, int address, ushort value)
        {
            byte[] buffer = this.ResolveArea(code);
            if (buffer == null)
            {
                return;
            }
            int offset = address * 2;
            // A write past the buffer end is dropped without any signal.
            if (offset + 2 > buffer.Length)
            {
                return;
            }
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        // ---- bit space ----

        public bool GetBit(byte code, int address)
        {
            byte[] buffer = this.ResolveArea(code);
            if (buffer == null)
            {
                return false;
            }
            // Bit n lives at bit n%8 of byte n/8, e.g. bit 13 is bit 5 of byte 1.
            int offset = address / 8;
            if (offset < 0 || offset >= buffer.Length)
            {
                return false;
            }
            return (buffer[offset] & (1 << (address % 8))) != 0;
        }

        public void SetBit(byte code, int address, bool value)
        {
            byte[] buffer = this.ResolveArea(code);
            if (buffer == null)
            {
                return;
            }
            int offset = address / 8;
            if (offset < 0 || offset >= buffer.Length)
            {
                return;
            }
            // Only the addressed bit changes; the other seven bits of the byte keep their values.
            int mask = 1 << (address % 8);
            if (value)
            {
                buffer[offset] = (byte)(buffer[offset] | mask);
            }
            else
            {
                buffer[offset] = (byte)(buffer[offset] & ~mask);
            }
        }

        // ---- value helpers ----

        public float GetFloat(byte code, int address)
        {
            // The low word comes from address and the high word from address+1. Assembling the
            // bytes low first matches the little-endian BitConverter, so the words 0x0000 and
            // 0x3F80 read as 1.0f. A word out of range counts as 0.
            ushort lo = this.GetWord(code, address);
            ushort hi = this.GetWord(code, address + 1);
            byte[] raw = new byte[4];
            raw[0] = (byte)(lo & 0xFF);
            raw[1] = (byte)((lo >> 8) & 0xFF);
            raw[2] = (byte)(hi & 0xFF);
            raw[3] = (byte)((hi >> 8) & 0xFF);
            return BitConverter.ToSingle(raw, 0);
        }

        public void SetFloat(byte code, int address, float value)
        {
            // On the little-endian platform, 1.0f gives the bytes 00 00 80 3F, stored as 0x0000 at
            // address and 0x3F80 at address+1.
            byte[] raw = BitConverter.GetBytes(value);
            this.SetWord(code, address, (ushort)(raw[0] | (raw[1] << 8)));
            this.SetWord(code, address + 1, (ushort)(raw[2] | (raw[3] << 8)));
        }

        public int GetDWord(byte code, int address)
        {
            ushort lo = this.GetWord(code, address);
            ushort hi = this.GetWord(code, address + 1);
            // A low word of 0x5678 and a high word of 0x1234 give 0x12345678; a high word of
            // 0x8000 or more comes back as a negative int.
            return (int)(lo | ((uint)hi << 16));
        }

        public void SetDWord(byte code, int address, int value)
        {
            // The shift keeps the sign for negative values, and the mask cuts the result to 16
            // bits, so -1 stores 0xFFFF in both words.
            this.SetWord(code, address, (ushort)(value & 0xFFFF));
            this.SetWord(code, address + 1, (ushort)((value >> 16) & 0xFFFF));
        }

        // ---- batch IO; returns false on out-of-range ----

        public bool TryReadWords(byte code, int start, int count, out ushort[] values)
        {
            values = null;
            // The range is checked once up front, so on failure values stays null and nothing is
            // read.
            if (!this.CheckRange(code, start, count))
            {
                return false;
            }
            values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = this.GetWord(code, start + i);
            }
            return true;
        }

        public bool TryWriteWords(byte code, int start, ushort[] values)
        {
            // The whole block is checked before the first write, so a rejected call leaves memory
            // untouched; a null array also returns false.
            if (values == null || !this.CheckRange(code, start, values.Length))
            {
                return false;
            }
            for (int i = 0; i < values.Length; i++)
            {
                this.SetWord(code, start + i, values[i]);
            }
            return true;
        }

        public bool TryReadBits(byte code, int start, int count, out bool[] values)
        {
            values = null;
            // Same scheme as the word version, one bool per bit through GetBit; count is in bits.
            if (!this.CheckRange(code, start, count))
            {
                return false;
            }
            values = new bool[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = this.GetBit(code, start + i);
            }
            return true;
        }

        public bool TryWriteBits(byte code, int start, bool[] values)
        {
            if (values == null || !this.CheckRange(code, start, values.Length))
            {
                return false;
            }
            for (int i = 0; i < values.Length; i++)
            {
                this.SetBit(code, start + i, values[i]);
            }
            return true;
        }

        // ---- block style access ----

        public int DbSize { get { return this.LimitOf(AreaD); } }

        public int IoSize { get { return this.LimitOf(AreaX); } }

        public int FlagSize { get { return this.LimitOf(AreaM); } }

        /// <summary>
        /// Only GetDb consults this flag; every other accessor creates areas regardless of it.
        /// </summary>
        public bool AutoCreateDb { get; set; }

        /// <summary>
        /// Returns the stored array itself, so writes to it change memory directly; the area is
        /// created if needed.
        /// </summary>
        public byte[] GetArea(byte code)
        {
            return this.ResolveArea(code);
        }

        /// <summary>
        /// dbNumber serves as a key into the same code-keyed dictionary and must be 0..255. With
        /// AutoCreateDb off, an area not yet created yields null; with it on, codes without a limit
        /// still yield null.
        /// </summary>
        public byte[] GetDb(int dbNumber)
        {
            if (dbNumber < 0 || dbNumber > byte.MaxValue)
            {
                return null;
            }
            byte[] buffer;
            if (!this._areas.TryGetValue((byte)dbNumber, out buffer) && this.AutoCreateDb)
            {
                buffer = this.ResolveArea((byte)dbNumber);
            }
            return buffer;
        }

        /// <summary>
        /// Lists only the codes of areas allocated so far, in dictionary enumeration order, not
        /// every code that has a limit.
        /// </summary>
        public List<int> GetDbNumbers()
        {
            List<int> numbers = new List<int>();
            foreach (byte code in this._areas.Keys)
            {
                numbers.Add(code);
            }
            return numbers;
        }

        /// <summary>
        /// Copies bitCount bits from bitAddress into dest starting at dest bit 0. dest needs
        /// (bitCount+7)/8 bytes, so 10 bits need 2; bits past bitCount in the last byte keep their
        /// old values.
        /// </summary>
        public bool Read(byte area, int dbNumber, int bitAddress, int bitCount, byte[] dest)
        {
            byte[] buffer = this.ResolveArea(area);
            if (buffer == null || dest == null)
            {
                return false;
            }
            // The bit bound is buffer.Length*8, from the allocated bytes, not the profile limit
            // that CheckRange uses.
            if (bitAddress < 0 || bitCount < 0 || bitAddress + bitCount > buffer.Length * 8 || (bitCount + 7) / 8 > dest.Length)
            {
                return false;
            }
            CopyBits(buffer, bitAddress, dest, 0, bitCount);
            return true;
        }

        /// <summary>
        /// Mirrors Read: source bits from bit 0 land at bitAddress onward, and the other bits in
        /// the touched bytes stay unchanged.
        /// </summary>
        public bool Write(byte area, int dbNumber, int bitAddress, int bitCount, byte[] source)
        {
            byte[] buffer = this.ResolveArea(area);
            if (buffer == null || source == null)
            {
                return false;
            }
            if (bitAddress < 0 || bitCount < 0 || bitAddress + bitCount > buffer.Length * 8 || (bitCount + 7) / 8 > source.Length)
            {
                return false;
            }
            CopyBits(source, 0, buffer, bitAddress, bitCount);
            return true;
        }

        /// <summary>
        /// Uses the same bit layout as GetBit, but an absent area or an out-of-range address makes
        /// it return false.
        /// </summary>
        public bool ReadBit(byte area, int dbNumber, int bitAddress, out bool value)
        {
            byte[] buffer = this.ResolveArea(area);
            value = false;
            if (buffer == null)
            {
                return false;
            }
            int start = bitAddress / 8;
            if (bitAddress < 0 || start >= buffer.Length)
            {
                return false;
            }
            value = (buffer[start] & (1 << (bitAddress % 8))) != 0;
            return true;
        }

        public bool WriteBit(byte area, int dbNumber, int bitAddress, bool value)
        {
            byte[] buffer = this.ResolveArea(area);
            if (buffer == null)
            {
                return false;
            }
            int start = bitAddress / 8;
            if (bitAddress < 0 || start >= buffer.Length)
            {
                return false;
            }
            int mask = 1 << (bitAddress % 8);
            buffer[start] = (byte)(value ? buffer[start] | mask : buffer[start] & ~mask);
            return true;
        }

        /// <summary>
        /// Returns a detached copy, so later changes on either side don't show in the other; the
        /// area is allocated first if it didn't exist.
        /// </summary>
        public byte[] Snapshot(byte area, int dbNumber)
        {
            byte[] buffer = this.ResolveArea(area);
            if (buffer == null)
            {
                return null;
            }
            byte[] copy = new byte[buffer.Length];
            Array.Copy(buffer, copy, buffer.Length);
            return copy;
        }

        /// <summary>
        /// Zeroes one area, allocating it first if absent.
        /// </summary>
        public void Clear(byte area, int dbNumber)
        {
            byte[] buffer = this.ResolveArea(area);
            if (buffer != null)
            {
                Array.Clear(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Zeroes only the areas already allocated and keeps them in the dictionary.
        /// </summary>
        public void Clear()
        {
            lock (this._sync)
            {
                foreach (byte[] buffer in this._areas.Values)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Moves one bit at a time, so neither offset needs byte alignment, and each target bit is
        /// set or cleared explicitly. E.g. source offset 0, target offset 5 and 4 bits put source
        /// bits 0-3 into target byte 0 bits 5-7 and byte 1 bit 0. Callers check bounds first; there
        /// are no checks here.
        /// </summary>
        private static void CopyBits(byte[] source, int sourceBitOffset, byte[] target, int targetBitOffset, int bitCount)
        {
            for (int i = 0; i < bitCount; i++)
            {
                int from = sourceBitOffset + i;
                int to = targetBitOffset + i;
                int mask = 1 << (to % 8);
                if ((source[from / 8] & (1 << (from % 8))) != 0)
                {
                    target[to / 8] = (byte)(target[to / 8] | mask);
                }
                else
                {
                    target[to / 8] = (byte)(target[to / 8] & ~mask);
                }
            }
        }
    }
}
