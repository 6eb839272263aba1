/*
 * Stores one compound-file directory entry as plain fields; Left, Right and Child are entry IDs
 * that link siblings and children in the directory tree, and ToString returns the name.
 */
using System;

namespace zenrelin.McCore
{
    /// <summary>
    /// Directory entry of an OLE compound file ([MS-CFB]).
    /// </summary>
    internal sealed class CfbEntry
    {
        public int Id;
        public string Name;
        public byte Type;          // 1 = storage, 2 = stream, 5 = root
        public uint Left;
        public uint Right;
        public uint Child;
        public uint StartSector;
        public long Size;

        public bool IsStream { get { return this.Type == 2; } }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
