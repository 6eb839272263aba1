/*
 * Defines the one-byte binary device codes and a table of 20 device descriptions, each pairing a
 * code with a display name, a bit-or-word flag and an English description. The static constructor
 * indexes that table twice, by code and by name. Find, NameOf and AllDevices then only read those
 * indexes and the table. The flag separates bit devices, among them the timer and counter contacts
 * T and C, from word devices such as D, W and the current-value devices TN and CN.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.McCore
{
    /// <summary>单个设备定义。</summary>
    public sealed class McDeviceInfo
    {
        /// <summary>二进制 1 字节设备码。</summary>
        public byte Code { get; private set; }
        /// <summary>设备名称。</summary>
        public string Name { get; private set; }
        /// <summary>是否为位类型设备 (X/Y/M 等)。</summary>
        public bool IsBit { get; private set; }
        /// <summary>设备类别描述。</summary>
        public string Description { get; private set; }

        /// <summary>
        /// Values are set only here. The properties have private setters, so an instance does not
        /// change after construction.
        /// </summary>
        public McDeviceInfo(byte code, string name, bool isBit, string description)
        {
            Code = code;
            Name = name;
            IsBit = isBit;
            Description = description;
        }

        /// <summary>
        /// Returns only the display name, so a WinForms control that lists these objects shows the
        /// Chinese name rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// MC 协议设备编码定义。
    /// </summary>
    public static class McDevices
    {
        // ---------------------------------------------------------------
        // 设备编码 (二进制命令中的 1 字节设备码)
        // ---------------------------------------------------------------
        public const byte SM = 0x91; // 特殊继电器
        public const byte SB = 0xA1; // 特殊链路继电器
        public const byte X  = 0x9C; // 输入继电器
        public const byte Y  = 0x9D; // 输出继电器
        public const byte M  = 0x90; // 内部继电器
        public const byte L  = 0x92; // 锁存继电器
        public const byte F  = 0x93; // 报警器
        public const byte V  = 0x94; // 边缘继电器
        public const byte S  = 0x98; // 步进继电器
        public const byte B  = 0xA0; // 链路继电器
        public const byte T  = 0xC1; // 定时器(触点)
        public const byte C  = 0xC4; // 计数器(触点)
        public const byte SD = 0xA9; // 特殊数据寄存器
        public const byte SW = 0xB5; // 特殊链路寄存器
        public const byte D  = 0xA8; // 数据寄存器
        public const byte W  = 0xB4; // 链路寄存器
        public const byte R  = 0xAF; // 文件寄存器
        public const byte ZR = 0xB0; // 文件寄存器(扩展)
        public const byte TN = 0xC2; // 定时器 当前值
        public const byte CN = 0xC5; // 计数器 当前值

        // 设备码 -> 定义 映射
        private static readonly McDeviceInfo[] All = new McDeviceInfo[]
        {
            new McDeviceInfo(SM, "特殊继电器", true,  "Special Relay"),
            new McDeviceInfo(SB, "链路继电器(特殊)", true, "Special Link Relay"),
            new McDeviceInfo(X,  "输入继电器", true,  "Input Relay"),
            new McDeviceInfo(Y,  "输出继电器", true,  "Output Relay"),
            new McDeviceInfo(M,  "内部继电器", true,  "Internal Relay"),
            new McDeviceInfo(L,  "锁存继电器", true,  "Latch Relay"),
            new McDeviceInfo(F,  "报警器继电器", true, "Annunciator"),
            new McDeviceInfo(V,  "边缘继电器", true,  "Edge Relay"),
            new McDeviceInfo(S,  "步进继电器", true,  "Step Relay"),
            new McDeviceInfo(B,  "链路继电器", true,  "Link Relay"),
            new McDeviceInfo(T,  "定时器", true,       "Timer"),
            new McDeviceInfo(C,  "计数器", true,       "Counter"),
            new McDeviceInfo(SD, "特殊数据寄存器", false, "Special Data Register"),
            new McDeviceInfo(SW, "链路寄存器(特殊)", false, "Special Link Register"),
            new McDeviceInfo(D,  "数据寄存器", false,  "Data Register"),
            new McDeviceInfo(W,  "链路寄存器", false,  "Link Register"),
            new McDeviceInfo(R,  "文件寄存器", false,  "File Register"),
            new McDeviceInfo(ZR, "文件寄存器(扩展)", false, "File Register Expansion"),
            new McDeviceInfo(TN, "定时器当前值", false, "Timer Current Value"),
            new McDeviceInfo(CN, "计数器当前值", false, "Counter Current Value"),
        };

        /// <summary>
        /// Keyed by the one-byte code. The 20 codes in All are distinct, so every table entry is
        /// reachable here.
        /// </summary>
        private static readonly Dictionary<byte, McDeviceInfo> ByCode = new Dictionary<byte, McDeviceInfo>();
        /// <summary>
        /// Keyed by Name, the Chinese display name, not by a short symbol such as "D". Keys are
        /// compared ordinally without regard to case.
        /// </summary>
        private static readonly Dictionary<string, McDeviceInfo> ByName = new Dictionary<string, McDeviceInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static field initializers run before this body, so All and both dictionaries already
        /// exist when the loop runs. Indexer assignment overwrites rather than throwing, so a
        /// repeated code or name would keep the later entry.
        /// </summary>
        static McDevices()
        {
            foreach (var d in All)
            {
                ByCode[d.Code] = d;
                ByName[d.Name] = d;
            }
        }

        public static McDeviceInfo Find(byte code)
        {
            McDeviceInfo d;
            // An unknown code returns null rather than throwing. NameOf relies on this to fall
            // back to "?".
            return ByCode.TryGetValue(code, out d) ? d : null;
        }

        public static McDeviceInfo Find(string name)
        {
            McDeviceInfo d;
            // The lookup needs the full display name; for example, "数据寄存器" finds the D entry. A
            // null name makes the Dictionary throw ArgumentNullException.
            return ByName.TryGetValue(name, out d) ? d : null;
        }

        /// <summary>
        /// Exposes the table itself, in declaration order. The array is fixed-size, so Add or
        /// Remove through this IList throws NotSupportedException.
        /// </summary>
        public static IList<McDeviceInfo> AllDevices { get { return All; } }

        /// <summary>设备码转名称，未知返回 "?"。</summary>
        public static string NameOf(byte code)
        {
            var d = Find(code);
            return d != null ? d.Name : "?";
        }
    }
}
