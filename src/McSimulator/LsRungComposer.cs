/*
 * The composer takes a list of input stages and a list of output specifications, each with an
 * instruction type, address, preset and operands, and returns one rung.
 */
using System.Collections.Generic;

namespace zenrelin.McSimulator
{
    internal static class LsRungComposer
    {
        public static LsRung Compose(List<LsStage> stages, List<LsOutSpec> outs)
        {
            return null;
        }
    }

    internal sealed class LsOutSpec
    {
        public string Type;
        public string Addr;
        public int Preset;
        public string Src, Src2, Cmd;
        public List<string> Ops;
        public int Gap;
        public bool Par;
    }
}
