/*
 * Declares a plain record of public fields that an importer fills and callers read; it computes
 * and checks nothing itself.
 */
using System.Collections.Generic;

namespace zenrelin.McSimulator {
    internal sealed class Gx3ImportResult {
        /// <summary>
        /// Reference fields here, including Project, the lists and the dictionary, start null and
        /// number fields start at zero until something assigns them, so readers must expect null.
        /// </summary>
        public PlcProject Project;
        public string CpuName, CpuNote;
        public int TagCount, TagFromLadder, TagSkipped;
        public int ProgramCount, BlockCount, StepCount, ConvertedBlocks, RungCount, SkippedBlocks, InlineStCount,
            StCardCount, EmptyStBlocks;
        public List<string> Programs;
        public bool NameFromReal;
        public List<string> ProgramBlocks; public List<int> ProgramBlockCount;
        public int InstrCount, InstrPassiveCount; public Dictionary<string, int> PassiveCmds;
        public int AuxCount; public string AuxSpan, Report;
        public ImportReportData ReportData;
    }
}
