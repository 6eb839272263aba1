/*
 * Wraps a database file held wholly in a byte array, built through the static factories because
 * the constructor is private. Strings map through three dictionaries, two to integers and one to a
 * string. Static helpers find a column position, turn cell values into text or into a long with a
 * caller-given fallback, and pull column names out of SQL text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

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
            _d = data;
            int ps = (int)BigEndian(16, 2);
            _pageSize = ps == 1 ? 65536 : ps;
            _usable = _pageSize - data[20];
            _enc = (int)BigEndian(56, 4);
            _roots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _sqls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _rowidAlias = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // sqlite_master is rooted at page 1: type, name, tbl_name, rootpage, sql.
            foreach (var row in Walk(1))
            {
                if (AsString(row.Value[0]) != "table") continue;
                string name = AsString(row.Value[1]), sql = AsString(row.Value[4]) ?? "";
                _roots[name] = (int)AsLong(row.Value[3], 0);
                _sqls[name] = sql;
                var defs = ParseColumns(sql);
                for (int i = 0; i < defs.Count; i++)
                    if (defs[i].Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) &&
                        defs[i].Raw.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) >= 0)
                        _rowidAlias[name] = i;
            }
        }

        public static bool LooksLike(byte[] data)
        {
            return data != null && data.Length >= 100 && Encoding.ASCII.GetString(data, 0, 16) == "SQLite format 3\0";
        }

        public static SqliteDb FromBytes(byte[] data)
        {
            return LooksLike(data) ? new SqliteDb(data) : null;
        }

        public static SqliteDb Open(string path)
        {
            return FromBytes(File.ReadAllBytes(path));
        }

        public string[] TableNames
        {
            get { return _roots.Keys.ToArray(); }
        }

        public bool HasTable(string table)
        {
            return _roots.ContainsKey(table);
        }

        public string[] Columns(string table)
        {
            string sql;
            return _sqls.TryGetValue(table, out sql) ? ParseColumnNames(sql) : null;
        }

        /// <summary>Every row in rowid order; an INTEGER PRIMARY KEY column reads the rowid.</summary>
        public List<object[]> Rows(string table)
        {
            int root, alias;
            if (!_roots.TryGetValue(table, out root)) return null;
            int n = Columns(table).Length;
            bool hasAlias = _rowidAlias.TryGetValue(table, out alias);
            var rows = new List<object[]>();
            foreach (var row in Walk(root))
            {
                var r = new object[n];
                Array.Copy(row.Value, r, Math.Min(n, row.Value.Length));
                if (hasAlias) r[alias] = row.Key;
                rows.Add(r);
            }
            return rows;
        }

        public static int IndexOf(string[] cols, string name)
        {
            for (int i = 0; i < cols.Length; i++)
                if (string.Equals(cols[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static string AsString(object v)
        {
            if (v == null) return null;
            var b = v as byte[];
            return b != null ? Encoding.UTF8.GetString(b) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long AsLong(object v, long fallback)
        {
            long n;
            if (v is long) return (long)v;
            if (v is double) return (long)(double)v;
            return long.TryParse(AsString(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        public static string[] ParseColumnNames(string sql)
        {
            return ParseColumns(sql).Select(c => c.Name).ToArray();
        }

        /// <summary>
        /// Splits the part between the outer parentheses at top-level commas and keeps the column
        /// definitions, leaving out table constraints.
        /// </summary>
        private static List<ColumnDef> ParseColumns(string sql)
        {
            var defs = new List<ColumnDef>();
            int open = sql.IndexOf('('), close = sql.LastIndexOf(')');
            if (open < 0 || close <= open) return defs;
            int depth = 0, from = open + 1;
            for (int i = open + 1; i <= close; i++)
            {
                char c = sql[i];
                if (c == '(') depth++;
                else if (c == ')' && i < close) depth--;
                else if ((c == ',' && depth == 0) || i == close)
                {
                    string raw = sql.Substring(from, i - from).Trim();
                    from = i + 1;
                    var words = raw.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    string first = words[0].Split('(')[0].ToUpperInvariant();
                    if (first == "CONSTRAINT" || first == "PRIMARY" || first == "UNIQUE" || first == "CHECK" || first == "FOREIGN") continue;
                    defs.Add(new ColumnDef { Name = words[0].Trim('"', '`', '[', ']', '\''), Type = words.Length > 1 ? words[1] : "", Raw = raw });
                }
            }
            return defs;
        }

        private long BigEndian(int offset, int count)
        {
            long v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | _d[offset + i];
            return v;
        }

        /// <summary>Rowid and record of each cell of a table b-tree, in key order.</summary>
        private IEnumerable<KeyValuePair<long, object[]>> Walk(int page)
        {
            int start = (page - 1) * _pageSize, head = page == 1 ? 100 : start;
            byte type = _d[head];
            int cells = (int)BigEndian(head + 3, 2);
            int pointers = head + (type == 0x05 ? 12 : 8);
            for (int c = 0; c < cells; c++)
            {
                int pos = start + (int)BigEndian(pointers + c * 2, 2);
                if (type == 0x05)
                {
                    foreach (var row in Walk((int)BigEndian(pos, 4))) yield return row;
                    continue;
                }
                long size = ReadVarint(_d, ref pos);
                long rowid = ReadVarint(_d, ref pos);
                yield return new KeyValuePair<long, object[]>(rowid, Record(Payload(pos, (int)size)));
            }
            if (type == 0x05)
                foreach (var row in Walk((int)BigEndian(head + 8, 4))) yield return row;
        }

        /// <summary>The cell's payload, joined from its overflow chain when it does not fit the page.</summary>
        private byte[] Payload(int pos, int size)
        {
            int max = _usable - 35, min = (_usable - 12) * 32 / 255 - 23;
            int local = size;
            if (size > max)
            {
                local = min + (size - min) % (_usable - 4);
                if (local > max) local = min;
            }
            var buf = new byte[size];
            Buffer.BlockCopy(_d, pos, buf, 0, local);
            int done = local;
            int next = (int)BigEndian(pos + local, local < size ? 4 : 0);
            while (done < size && next != 0)
            {
                int at = (next - 1) * _pageSize;
                int n = Math.Min(size - done, _usable - 4);
                Buffer.BlockCopy(_d, at + 4, buf, done, n);
                done += n;
                next = (int)BigEndian(at, 4);
            }
            return buf;
        }

        private object[] Record(byte[] p)
        {
            int pos = 0;
            int headerSize = (int)ReadVarint(p, ref pos);
            var types = new List<long>();
            while (pos < headerSize) types.Add(ReadVarint(p, ref pos));
            var values = new object[types.Count];
            for (int i = 0; i < types.Count; i++)
            {
                long t = types[i];
                if (t >= 1 && t <= 6)
                {
                    int len = t <= 4 ? (int)t : t == 5 ? 6 : 8;
                    long v = (sbyte)p[pos];
                    for (int k = 1; k < len; k++) v = (v << 8) | p[pos + k];
                    values[i] = v;
                    pos += len;
                }
                else if (t == 7)
                {
                    long bits = 0;
                    for (int k = 0; k < 8; k++) bits = (bits << 8) | p[pos + k];
                    values[i] = BitConverter.Int64BitsToDouble(bits);
                    pos += 8;
                }
                else if (t == 8 || t == 9) values[i] = t - 8;
                else if (t >= 12)
                {
                    int len = (int)(t - 12) / 2;
                    if (t % 2 == 0) values[i] = p.Skip(pos).Take(len).ToArray();
                    else values[i] = (_enc == 2 ? Encoding.Unicode : _enc == 3 ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(p, pos, len);
                    pos += len;
                }
            }
            return values;
        }

        private static long ReadVarint(byte[] p, ref int pos)
        {
            long v = 0;
            for (int i = 0; i < 8; i++)
            {
                byte b = p[pos++];
                v = (v << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) == 0) return v;
            }
            return (v << 8) | p[pos++];
        }

        private struct ColumnDef
        {
            public string Name;
            public string Type;
            public string Raw;
        }
    }
}
