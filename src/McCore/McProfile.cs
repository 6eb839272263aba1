/*
 * Maps each SimPlcType value to the text and limits shown for a controller model: a display name,
 * a short summary, whether X/Y numbers are octal, and a table of ranges per device code. AllNames,
 * FromIndex and ToIndex all use Enum.GetValues order. Position i in the name list, the index from
 * ToIndex and the value from FromIndex(i) therefore refer to the same model. DeviceLimits builds a
 * new 256-entry table indexed by McDevices codes. It fills the entries shared by all models first,
 * then the model-specific ones, and leaves 0 wherever a code is not set.
 */
using System;

namespace zenrelin.McCore
{
    /// <summary>
    /// PLC 机型等效配置。用于在 UI 界面显示支持的机型和各机型支持的设备范围。
    /// </summary>
    public static class McProfile
    {
        /// <summary>返回机型的中文名称。</summary>
        public static string DisplayName(SimPlcType type)
        {
            switch (type)
            {
                case SimPlcType.Generic:     return "通用三菱PLC(兼容模式)";
                case SimPlcType.R04:         return "R04CPU (iQ-R移动式)";
                case SimPlcType.R08:         return "R08CPU (iQ-R移动式)";
                case SimPlcType.R16:         return "R16CPU (iQ-R基本型)";
                case SimPlcType.R32:         return "R32CPU (iQ-R基本型)";
                case SimPlcType.R120:        return "R120CPU (iQ-R高性能型)";
                case SimPlcType.FX5S:        return "FX5S CPU (小型)";
                case SimPlcType.FX5U:        return "FX5UCPU (小型)";
                case SimPlcType.FX5UC:       return "FX5UC CPU (紧凑型)";
                case SimPlcType.FX5:         return "FX5CPU (标准型)";
                case SimPlcType.L02:         return "L02CPU (L系列)";
                case SimPlcType.Q03UDE:      return "Q03UDCPU (Q系列)";
                // A value without a case here shows its enum identifier instead of a description.
                default:                     return type.ToString();
            }
        }

        /// <summary>返回机型名称列表 (用于 UI ComboBox)。</summary>
        public static string[] AllNames()
        {
            // Enum.GetValues returns values sorted by underlying value, not by declaration order.
            // FromIndex and ToIndex make the same call, so their indexes line up with this array.
            var vals = (SimPlcType[])Enum.GetValues(typeof(SimPlcType));
            var names = new string[vals.Length];
            for (int i = 0; i < vals.Length; i++)
                names[i] = DisplayName(vals[i]);
            return names;
        }

        /// <summary>从序号获取机型。</summary>
        public static SimPlcType FromIndex(int index)
        {
            var vals = (SimPlcType[])Enum.GetValues(typeof(SimPlcType));
            // An index outside the list, such as -1 from a combo box with no selection, yields
            // Generic instead of throwing.
            return (index >= 0 && index < vals.Length) ? vals[index] : SimPlcType.Generic;
        }

        /// <summary>把机型映射成对应的序号。</summary>
        public static int ToIndex(SimPlcType type)
        {
            var vals = (SimPlcType[])Enum.GetValues(typeof(SimPlcType));
            for (int i = 0; i < vals.Length; i++) if (vals[i] == type) return i;
            // A value not defined in the enum returns 0, the position of the first value in sorted
            // order.
            return 0;
        }

        /// <summary>该机型的 X/Y 是否为八进制编号。</summary>
        public static bool OctalXY(SimPlcType type)
        {
            // Only L02 and Q03UDE report decimal X/Y. Generic and every other value fall to
            // default and report octal.
            switch (type)
            {
                case SimPlcType.L02:
                case SimPlcType.Q03UDE:
                    return false;   // L/Q 系列 X/Y 是十进制
                default:
                    return true;    // R/FX 系列 X/Y 是八进制
            }
        }

