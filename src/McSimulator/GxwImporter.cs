/*
 * Carries the result of importing a project archive: the project model, machine name, tag count,
 * program and tag-group names, and the import report as both text and structured data.
 */
using System.Collections.Generic;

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

    internal static class GxwImporter
    {
        public static GxwImportResult Import(string path)
        {
            return null;
        }
    }
}
