/*
 * Holds the byte values of the binary 3E and 4E frames (sub-headers, commands, sub-commands, end
 * codes, header lengths and point limits) and little-endian helpers that read and write 16- and
 * 24-bit fields in a byte buffer. The helpers take and return int. A value read with ReadUInt16
 * can therefore be compared directly with the ushort command and end-code constants, or passed
 * straight to DescribeEndCode. ToHex and DescribeEndCode turn raw bytes and end codes into text.
 * The class holds no state, so its members do not depend on call order.
 */
using System;
using System.Text;

namespace zenrelin.McCore
{
    /// <summary>
    /// 三菱 MC 协议 (MELSEC Communication Protocol) 常量与辅助方法。
    /// 只覆盖二进制 3E / 4E 帧格式中本模拟器需要处理的命令。
    /// </summary>
    public static class McProtocol
    {
        // ---------------------------------------------------------------
        // 帧头 (子头)
        // ---------------------------------------------------------------
        /// <summary>3E 请求子头。</summary>
        public const byte SubHeader3EReq = 0x50;
        /// <summary>3E 响应子头。</summary>
        public const byte SubHeader3ERes = 0xD0;
        /// <summary>4E 请求子头。</summary>
        public const byte SubHeader4EReq = 0x54;
        /// <summary>4E 响应子头。</summary>
        public const byte SubHeader4ERes = 0xD4;
        /// <summary>子头高字节 (固定 0x00)。</summary>
        public const byte SubHeaderHigh = 0x00;

        // ---------------------------------------------------------------
        // 命令
        // ---------------------------------------------------------------
        /// <summary>成批读出 (Batch Read)。</summary>
        public const ushort CmdBatchRead = 0x0401;
        /// <summary>成批写入 (Batch Write)。</summary>
        public const ushort CmdBatchWrite = 0x1401;
        /// <summary>随机读出 (Random Read)。</summary>
        public const ushort CmdRandomRead = 0x0403;
        /// <summary>随机写入 (Random Write)。</summary>
        public const ushort CmdRandomWrite = 0x1402;
        /// <summary>自回环测试。</summary>
        public const ushort CmdLoopback = 0x0619;
        /// <summary>远程 RUN。</summary>
        public const ushort CmdRemoteRun = 0x1001;
        /// <summary>远程 STOP。</summary>
        public const ushort CmdRemoteStop = 0x1002;
        /// <summary>远程锁闭清除。</summary>
        public const ushort CmdRemoteLatchClear = 0x1005;
        /// <summary>监视器登录。</summary>
        public const ushort CmdMonitorLogin = 0x2011;

        // ---------------------------------------------------------------
        // 子命令
        // ---------------------------------------------------------------
        /// <summary>按字 (16 位) 访问。</summary>
        public const ushort SubWord = 0x0000;
        /// <summary>按位 (1 位) 访问。</summary>
        public const ushort SubBit = 0x0001;

        // ---------------------------------------------------------------
        // 响应结束代码 (非正常结束代码)
        // ---------------------------------------------------------------
        public const ushort EndOk = 0x0000;
        public const ushort EndCodeOk = EndOk;
        /// <summary>
        /// Abnormal end codes. DescribeEndCode has a case for each of these and for EndOk, and
        /// returns its default text for any other value.
        /// </summary>
        public const ushort EndNetworkError        = 0xC0D0;
        public const ushort EndPcError             = 0xC0D1;
        public const ushort EndIoError             = 0xC0D2;
        public const ushort EndStationError        = 0xC0D3;
        public const ushort EndDataLengthError     = 0xC0D4;
        public const ushort EndRequestDataError    = 0xC0D6;
        public const ushort EndCommandError        = 0xC0D8;
        public const ushort EndDeviceError         = 0xC0D9;
        public const ushort EndRequestContentError = 0xC0DB;
        public const ushort EndCpuError            = 0xC0DC;
        public const ushort EndMonitorNotLoggedIn  = 0xC0DD;
        public const ushort EndCannotProcess      = 0xC0DF;

