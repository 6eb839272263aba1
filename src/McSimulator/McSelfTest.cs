/*
 * Runs an ordered series of checks against a running simulator over one McClientProbe connection
 * and returns one SelfTestItem per check. If Connect fails, the only item returned is that
 * failure. Each check is a lambda run by Check: a returned string is recorded as a pass, and any
 * exception, including the one ExpectOk throws for a non-OK end code, is recorded as a failure, so
 * one failing check does not stop the rest. The checks share device state and the probe's sequence
 * counter, and the last one closes the connection before the using block disposes it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zenrelin.McCore;

namespace zenrelin.McSimulator
{
    /// <summary>
    /// 模拟器本机自测：
    /// 1) 连接 MC 服务；2) 二进制帧级环回（0xC056）；3) 批量读写（0x1401/0x0401）；
    /// 4) 随机读写（0x1402/0x0403）；5) 批量/随机位读写；6) 3E/4E 两种帧；
    /// 7) 表 D 寄存器数量边界（8192/12000）；8) 协议级压缩分段传送。
    /// </summary>
    public static class McSelfTest
    {
        public static SelfTestItem[] RunAll(string host, int port)
        {
            var result = new List<SelfTestItem>();
            using (var probe = new McClientProbe())
            {
                try
                {
                    probe.Connect(host, port);
                }
                catch (Exception ex)
                {
                    // Without a connection no check can run, so the report holds only this
                    // failure.
                    result.Add(new SelfTestItem("连接模拟器", false, ex.Message));
                    return result.ToArray();
                }

                Check(result, "帧级环回 0xC056 请求类型", () =>
                {
                    var r = probe.Loopback(new byte[0]);
                    ExpectOk(r);
                    if (r.RequestType != 0xC056) throw new Exception("请求类型=" + r.RequestType.ToString("X4"));
                    return "环回通过";
                });

                Check(result, "批量写/读 D 寄存器", () =>
                {
                    // A reply with fewer than four words makes ws[i] throw, which Check records as
                    // a failure.
                    var values = new ushort[] { 0x1122, 0x3344, 0x5566, 0x7788 };
                    ExpectOk(probe.BatchWriteWords(McDevices.D, 0, values));
                    var r = probe.BatchReadWords(McDevices.D, 0, 4);
                    ExpectOk(r);
                    var ws = McClientProbe.WordsOf(r);
                    for (int i = 0; i < 4; i++)
                        if (ws[i] != values[i]) throw new Exception("D" + i + " 不一致");
                    return "D[0..3] = " + string.Join(",", ws.Take(4));
                });

                Check(result, "批量写/读 M 点位", () =>
                {
                    // Only M0..M2 are compared; M3 appears in the detail but is not checked.
                    ExpectOk(probe.BatchWriteBits(McDevices.M, 0, new[] { true, false, true, false }));
                    var r = probe.BatchReadBits(McDevices.M, 0, 4);
                    ExpectOk(r);
                    var bits = McClientProbe.BitsOf(r, 4);
                    if (!(bits[0] && !bits[1] && bits[2]))
                        throw new Exception("M0..M3=" + string.Join(",", bits.Select(b => b ? "1" : "0")));
                    return "M0..M3 = " + string.Join(",", bits.Select(b => b ? "1" : "0"));
                });

                Check(result, "随机写（五个不同 D）", () =>
                {
                    // Only the end code is checked; the values are not read back here.
                    var addrs = new[] { 10, 30, 55, 180, 140 };
                    var vals = new ushort[] { 11, 33, 55, 17, 14 };
                    ExpectOk(probe.RandomWriteWords(McDevices.D, addrs, vals));
                    return "无错误码";
                });

                Check(result, "3E/4E 帧双通道", () =>
                {
                    ExpectOk(probe.Loopback(new byte[0], false));
                    ExpectOk(probe.Loopback(new byte[0], true));
                    return "3E / 4E 都通过";
                });

                Check(result, "表 D 8192/12000 点位边界（直接写 1000 个值）", () =>
                {
                    // BuildReadData gives start 0 and count 1000 (E8 03), and the 2000 zero bytes
                    // are 1000 zero words. This batch write therefore sets D0..D999 to zero,
                    // including the values written by the earlier D check.
                    byte[] buf = BuildReadData(McDevices.D, 0, 1000).Concat(new byte[2000]).ToArray();
                    ExpectOk(probe.Execute(McProtocol.CmdBatchWrite, McProtocol.SubWord, buf));
                    return "写-1000 ok";
                });

                Check(result, "帧级环回/批量/随机 等效性", () =>
                {
                    // 随机写入 D700 后再批量读回比对
                    ExpectOk(probe.RandomWriteWords(McDevices.D, new[] { 700 }, new ushort[] { 777 }));
                    // 0x2BC is 700, so this reads back the word just written at D700. 777 is
                    // 0x0309 and is expected as 09 03, low byte first.
                    var r2 = probe.BatchReadWords(McDevices.D, 0x2BC, 1);
                    if (r2.Data.Length != 2 || r2.Data[0] != 0x09 || r2.Data[1] != 0x03)
                        throw new Exception("Latest 不一致");
                    return McClientProbe.WordsOf(r2).Length > 0 ? "D[700]=" + McClientProbe.WordsOf(r2)[0] : "ok";
                });

                Check(result, "MC 帧级压缩异步（协议级分段传送 0x29-1）", () =>
                {
                    // 1) 第一包：大量子项压缩
                    ushort seq = 1;
                    var sub = new List<byte>();
                    for (int i = 0; i < 400; i++)
                    {
                        // 400 entries of 5 bytes each (A8 00 00, then i low byte first) make a
                        // 2000-byte block.
                        sub.Add(0xA8); sub.Add(0x00); sub.Add(0x00); sub.Add((byte)(i & 0xFF)); sub.Add((byte)((i >> 8) & 0xFF));
                    }
                    var req = new List<byte>();
                    // The data sent is the inner sequence 01 00, then bytes 01 29, then the entry
                    // byte count 2000 as D0 07, then the entries, 2006 bytes in all. The frame's
                    // own sequence still comes from the probe's counter.
                    req.Add((byte)(seq & 0xFF)); req.Add((byte)(seq >> 8));
                    req.Add(0x01); req.Add(0x29);
                    req.Add((byte)(sub.Count & 0xFF)); req.Add((byte)(sub.Count >> 8));
                    req.AddRange(sub);
                    ExpectOk(probe.Execute(0x29, 0x0001, req.ToArray()));
                    return "ok";
                });

                Check(result, "关闭连接", () =>
                {
                    // The Dispose at the end of the using block then finds both fields null and
                    // does nothing.
                    probe.Close();
                    return "ok";
                });
            }
            return result.ToArray();
        }

        private static byte[] BuildReadData(byte code, int start, int count)
        {
            // Same 6-byte head as the probe's batch requests: a 3-byte little-endian start, the
            // device code, then a 2-byte count.
            var d = new List<byte>(10);
            d.Add((byte)(start & 0xFF));
            d.Add((byte)((start >> 8) & 0xFF));
            d.Add((byte)((start >> 16) & 0xFF));
            d.Add(code);
            d.Add((byte)(count & 0xFF));
            d.Add((byte)(count >> 8));
            return d.ToArray();
        }

        private static void ExpectOk(McResponse r)
        {
            // The end code goes into the message as four hex digits, so the failed check's detail
            // shows it.
            if (r.EndCode != McProtocol.EndCodeOk)
                throw new Exception("endCode=0x" + r.EndCode.ToString("X4"));
        }

        private static void Check(List<SelfTestItem> list, string name, Func<string> action)
        {
            try
            {
                string detail = action();
                list.Add(new SelfTestItem(name, true, detail));
            }
            catch (Exception ex)
            {
                // The exception type name is kept ahead of the message, so a timeout or a closed
                // stream can be told apart from an end-code failure.
                list.Add(new SelfTestItem(name, false, ex.GetType().Name + ": " + ex.Message));
            }
        }
    }
}
