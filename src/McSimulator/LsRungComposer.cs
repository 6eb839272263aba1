/*
 * The composer takes a list of input stages and a list of output specifications, each with an
 * instruction type, address, preset and operands, and returns one rung.
 */
using System.Collections.Generic;

namespace zenrelin.McSimulator
{
    internal static class LsRungComposer
    {
        /// <summary>
        /// The stages become the rung's series part as given, and each spec one output node with
        /// its type upper-cased and its operands copied.
        /// </summary>
        public static LsRung Compose(List<LsStage> stages, List<LsOutSpec> outs)
        {
            var rung = new LsRung();
            if (stages != null) rung.Stages.AddRange(stages);
            if (outs != null)
                foreach (var o in outs)
                    rung.Outputs.Add(new LsNode
                    {
                        Type = (o.Type ?? "COIL").ToUpperInvariant(), Addr = o.Addr, Preset = o.Preset,
                        Src = o.Src, Src2 = o.Src2, Cmd = o.Cmd,
                        Ops = o.Ops != null ? new List<string>(o.Ops) : null, Gap = o.Gap, Par = o.Par
                    });
            return rung;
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
