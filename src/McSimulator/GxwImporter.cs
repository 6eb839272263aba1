/*
 * Carries the result of importing a project archive: the project model, machine name, tag count,
 * program and tag-group names, and the import report as both text and structured data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zenrelin.McCore;

namespace zenrelin.McSimulator
{
    internal sealed class GxwImportResult
    {
        public PlcProject Project;
        public string Machine;
        public int TagCount;
        public List<string> Programs;
        public List<string> TagGroups;
        public string Report;
        /// <summary>结构化导入分析诊断；Report 由它派生。</summary>
        public ImportReportData ReportData;
    }

    /// <summary>
    /// Reads a project container: a compound file whose streams hold SQLite parts. From the parts
    /// it takes the CPU model (table Project, column Machine), the program names (table Programs,
    /// column Name), the labels (table Labels: Name, Device, Comment) and the instruction list
    /// (table Instructions: Program, Step, Command, Operand), which becomes ladder rungs through
    /// LsRungComposer. A file that is not such a project gives a result with no Project and the
    /// reason in Report and ReportData.
    /// </summary>
    internal static class GxwImporter
    {
        private const string NotProject = "不是 GX Works 工程文件";

        public static GxwImportResult Import(string path)
        {
            var report = new ImportReportData { CsvPath = path, SubTitle = Path.GetFileName(path) };
            var result = new GxwImportResult { Programs = new List<string>(), TagGroups = new List<string>(), ReportData = report };
            var parts = new List<SqliteDb>();
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (CfbReader.LooksLike(data))
                {
                    var cfb = new CfbReader(data);
                    foreach (var e in cfb.Entries)
                        if (e.IsStream && e.Size >= 100)
                        {
                            var db = SqliteDb.FromBytes(cfb.Read(e));
                            if (db != null) parts.Add(db);
                        }
                }
            }
            catch (Exception ex)
            {
                return Fail(result, NotProject + "：" + ex.Message);
            }
            if (parts.Count == 0) return Fail(result, NotProject);

            var project = new PlcProject { Name = Path.GetFileNameWithoutExtension(path) };
            var instructions = new List<string[]>();
            foreach (var db in parts)
            {
                foreach (var row in Table(db, "Project", "Machine")) project.Machine = row[0];
                foreach (var row in Table(db, "Programs", "Name")) project.Programs.Add(row[0]);
                foreach (var row in Table(db, "Labels", "Name", "Device", "Comment"))
                {
                    var tag = WatchItem.Parse(row[1] ?? "");
                    if (tag == null) continue;
                    tag.Comment = row[0] + (string.IsNullOrEmpty(row[2]) ? "" : " " + row[2]);
                    project.Tags.Add(tag);
                }
                instructions.AddRange(Table(db, "Instructions", "Program", "Step", "Command", "Operand")
                    .OrderBy(r => r[0]).ThenBy(r => SqliteDb.AsLong(r[1], 0)));
            }
            var unsupported = new Dictionary<string, int>();
            Convert(instructions, project.Ladder, unsupported);

            result.Project = project;
            result.Machine = project.Machine;
            result.TagCount = project.Tags.Count;
            result.Programs = project.Programs;
            result.TagGroups = project.Tags.Select(t => McCore.McAddress.Prefix(t.Code)).Distinct().ToList();
            report.Status = "导入完成";
            report.Summary = "机型 " + (project.Machine ?? "-") + "，程序 " + project.Programs.Count + " 个，标签 " + project.Tags.Count +
                " 个，回路 " + project.Ladder.Rungs.Count + " 条";
            report.Diagnosis = unsupported.Count == 0 ? "全部指令已转换" : "部分指令未转换";
            report.Rows = instructions.Count;
            int skipped = unsupported.Values.Sum();
            report.Supported = (instructions.Count - skipped).ToString();
            report.Unsupported = skipped.ToString();
            report.TypeStats = string.Join("，", instructions.GroupBy(r => (r[2] ?? "").ToUpperInvariant()).Select(g => g.Key + "×" + g.Count()));
            report.UnsupportedTypes = string.Join("，", unsupported.Select(k => k.Key + "×" + k.Value));
            report.Diagnostics = unsupported.Count == 0 ? "无" : "未支持的指令已跳过，请在梯形图中手工补充。";
            report.AddGroup("程序").Add("名称", string.Join("，", project.Programs));
            result.Report = report.Status + "\r\n" + report.Summary + "\r\n" + report.Diagnostics;
            return result;
        }

        private static GxwImportResult Fail(GxwImportResult result, string reason)
        {
            result.ReportData.Status = "导入失败";
            result.ReportData.Diagnosis = reason;
            result.ReportData.Diagnostics = reason;
            result.Report = reason;
            return result;
        }

        /// <summary>The named columns of a table as text, row by row; nothing when the table is absent.</summary>
        private static IEnumerable<string[]> Table(SqliteDb db, string table, params string[] names)
        {
            if (!db.HasTable(table)) return Enumerable.Empty<string[]>();
            var cols = db.Columns(table);
            var idx = names.Select(n => SqliteDb.IndexOf(cols, n)).ToArray();
            return db.Rows(table).Select(r => idx.Select(i => i >= 0 ? SqliteDb.AsString(r[i]) : null).ToArray()).ToList();
        }

        /// <summary>
        /// Turns an instruction list into rungs: LD/LDI/LDP/LDF open a stage (a rung once outputs
        /// were written), AND/ANI/ANDP/ANDF add a stage, OR/ORI add a branch to the last stage,
        /// and OUT/SET/RST/MOV/ADD/+ end in outputs. Other commands are counted as unsupported.
        /// </summary>
        private static void Convert(List<string[]> rows, LsProject ladder, Dictionary<string, int> unsupported)
        {
            var stages = new List<LsStage>();
            var outs = new List<LsOutSpec>();
            string program = null;
            Action flush = () =>
            {
                if (outs.Count != 0)
                {
                    var rung = LsRungComposer.Compose(stages, outs);
                    rung.Section = program;
                    ladder.Rungs.Add(rung);
                }
                stages = new List<LsStage>(); outs = new List<LsOutSpec>();
            };
            foreach (var r in rows)
            {
                if (r[0] != program) { flush(); program = r[0]; }
                string cmd = (r[2] ?? "").Trim().ToUpperInvariant();
                var ops = (r[3] ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                string contact = cmd.EndsWith("I") ? "NC" : cmd.EndsWith("P") ? "RTRIG" : cmd.EndsWith("F") ? "FTRIG" : "NO";
                var node = new LsNode { Type = contact, Addr = ops.FirstOrDefault() };
                switch (cmd)
                {
                    case "LD": case "LDI": case "LDP": case "LDF":
                        if (outs.Count != 0) flush();
                        stages.Add(new LsStage(node));
                        break;
                    case "AND": case "ANI": case "ANDP": case "ANDF":
                        stages.Add(new LsStage(node));
                        break;
                    case "OR": case "ORI": case "ORP": case "ORF":
                        if (stages.Count == 0) stages.Add(new LsStage());
                        stages[stages.Count - 1].Branches.Add(new List<LsNode> { node });
                        break;
                    case "OUT":
                        string kind = node.Addr != null && node.Addr.StartsWith("T", StringComparison.OrdinalIgnoreCase) ? "TON"
                            : node.Addr != null && node.Addr.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? "CTU" : "COIL";
                        outs.Add(new LsOutSpec { Type = kind, Addr = node.Addr, Preset = ops.Length > 1 ? (int)SqliteDb.AsLong(ops[1].TrimStart('K', 'k'), 0) : 0 });
                        break;
                    case "SET": case "RST":
                        outs.Add(new LsOutSpec { Type = cmd, Addr = node.Addr });
                        break;
                    case "MOV":
                        if (ops.Length != 2) goto default;
                        outs.Add(new LsOutSpec { Type = "MOVE", Src = ops[0], Addr = ops[1] });
                        break;
                    case "ADD": case "+":
                        if (ops.Length != 3) goto default;
                        outs.Add(new LsOutSpec { Type = "ADD", Src = ops[0], Src2 = ops[1], Addr = ops[2], Ops = ops.ToList() });
                        break;
                    case "END":
                        break;
                    default:
                        int n;
                        unsupported.TryGetValue(cmd, out n);
                        unsupported[cmd] = n + 1;
                        break;
                }
            }
            flush();
        }
    }
}
