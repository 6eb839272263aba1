/*
 * Result types shared by the self-tests: McResponse is one decoded MC reply, SelfTestItem one
 * named check with its outcome. StSelfTest checks the structured-text completion the same way
 * McSelfTest checks MC, and StCompletionItem, StCompletionKind and LogicVar are the values
 * StCompletion builds its pool from.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.McSimulator
{
    public sealed class McResponse
    {
        public int Sequence;
        public ushort EndCode;
        public byte[] Data;
        public bool Is4E;
        public int RequestType;
    }

    public sealed class SelfTestItem
    {
        public readonly string Name;
        public readonly bool Pass;
        public readonly string Detail;

        public SelfTestItem(string name, bool pass, string detail)
        {
            Name = name; Pass = pass; Detail = detail;
        }
    }

    /// <summary>Order of the kinds is the order Build sorts the pool in.</summary>
    internal enum StCompletionKind { Keyword, Function, Type, External, Device }

    internal sealed class StCompletionItem
    {
        public readonly string Text;
        public readonly StCompletionKind Kind;
        public readonly string Detail;

        public StCompletionItem(string text, StCompletionKind kind, string detail)
        {
            Text = text; Kind = kind; Detail = detail;
        }
    }

    /// <summary>One variable of the watch table as the ST editor sees it.</summary>
    internal sealed class LogicVar
    {
        public string Name;
        public string TypeName;
        public string ValueText;
        public string Comment;
    }

    internal static class StSelfTest
    {
        public static SelfTestItem[] RunAll()
        {
            var result = new List<SelfTestItem>();
            var vars = new List<LogicVar>
            {
                new LogicVar { Name = "Speed", TypeName = "INT", ValueText = "5", Comment = "速度" },
                new LogicVar { Name = "and", TypeName = "BOOL", ValueText = "FALSE" }
            };
            var pool = StCompletion.Build(vars, "");
            Check(result, "候选池构建", () =>
            {
                var speed = pool.Find(i => i.Text == "Speed");
                if (speed == null || speed.Kind != StCompletionKind.External || speed.Detail != "速度 | INT = 5")
                    return "外部变量缺失";
                if (pool.FindAll(i => string.Equals(i.Text, "AND", StringComparison.OrdinalIgnoreCase)).Count != 1)
                    return "AND 重复";
                for (int i = 1; i < pool.Count; i++)
                    if (pool[i - 1].Kind > pool[i].Kind) return "排序错误";
                return null;
            });
            Check(result, "前缀/子串查询", () =>
            {
                var q = StCompletion.Query(pool, "OS", 10);
                if (q.Count != 2 || q[0].Text != "ACOS" || q[1].Text != "COS") return "OS → " + q.Count;
                if (StCompletion.Query(pool, "", 3).Count != 3) return "空查询";
                return null;
            });
            Check(result, "光标处单词", () =>
            {
                int start;
                string w = StCompletion.CurrentWord("x := D10", 8, out start);
                return w == "D10" && start == 5 ? null : w + "@" + start;
            });
            Check(result, "注释/字符串内判断", () =>
            {
                string text = "a := 1; (* c *) b := \"s\"; // end";
                if (!StCompletion.IsInCommentOrString(text, 11)) return "块注释";
                if (!StCompletion.IsInCommentOrString(text, 23)) return "字符串";
                if (!StCompletion.IsInCommentOrString(text, text.Length)) return "行注释";
                if (StCompletion.IsInCommentOrString(text, 3)) return "代码";
                return null;
            });
            return result.ToArray();
        }

        /// <summary>A null from the check passes; a returned text or an exception fails.</summary>
        private static void Check(List<SelfTestItem> list, string name, Func<string> check)
        {
            string error;
            try { error = check(); }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
            list.Add(new SelfTestItem(name, error == null, error ?? "ok"));
        }
    }
}
