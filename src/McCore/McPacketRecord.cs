/*
 * Carries the decoded summary and raw hex of one frame as plain settable properties with no logic,
 * so the code that builds a record decides what each field holds.
 */
using System;

namespace zenrelin.McCore
{
    /// <summary>One captured packet.</summary>
    public sealed class McPacketRecord
    {
        public long Index { get; set; }

        public DateTime Time { get; set; }

        public string Direction { get; set; }

        public string Remote { get; set; }

        public string Function { get; set; }

        public string Address { get; set; }

        public int Length { get; set; }

        public string Detail { get; set; }

        /// <summary>Raw frame bytes, hex.</summary>
        public string Hex { get; set; }

        public bool IsError { get; set; }

        public bool IsRequest { get; set; }

        public string Protocol { get; set; }

        public int EndCode { get; set; }

        public int ErrorCode { get; set; }

        public byte[] RequestBytes { get; set; }

        public byte[] PacketBytes { get; set; }
    }
}
