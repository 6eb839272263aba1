/*
 * Reads an OLE compound file ([MS-CFB]) held in memory: the header, the FAT and mini FAT chains,
 * the directory entries as CfbEntry records, and the bytes of any stream, whether it lives in
 * regular sectors or in the mini stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace zenrelin.McCore
{
    /// <summary>
    /// All header, FAT, mini FAT and directory parsing happens in the constructor. Read produces
    /// stream bytes later, and it loads and caches the mini stream the first time a small stream is
    /// asked for.
    /// </summary>
    internal sealed class CfbReader
    {
        private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// Chain walks stop at any value from EndOfChain - 1 upward, so both this marker and the
        /// one just below it end a chain.
        /// </summary>
        private const uint EndOfChain = 0xFFFFFFFE;
        private readonly byte[] _d;
        private readonly int _sectorSize;
        private readonly int _miniSize;
        private readonly uint _cutoff;
        /// <summary>
        /// Sector-chain table: the index is a sector number and the value is the next sector in the
        /// same chain.
        /// </summary>
        private readonly List<uint> _fat = new List<uint>();
        private readonly List<uint> _miniFat = new List<uint>();
        private byte[] _miniStream;

        public readonly List<CfbEntry> Entries = new List<CfbEntry>();

        public static bool LooksLike(byte[] data)
        {
            // Anything shorter than one 512-byte header is rejected before the eight signature
            // bytes are compared.
            if (data == null || data.Length < 512) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            return true;
        }

        public CfbReader(byte[] data)
        {
            if (!LooksLike(data)) throw new InvalidDataException("not a compound file");
            _d = data;
            // Both sizes are stored as bit shifts: a shift of 9 gives 512-byte sectors, 12 gives
            // 4096, and a mini shift of 6 gives 64 bytes.
            _sectorSize = 1 << BitConverter.ToUInt16(data, 0x1E);
            _miniSize = 1 << BitConverter.ToUInt16(data, 0x20);
            _cutoff = BitConverter.ToUInt32(data, 0x38);
            // The FAT sectors are listed by the 109 header DIFAT slots, then by the DIFAT chain.
            var fatSectors = new List<uint>();
            for (int i = 0; i < 109; i++) fatSectors.Add(BitConverter.ToUInt32(data, 0x4C + i * 4));
            uint difat = BitConverter.ToUInt32(data, 0x44);
            // Walks at most the DIFAT sector count stored at 0x48, and stops early at an
            // end-of-chain marker.
            for (int n = 0; n < BitConverter.ToUInt32(data, 0x48) && difat < EndOfChain; n++)
            {
                int at = Offset(difat);
                // Each DIFAT sector lists sectorSize / 4 - 1 FAT sectors and ends with the next
                // DIFAT sector; with 512-byte sectors that is 127 entries plus the link.
                for (int i = 0; i < _sectorSize / 4 - 1; i++) fatSectors.Add(BitConverter.ToUInt32(data, at + i * 4));
                difat = BitConverter.ToUInt32(data, at + _sectorSize - 4);
            }
            foreach (uint s in fatSectors)
            {
                // Unused slots hold marker values, and a sector lying past the end of the data is
                // skipped rather than read.
                if (s >= EndOfChain - 1 || Offset(s) + _sectorSize > data.Length) continue;
                for (int i = 0; i < _sectorSize / 4; i++) _fat.Add(BitConverter.ToUInt32(data, Offset(s) + i * 4));
            }
            // The mini FAT and the directory are FAT chains read whole, since a size of -1 turns
            // off the size limit.
            byte[] miniFat = Chain(BitConverter.ToUInt32(data, 0x3C), -1);
            for (int i = 0; i + 4 <= miniFat.Length; i += 4) _miniFat.Add(BitConverter.ToUInt32(miniFat, i));
            byte[] dir = Chain(BitConverter.ToUInt32(data, 0x30), -1);
            for (int i = 0; i + 128 <= dir.Length; i += 128)
            {
                // The stored name length is in bytes and includes the two-byte terminator; it is
                // capped at the 64-byte name field and the terminator is dropped, so a length of
                // 22 yields 20 bytes, which is ten UTF-16 characters.
                int nameLen = BitConverter.ToUInt16(dir, i + 0x40);
                // With 512-byte sectors only the low 32 bits of the stored size are kept.
                Entries.Add(new CfbEntry
                {
                    Id = i / 128,
                    Name = System.Text.Encoding.Unicode.GetString(dir, i, Math.Max(0, Math.Min(64, nameLen) - 2)),
                    Type = dir[i + 0x42],
                    Left = BitConverter.ToUInt32(dir, i + 0x44),
                    Right = BitConverter.ToUInt32(dir, i + 0x48),
                    Child = BitConverter.ToUInt32(dir, i + 0x4C),
                    StartSector = BitConverter.ToUInt32(dir, i + 0x74),
                    Size = (long)BitConverter.ToUInt64(dir, i + 0x78) & (_sectorSize == 512 ? 0xFFFFFFFFL : long.MaxValue)
                });
            }
        }

        private int Offset(uint sector)
        {
            // The header fills the first sector-sized block, so sector n starts one block later:
            // sector 3 with 512-byte sectors begins at 2048.
            return (int)((sector + 1) * (uint)_sectorSize);
        }

        /// <summary>Follows a FAT chain; a negative size keeps every sector.</summary>
        private byte[] Chain(uint start, long size)
        {
            var ms = new MemoryStream();
            // Stops at a chain marker, at a sector outside the FAT, or once enough bytes are
            // gathered; the last sector read may be partial when the data ends early.
            for (uint s = start; s < EndOfChain - 1 && (int)s < _fat.Count && ms.Length < (size < 0 ? long.MaxValue : size); s = _fat[(int)s])
                ms.Write(_d, Offset(s), Math.Min(_sectorSize, _d.Length - Offset(s)));
            if (size >= 0 && ms.Length > size) ms.SetLength(size);
            return ms.ToArray();
        }

        /// <summary>The bytes of a stream; streams under the cutoff live in the root's mini stream.</summary>
        public byte[] Read(CfbEntry e)
        {
            // Type-5 entries and streams at or above the cutoff are read through the FAT; every
            // other stream is a run of mini sectors.
            if (e.Type == 5 || e.Size >= _cutoff) return Chain(e.StartSector, e.Size);
            // The mini stream is the stream of the first directory entry, read once and then kept.
            if (_miniStream == null) _miniStream = Read(Entries[0]);
            var ms = new MemoryStream();
            // Mini sector s sits at s * _miniSize in the mini stream: with 64-byte mini sectors,
            // sector 3 starts at 192.
            for (uint s = e.StartSector; s < EndOfChain - 1 && (int)s < _miniFat.Count && ms.Length < e.Size; s = _miniFat[(int)s])
                ms.Write(_miniStream, (int)s * _miniSize, _miniSize);
            // Cuts the final mini sector down to the entry size, and pads with zeros if the chain
            // ended early.
            ms.SetLength(e.Size);
            return ms.ToArray();
        }
    }
}
