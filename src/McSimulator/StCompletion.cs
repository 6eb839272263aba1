/*
 * Builds and filters the completion candidates for the structured-text editor. Build merges
 * keywords, built-in functions, type names, the caller's external variables and fixed device
 * samples into one pool. The pool is de-duplicated case-insensitively and sorted by kind and then
 * text. Query narrows that pool to the word that CurrentWord extracts at the caret, and
 * IsInCommentOrString lets the caller skip completion inside comments and double-quoted strings.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.McSimulator
{
    internal static class StCompletion
    {
        /// <summary>
        /// Case-insensitive map from keyword to the detail text shown beside it; Build feeds its
        /// keys into the pool before every other group.
        /// </summary>
        private static readonly Dictionary<string, string> KeywordDesc =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "PROGRAM", "ST程序定义" }, { "FUNCTION_BLOCK", "功能块（实例变量）" },
                { "FUNCTION", "用户函数" }, { "VAR", "局部变量" },
                { "VAR_INPUT", "输入参数" }, { "VAR_OUTPUT", "输出参数" },
                { "VAR_IN_OUT", "输入输出参数" }, { "VAR_EXTERNAL", "全局外部变量" },
                { "END_VAR", "变量段结束" },
                { "END_PROGRAM", "程序结束" }, { "END_FUNCTION_BLOCK", "功能块结束" },
                { "IF", "条件分支开始" }, { "THEN", "条件成立" },
                { "ELSIF", "否则如果" }, { "ELSE", "否则分支" }, { "END_IF", "条件分支结束" },
                { "CASE", "多路分支开始" }, { "OF", "CASE分支标识" }, { "END_CASE", "多路分支结束" },
                { "FOR", "计数循环开始" }, { "TO", "到（上限）" },
                { "END_FOR", "计数循环结束" },
                { "WHILE", "前置条件循环" }, { "END_WHILE", "前置条件循环结束" },
                { "REPEAT", "后置条件循环" }, { "UNTIL", "直到（后置条件）" },
                { "END_REPEAT", "后置条件循环结束" },
                { "RETURN", "立即返回" }, { "EXIT", "跳出循环" },
                { "CONSTANT", "常量修饰符" }, { "RETAIN", "断电保持修饰符" },
                { "AND", "与运算" }, { "OR", "或运算" }, { "XOR", "异或运算" },
                { "NOT", "非运算" }, { "MOD", "取余运算" }
            };
        /// <summary>
        /// Built-in function names with signature-style detail text; case-insensitive like
        /// KeywordDesc.
        /// </summary>
        private static readonly Dictionary<string, string> FunctionDesc =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ADD", "ADD(N1, N2, ...) - 加法，支持多参数，返回结果" }, { "SUB", "SUB(N1, N2) - 减法，返回 N1 - N2" },
                { "MUL", "MUL(N1, N2, ...) - 乘法，支持多参数，返回结果" }, { "DIV", "DIV(N1, N2) - 除法，返回 N1 / N2" },
                { "SIN", "SIN(x) - 正弦函数，x 为弧度，返回 [-1, 1]" }, { "COS", "COS(x) - 余弦函数，x 为弧度，返回 [-1, 1]" },
                { "TAN", "TAN(x) - 正切函数，x 为弧度" }, { "ASIN", "ASIN(x) - 反正弦函数，返回弧度 [-π/2, π/2]" },
                { "ACOS", "ACOS(x) - 反余弦函数，返回弧度 [0, π]" }, { "ATAN", "ATAN(x) - 反正切函数，返回弧度 [-π/2, π/2]" },
            };
        private static readonly string[] TypeNames = new string[]
        { "BOOL", "INT", "DINT", "UINT", "UDINT", "REAL", "STRING", "TIME", "BYTE" };
        /// <summary>
        /// Fixed example device addresses; Build gives every one of them the same detail text.
        /// </summary>
        private static readonly string[] DeviceSamples = new string[]
        {
            "D0", "D100", "M0", "M1000", "M8001", "M9000", "M9035",
            "X0", "Y0", "TS10", "TN0", "TC0",
            "RD7000", "ZR0", "FH0", "Z0"
        };
        /// <summary>
        /// Builds the pool in a fixed order, because AddItem keeps only the first item for a given
        /// text. For example, an external variable named "and" is dropped because the keyword AND
        /// was added first. The returned list is already sorted with Compare, which Query's
        /// empty-word branch relies on.
        /// </summary>
        public static List<StCompletionItem> Build(List<LogicVar> externalVars, string source)
        {
            var pool = new List<StCompletionItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string k in KeywordDesc.Keys)
                AddItem(pool, seen, new StCompletionItem(k, StCompletionKind.Keyword, KeywordDesc[k]));

            foreach (string f in FunctionDesc.Keys)
                AddItem(pool, seen, new StCompletionItem(f, StCompletionKind.Function, FunctionDesc[f]));

            foreach (string t in TypeNames)
                AddItem(pool, seen, new StCompletionItem(t, StCompletionKind.Type, "数据类型"));

            if (externalVars != null)
            {
                for (int gi = 0; gi < externalVars.Count; gi++)
                {
                    var v = externalVars[gi];
                    string valCtx = v.TypeName + " = " + v.ValueText;
                    // Detail text is "TypeName = ValueText", prefixed with "Comment | " when a
                    // comment exists; for example "INT = 5" becomes "Speed | INT = 5" for a
                    // variable with comment "Speed".
                    string ctx = string.IsNullOrEmpty(v.Comment)
                                 ? valCtx
                                 : (v.Comment + " | " + valCtx);

                    AddItem(pool, seen, new StCompletionItem(
                        v.Name,
                        StCompletionKind.External,
                        ctx
                    ));
                }
            }

            foreach (string s in DeviceSamples)
                AddItem(pool, seen, new StCompletionItem(s, StCompletionKind.Device, "PLC设备(如 D0, M0)"));

            pool.Sort(Compare);
            return pool;
        }
        /// <summary>
        /// Returns at most max items, with prefix matches gathered first and substring matches
        /// added only when prefixes fall short. For example, "OS" matches nothing by prefix but
        /// finds ACOS and COS by substring.
        /// </summary>
        public static List<StCompletionItem> Query(List<StCompletionItem> pool,
                                                    string word, int max)
        {
            // Blank input returns the first max pool entries; the clamp keeps GetRange inside the
            // list when max exceeds the pool size.
            if (string.IsNullOrWhiteSpace(word))
                return new List<StCompletionItem>(pool.GetRange(0, Math.Min(max, pool.Count)));  // 兜底 Math.Min

            var results = new List<StCompletionItem>();
            for (int i = 0; i < pool.Count; i++)
            {
                var it = pool[i];
                if (Matches(it, word, true))
                    results.Add(it);
            }
            if (results.Count < max)
            {
                for (int i = 0; i < pool.Count; i++)
                {
                    var it = pool[i];
                    // The negated prefix test keeps the first pass's items from being added twice.
                    if (!Matches(it, word, true) && Matches(it, word, false))
                        results.Add(it);
                }
            }
            // The final order is by kind then text, not prefix-first, so after trimming a
            // substring match can outrank a prefix match of a later kind.
            results.Sort(Compare);
            if (results.Count > max) results.RemoveRange(max, results.Count - max);
            return results;
        }
        /// <summary>
        /// Walks left from the caret over letters, digits and underscores and reports where the
        /// word begins. For example, with text "x := D10" and caret 8, start becomes 5 and the
        /// result is "D10". With the caret right after a space, the result is empty and start
        /// equals caret.
        /// </summary>
        public static string CurrentWord(string text, int caret, out int start)
        {
            start = caret;
            while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_')) start--;
            return text.Substring(start, caret - start);
        }
        /// <summary>
        /// Scans from the start of the text up to pos, skipping over line comments, double-quoted
        /// strings and block comments. It returns true once a skipped span reaches or passes pos,
        /// so an unterminated block comment or string before pos counts as inside. After a block
        /// comment, i rests on its closing parenthesis, and the loop increment steps past it.
        /// </summary>
        public static bool IsInCommentOrString(string text, int pos)
        {
            for (int i = 0; i < text.Length && i < pos; i++)
            {
                if (i + 1 < text.Length && text[i] == '/' && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; if (i >= pos) return true; continue; }
                if (text[i] == '"') { i++; while (i < text.Length && text[i] != '"') i++; if (i >= pos) return true; continue; }
                if (i + 1 < text.Length && text[i] == '(' && text[i + 1] == '*') { i += 2; while (i + 1 < text.Length && !(text[i] == '*' && text[i + 1] == ')')) i++; i++; if (i >= pos) return true; continue; }
            }
            return false;
        }
        private static void AddItem(List<StCompletionItem> pool, HashSet<string> seen, StCompletionItem item)
        {
            // HashSet.Add returns false for a text already seen in any letter case, so the first
            // item wins.
            if (seen.Add(item.Text)) pool.Add(item);
        }
        private static bool IsTypeName(string s)
        {
            // Array.IndexOf uses default string equality, so the test is case-sensitive: "INT" is
            // true, "int" is false.
            if (Array.IndexOf(TypeNames, s) >= 0) return true;
            return false;
        }
        private static bool IsAsciiIdent(string name)
        {
            if (name.Length == 0) return false;
            if (!(char.IsLetter(name[0]) || name[0] == '_')) return false;
            for (int i = 1; i < name.Length; i++)
                if (!(char.IsLetterOrDigit(name[i]) || name[i] == '_')) return false;
            return true;
        }
        private static bool Matches(StCompletionItem item, string word, bool prefixOnly)
        {
            // Both modes compare ordinally ignoring case, so "en" prefix-matches END_IF.
            return prefixOnly
                ? item.Text.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                : item.Text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static int Compare(StCompletionItem a, StCompletionItem b)
        {
            // Orders by the Kind enum's own values first, then by text ignoring case.
            int c = a.Kind.CompareTo(b.Kind);
            return c != 0 ? c : String.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
