/*
 * The ladder model the editor edits and PlcRuntime scans. A project is a list of rungs; a rung is
 * a series of stages followed by its outputs, all driven by the same power. A stage is a set of
 * parallel branches, and a branch is a series of nodes, so a stage conducts when any of its
 * branches has every node closed. PlcProject is an imported project: its ladder, its tags and the
 * names of its programs. WatchItem is one row of the device watch table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using zenrelin.McCore;

namespace zenrelin.McSimulator
{
    /// <summary>
    /// One contact or output. Type is NO, NC, RTRIG, FTRIG, WIRE or CMP among the contacts (CMP
    /// compares Src with Src2 by Cmd: &gt;, &lt;, =, &gt;=, &lt;=, &lt;&gt;) and COIL, SET, RST, TON, TOF,
    /// CTU, MOVE or ADD among the outputs.
    /// </summary>
    [DataContract]
    internal sealed class LsNode
    {
        [DataMember] public string Type;
        [DataMember] public string Addr;
        [DataMember] public int Preset;
        [DataMember] public string Src, Src2, Cmd;
        [DataMember] public List<string> Ops;
        [DataMember] public int Gap;
        [DataMember] public bool Par;

        public static readonly string[] OutputTypes = { "COIL", "SET", "RST", "TON", "TOF", "CTU", "MOVE", "ADD" };

        public bool IsOutput { get { return Array.IndexOf(OutputTypes, Type) >= 0; } }
    }

    [DataContract]
    internal sealed class LsStage
    {
        [DataMember] public List<List<LsNode>> Branches = new List<List<LsNode>>();

        public LsStage() { }

        public LsStage(params LsNode[] series)
        {
            Branches.Add(new List<LsNode>(series));
        }
    }

    [DataContract]
    internal sealed class LsRung
    {
        /// <summary>Program block the rung belongs to; null for none.</summary>
        [DataMember] public string Section;
        [DataMember] public string Comment;
        [DataMember] public List<LsStage> Stages = new List<LsStage>();
        [DataMember] public List<LsNode> Outputs = new List<LsNode>();
    }

    [DataContract]
    internal sealed class LsProject
    {
        [DataMember] public List<LsRung> Rungs = new List<LsRung>();
    }

    internal sealed class PlcProject
    {
        public string Name;
        public string Machine;
        public LsProject Ladder = new LsProject();
        public List<string> Programs = new List<string>();
        public List<WatchItem> Tags = new List<WatchItem>();
    }

    /// <summary>One watched device: its name as typed, where it lives in PlcMemory, and a comment.</summary>
    internal sealed class WatchItem
    {
        public string Name { get; set; }
        public string Comment { get; set; }
        public string Value { get; set; }
        public byte Code;
        public int Number;

        public bool IsBit { get { return McAddress.IsBit(Code); } }

        /// <summary>
        /// Takes a name DeviceName accepts (area and four digits, as X0010) whose area the device
        /// server knows, or else a device server name (D100, X17); null otherwise.
        /// </summary>
        public static WatchItem Parse(string name)
        {
            string area; int number; byte code;
            if (!(DeviceName.TryParse(name, out area, out number) && PlcRuntime.TryCode(area, out code)) &&
                !PlcRuntime.TryAddress(name, out code, out number)) return null;
            return new WatchItem { Name = name.Trim().ToUpperInvariant(), Code = code, Number = number };
        }
    }

    /// <summary>
    /// Scans a ladder against a PlcMemory: each rung's power runs through its stages to its
    /// outputs. Timers count 100 ms ticks in TN and counters count rising edges in CN; their done
    /// bits are kept here and read by contacts on T and C. A bit point is one word, as the server
    /// keeps it: 0x10 for ON, 0 for OFF. Probes holds 1 or 0 per node key
    /// ("rung:stage:branch:node", outputs under stage "o") after each scan.
    /// </summary>
    internal sealed class PlcRuntime
    {
        private readonly PlcMemory _memory;
        private readonly Dictionary<string, bool> _last = new Dictionary<string, bool>();
        private readonly Dictionary<int, bool> _timerDone = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> _counterDone = new Dictionary<int, bool>();
        public readonly Dictionary<string, double> Probes = new Dictionary<string, double>();
        public long ScanCount;

        public PlcRuntime(PlcMemory memory)
        {
            _memory = memory;
        }

        /// <summary>Device code of an area prefix such as "d" or "SM"; T and C are the contact areas.</summary>
        public static bool TryCode(string area, out byte code)
        {
            area = area.ToUpperInvariant();
            if (area == "T" || area == "C") { code = area == "T" ? McDevices.T : McDevices.C; return true; }
            foreach (var d in McDevices.AllDevices)
                if (McAddress.Prefix(d.Code) == area) { code = d.Code; return true; }
            code = 0;
            return false;
        }

        /// <summary>Splits "D100" or "X17" into a code and a number (X/Y octal where the area is).</summary>
        public static bool TryAddress(string text, out byte code, out int number)
        {
            code = 0; number = 0;
            if (string.IsNullOrEmpty(text)) return false;
            text = text.Trim();
            int i = 0;
            while (i < text.Length && char.IsLetter(text[i])) i++;
            return i > 0 && TryCode(text.Substring(0, i), out code) && McNumber.TryParse(code, text.Substring(i), out number);
        }

        /// <summary>A constant (K10, H1F or a plain number) or a word device's value.</summary>
        public int Value(string operand)
        {
            if (string.IsNullOrEmpty(operand)) return 0;
            string s = operand.Trim().ToUpperInvariant();
            int v;
            if (s.StartsWith("H") && int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return v;
            if (int.TryParse(s.StartsWith("K") ? s.Substring(1) : s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
            byte code; int n;
            if (!TryAddress(s, out code, out n)) return 0;
            return McAddress.IsBit(code) ? (GetBit(code, n) ? 1 : 0) : (short)_memory.GetWord(code, n);
        }

        public bool GetBit(string addr)
        {
            byte code; int n;
            return TryAddress(addr, out code, out n) && GetBit(code, n);
        }

        private bool GetBit(byte code, int n)
        {
            bool done;
            if (code == McDevices.T) return _timerDone.TryGetValue(n, out done) && done;
            if (code == McDevices.C) return _counterDone.TryGetValue(n, out done) && done;
            return _memory.GetWord(code, n) != 0;
        }

        private void SetBit(string addr, bool value)
        {
            byte code; int n;
            if (TryAddress(addr, out code, out n)) _memory.SetWord(code, n, value ? (ushort)0x10 : (ushort)0);
        }

        private void SetWord(string addr, int value)
        {
            byte code; int n;
            if (TryAddress(addr, out code, out n)) _memory.SetWord(code, n, (ushort)value);
        }

        /// <summary>True once per change of the value from false to true (rising) or back.</summary>
        private bool Edge(string key, bool value, bool rising)
        {
            bool last;
            _last.TryGetValue(key, out last);
            _last[key] = value;
            return rising ? value && !last : !value && last;
        }

        public void Scan(LsProject project)
        {
            Probes.Clear();
            for (int r = 0; r < project.Rungs.Count; r++)
            {
                var rung = project.Rungs[r];
                bool power = true;
                for (int s = 0; s < rung.Stages.Count; s++)
                {
                    bool any = false;
                    var stage = rung.Stages[s];
                    for (int b = 0; b < stage.Branches.Count; b++)
                    {
                        bool on = power;
                        for (int n = 0; n < stage.Branches[b].Count; n++)
                        {
                            on = on && Contact(stage.Branches[b][n], r + ":" + s + ":" + b + ":" + n);
                            Probes[r + ":" + s + ":" + b + ":" + n] = on ? 1 : 0;
                        }
                        any |= on;
                    }
                    power = any;
                }
                for (int o = 0; o < rung.Outputs.Count; o++)
                {
                    Output(rung.Outputs[o], power, r + ":o:" + o);
                    Probes[r + ":o:0:" + o] = power ? 1 : 0;
                }
            }
            ScanCount++;
        }

        private bool Contact(LsNode node, string key)
        {
            switch (node.Type)
            {
                case "NO": return GetBit(node.Addr);
                case "NC": return !GetBit(node.Addr);
                case "RTRIG": return Edge(key, GetBit(node.Addr), true);
                case "FTRIG": return Edge(key, GetBit(node.Addr), false);
                case "CMP":
                    int a = Value(node.Src), b = Value(node.Src2);
                    switch (node.Cmd)
                    {
                        case ">": return a > b;
                        case "<": return a < b;
                        case ">=": return a >= b;
                        case "<=": return a <= b;
                        case "<>": return a != b;
                        default: return a == b;
                    }
                default: return true;   // WIRE
            }
        }

        private void Output(LsNode node, bool power, string key)
        {
            byte code; int n;
            switch (node.Type)
            {
                case "COIL": SetBit(node.Addr, power); break;
                case "SET": if (power) SetBit(node.Addr, true); break;
                case "RST":
                    if (!power) break;
                    if (TryAddress(node.Addr, out code, out n) && code == McDevices.C)
                    {
                        _counterDone[n] = false;
                        _memory.SetWord(McDevices.CN, n, 0);
                    }
                    else SetBit(node.Addr, false);
                    break;
                case "TON":
                case "TOF":
                    if (!TryAddress(node.Addr, out code, out n)) break;
                    // TON counts while powered and is done at the preset; TOF is on while powered
                    // and counts after power drops, off at the preset.
                    bool counting = node.Type == "TON" ? power : !power;
                    int t = counting ? Math.Min(node.Preset, _memory.GetWord(McDevices.TN, n) + 1) : 0;
                    _memory.SetWord(McDevices.TN, n, (ushort)t);
                    _timerDone[n] = node.Type == "TON" ? power && t >= node.Preset : power || t < node.Preset && t > 0;
                    break;
                case "CTU":
                    if (!TryAddress(node.Addr, out code, out n)) break;
                    int c = _memory.GetWord(McDevices.CN, n);
                    if (Edge(key, power, true) && c < node.Preset) _memory.SetWord(McDevices.CN, n, (ushort)++c);
                    _counterDone[n] = c >= node.Preset;
                    break;
                case "MOVE": if (power) SetWord(node.Addr, Value(node.Src)); break;
                case "ADD": if (power) SetWord(node.Addr, Value(node.Src) + Value(node.Src2)); break;
            }
        }
    }
}