        /// <summary>返回设备默认范围 (各机型的硬件限制)。</summary>
        public static int[] DeviceLimits(SimPlcType type)
        {
            // 各机型支持的设备范围 (按设备码索引)。
            // 数字 = 最大范围; 0 = 该机型不支持。
            var t = new int[256];
            // Common entries go in first so the switch below can override them. For FX5U,
            // t[McDevices.D] ends at 12000, while t[McDevices.X] keeps 0xFFF from SetCommon.
            SetCommon(t);

            // Any value without a case takes default, and for it only the SetCommon entries are
            // non-zero. R16/R32 share the largest set of numbers with Generic and R120, and
            // FX5U/FX5UC share one set.
            switch (type)
            {
                case SimPlcType.R04:
                    t[McDevices.M] = 4096;   t[McDevices.L]  = 1024;
                    t[McDevices.B] = 1024;   t[McDevices.T]  = 512;
                    t[McDevices.C] = 512;    t[McDevices.SB] = 64;
                    // S is written as 0 explicitly on R04, R08 and Q03UDE, which under the table's
                    // rule marks step relays as not offered on those models.
                    t[McDevices.S] = 0;      t[McDevices.W]  = 1024;
                    t[McDevices.D] = 12000;  t[McDevices.R]  = 8192;
                    break;
                case SimPlcType.R08:
                    t[McDevices.M] = 8192;   t[McDevices.L]  = 2048;
                    t[McDevices.B] = 2048;   t[McDevices.T]  = 1024;
                    t[McDevices.C] = 1024;   t[McDevices.SB] = 128;
                    t[McDevices.S] = 0;      t[McDevices.W]  = 2048;
                    t[McDevices.D] = 20000;  t[McDevices.R]  = 16384;
                    break;
                case SimPlcType.R16:
                case SimPlcType.R32:
                case SimPlcType.R120:
                case SimPlcType.Generic:
                    t[McDevices.M] = 131072; t[McDevices.L]  = 8192;
                    t[McDevices.B] = 8192;   t[McDevices.T]  = 2048;
                    t[McDevices.C] = 2048;   t[McDevices.SB] = 512;
                    t[McDevices.S] = 8192;   t[McDevices.W]  = 16384;
                    t[McDevices.D] = 393216; t[McDevices.R]  = 131072;
                    break;
                case SimPlcType.FX5S:
                    t[McDevices.M] = 2048;   t[McDevices.L]  = 512;
                    t[McDevices.B] = 512;    t[McDevices.T]  = 256;
                    t[McDevices.C] = 256;    t[McDevices.SB] = 64;
                    t[McDevices.S] = 1024;   t[McDevices.W]  = 512;
                    t[McDevices.D] = 8000;   t[McDevices.R]  = 4096;
                    break;
                case SimPlcType.FX5U:
                case SimPlcType.FX5UC:
                    t[McDevices.M] = 4096;   t[McDevices.L]  = 1024;
                    t[McDevices.B] = 1024;   t[McDevices.T]  = 512;
                    t[McDevices.C] = 512;    t[McDevices.SB] = 128;
                    t[McDevices.S] = 2048;   t[McDevices.W]  = 1024;
                    t[McDevices.D] = 12000;  t[McDevices.R]  = 8192;
                    break;
                case SimPlcType.FX5:
                    t[McDevices.M] = 8192;   t[McDevices.L]  = 2048;
                    t[McDevices.B] = 2048;   t[McDevices.T]  = 1024;
                    t[McDevices.C] = 1024;   t[McDevices.SB] = 256;
                    t[McDevices.S] = 8192;   t[McDevices.W]  = 1024;
                    t[McDevices.D] = 12000;  t[McDevices.R]  = 8192;
                    break;
                case SimPlcType.L02:
                    t[McDevices.M] = 8192;   t[McDevices.L]  = 2048;
                    t[McDevices.B] = 2048;   t[McDevices.T]  = 1024;
                    t[McDevices.C] = 1024;   t[McDevices.SB] = 256;
                    t[McDevices.S] = 2048;   t[McDevices.W]  = 8192;
                    t[McDevices.D] = 98304;  t[McDevices.R]  = 32768;
                    break;
                case SimPlcType.Q03UDE:
                    t[McDevices.M] = 8192;   t[McDevices.L]  = 4096;
                    t[McDevices.B] = 2048;   t[McDevices.T]  = 1024;
                    t[McDevices.C] = 1024;   t[McDevices.SB] = 256;
                    t[McDevices.S] = 0;      t[McDevices.W]  = 8192;
                    t[McDevices.D] = 65536;  t[McDevices.R]  = 32768;
                    break;
                default:
                    break;
            }

            // A new array is built on each call, so a caller may change its copy without affecting
            // later calls.
            return t;
        }

        /// <summary>
        /// Sets the entries every model shares: X, Y, F, V, SM, SD, SW, ZR, TN and CN. Any index
        /// not set here or in the switch, including bytes with no McDevices entry, stays 0.
        /// </summary>
        private static void SetCommon(int[] t)
        {
            t[McDevices.X]  = 0xFFF; t[McDevices.Y]  = 0xFFF;
            t[McDevices.F]  = 2048;  t[McDevices.V]  = 2048;
            t[McDevices.SM] = 4096;  t[McDevices.SD] = 4096;
            t[McDevices.SW] = 2048;  t[McDevices.ZR] = 1048576;
            t[McDevices.TN] = 512;   t[McDevices.CN] = 512;
        }

        /// <summary>返回机型的简短描述。</summary>
        public static string Summary(SimPlcType type)
        {
            // Groups the models by family, and a value without a case returns an empty string. For
            // each family it names, the octal or decimal wording agrees with what OctalXY returns
            // for those models.
            switch (type)
            {
                case SimPlcType.Generic:
                    return "兼容模式: 用于扫描仪兼容性测试，最大寻址空间";
                case SimPlcType.R04: case SimPlcType.R08: case SimPlcType.R16:
                case SimPlcType.R32: case SimPlcType.R120:
                    return "iQ-R系列: 三菱高性能集成PLC, X/Y八进制编号0-7";
                case SimPlcType.FX5S: case SimPlcType.FX5U: case SimPlcType.FX5UC: case SimPlcType.FX5:
                    return "FX5系列: 三菱紧凑型PLC, X/Y八进制编号0-7";
                case SimPlcType.L02:
                    return "L系列: 三菱车间用PLC, X/Y十进制编号";
                case SimPlcType.Q03UDE:
                    return "Q系列: 三菱通用PLC, X/Y十进制编号";
                default:
                    return "";
            }
        }
    }
}