        /// <summary>3E 帧请求头长度。</summary>
        public const int HeaderLen3E = 15;
        /// <summary>4E 帧请求头长度。</summary>
        public const int HeaderLen4E = 19;
        /// <summary>3E 帧响应头长度。</summary>
        public const int ResHeaderLen3E = 11;
        /// <summary>4E 帧响应头长度。</summary>
        public const int ResHeaderLen4E = 15;

        /// <summary>最小帧长度 (3E 请求头)。</summary>
        public const int MinFrameLen = 15;

        /// <summary>一次读写的字数上限。</summary>
        public const int MaxWordPoints = 960;
        /// <summary>一次读写的位数上限。</summary>
        public const int MaxBitPoints = 7168;

        // ---------------------------------------------------------------
        // 小工具
        // ---------------------------------------------------------------
        /// <summary>从缓冲区读取小端 16 位无符号整数。</summary>
        public static int ReadUInt16(byte[] buf, int offset)
        {
            // Low byte first: bytes 0x01, 0x04 at offset give 0x0401, the value of CmdBatchRead.
            // The result is always 0 to 65535. There is no bounds check, so an offset + 1 past the
            // end throws IndexOutOfRangeException.
            return buf[offset] | (buf[offset + 1] << 8);
        }

        /// <summary>向缓冲区写入小端 16 位无符号整数。</summary>
        public static void WriteUInt16(byte[] buf, int offset, int value)
        {
            // Only the low 16 bits are kept: 0x1401 writes 0x01 then 0x14, 0x12345 writes 0x45
            // then 0x23 and drops its top bit, and -1 writes 0xFF, 0xFF.
            buf[offset] = (byte)(value & 0xFF);
            buf[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        /// <summary>从缓冲区读取小端 24 位无符号整数。</summary>
        public static int ReadUInt24(byte[] buf, int offset)
        {
            // Three bytes, least significant first: 0x12, 0x34, 0x56 give 0x563412. The result
            // stays below 2^24, so it is never negative.
            return buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16);
        }

        /// <summary>向缓冲区写入小端 24 位无符号整数。</summary>
        public static void WriteUInt24(byte[] buf, int offset, int value)
        {
            // Mirrors ReadUInt24. Bits above 23 are discarded, so writing a value and reading it
            // back returns value & 0xFFFFFF.
            buf[offset] = (byte)(value & 0xFF);
            buf[offset + 1] = (byte)((value >> 8) & 0xFF);
            buf[offset + 2] = (byte)((value >> 16) & 0xFF);
        }

        /// <summary>将字节数组转为十六进制字符串。</summary>
        public static string ToHex(byte[] data, int offset, int count)
        {
            // Each byte needs two hex characters plus at most one separator, so count * 3 covers
            // the whole output with one character to spare.
            StringBuilder sb = new StringBuilder(count * 3);
            for (int i = 0; i < count; i++)
            {
                // The space goes before every byte except the first, so there is no trailing
                // space. Bytes 0xD0, 0x00 give "D0 00", and count 0 appends nothing.
                if (i > 0) sb.Append(' ');
                sb.Append(data[offset + i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string ToHex(byte[] data)
        {
            // Formats the whole buffer. A null array throws NullReferenceException when
            // data.Length is read.
            return ToHex(data, 0, data.Length);
        }

        /// <summary>将结束代码转为可读描述。</summary>
        public static string DescribeEndCode(int code)
        {
            // The ushort constants convert to int in the case labels, so an int read from a frame
            // matches them directly. Any value not listed, including one that shares the low byte
            // of a listed code, gets the unknown-error text.
            switch (code)
            {
                case EndOk: return "正常";
                case EndNetworkError:        return "网络异常";
                case EndPcError:             return "PC异常";
                case EndIoError:             return "IO异常";
                case EndStationError:        return "本站异常";
                case EndDataLengthError:     return "数据长度异常";
                case EndRequestDataError:    return "请求数据异常";
                case EndCommandError:        return "指令异常";
                case EndDeviceError:         return "设备异常";
                case EndRequestContentError: return "请求内容异常";
                case EndCpuError:            return "CPU异常";
                case EndMonitorNotLoggedIn:  return "监视器未登录";
                case EndCannotProcess:       return "响应不可处理";
                default:                     return "未知错误";
            }
        }

    }
}
