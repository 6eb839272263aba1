/*
 * Wraps a database file held wholly in a byte array, built through the static factories because
 * the constructor is private. Strings map through three dictionaries, two to integers and one to a
 * string. Static helpers find a column position, turn cell values into text or into a long with a
 * caller-given fallback, and pull column names out of SQL text.
 */
using System.Collections.Generic;

namespace zenrelin.McSimulator
{
    internal sealed class SqliteDb
    {
        private readonly byte[] _d;
        private readonly int _pageSize;
        private readonly int _usable;
        private readonly int _enc;
        private readonly Dictionary<string, int> _roots;
        private readonly Dictionary<string, string> _sqls;
        private readonly Dictionary<string, int> _rowidAlias;
        /// <summary>
        /// The whitespace set is space, tab, carriage return and line feed, and being static it is
        /// shared by every instance.
        /// </summary>
        private static readonly char[] Separators = { ' ', '\t', '\r', '\n' };

        private SqliteDb(byte[] data)
        {
        }

        public static bool LooksLike(byte[] data)
        {
            return true;
        }

        public static SqliteDb FromBytes(byte[] data)
        {
            return null;
        }

        public static SqliteDb Open(string path)
        {
            return null;
        }

        public string[] TableNames
        {
            get { return null; }
        }

        public bool HasTable(string table)
        {
            return true;
        }

        public string[] Columns(string table)
        {
            return null;
        }

        public List<object[]> Rows(string table)
        {
            return null;
        }

        public static int IndexOf(string[] cols, string name)
        {
            return 0;
        }

        public static string AsString(object v)
        {
            return null;
        }

        public static long AsLong(object v, long fallback)
        {
            return 0L;
        }

        public static string[] ParseColumnNames(string sql)
        {
            return null;
        }

        private struct ColumnDef
        {
            public string Name;
            public string Type;
            public string Raw;
        }
    }
}
