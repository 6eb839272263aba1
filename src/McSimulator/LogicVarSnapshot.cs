/*
 * Holds one logic variable's name, address, type, value and key as plain strings, with no behavior
 * of its own.
 */

namespace zenrelin.McSimulator
{
    /// <summary>
    /// 仿真状态快照数据模型：
    /// 记录单个逻辑变量的名称、地址、类型、值和键。
    /// </summary>
    internal sealed class LogicVarSnapshot
    {
        public string Name;
        public string Address;
        public string Type;
        public string Value;
        public string Key;
    }
}
