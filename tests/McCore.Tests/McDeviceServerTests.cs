/*
 * Drives an in-process MC device server over loopback TCP with hand-built 3E and 4E request
 * frames, then checks the replies, end codes and server memory, plus the device-size profiles of
 * PlcMemory. Frame builds a request, Send writes it and reads until the reply's own length field
 * is satisfied, and EndCode and Sub pick fields out of that reply. SimulatorTests reuses Frame and
 * Send.
 */
using System;
using System.Net.Sockets;
using zenrelin.McCore;
using Xunit;

public class McDeviceServerTests
{
    // 3E (or 4E) request: header, timer 10 00, command, subcommand, data.
    internal static byte[] Frame(bool is4E, int cmd, int sub, params byte[] data)
    {
        // The length field counts everything after it: timer, command and subcommand at two bytes
        // each, plus the data. Eight data bytes give 14, written as 0x0E 0x00.
        int len = 6 + data.Length;
        var h = is4E ? new byte[] { 0x54, 0, 0x34, 0x12, 0, 0 } : new byte[] { 0x50, 0 };
        // Thirteen fixed bytes follow the header: five routing bytes, then the length, timer,
        // command and subcommand. A 3E frame with 4 data bytes is 2 + 13 + 4 = 19 bytes long.
        var f = new byte[h.Length + 13 + data.Length];
        Array.Copy(h, f, h.Length);
        int p = h.Length;
        f[p++] = 0; f[p++] = 0xFF; f[p++] = 0xFF; f[p++] = 0x03; f[p++] = 0;
        f[p++] = (byte)len; f[p++] = (byte)(len >> 8); f[p++] = 0x10; f[p++] = 0;
        f[p++] = (byte)cmd; f[p++] = (byte)(cmd >> 8); f[p++] = (byte)sub; f[p++] = (byte)(sub >> 8);
        Array.Copy(data, 0, f, p, data.Length);
        return f;
    }

    internal static byte[] Send(NetworkStream ns, byte[] req)
    {
        ns.Write(req, 0, req.Length);
        var buf = new byte[4096];
        int n = 0, need = int.MaxValue;
        // need stays at int.MaxValue until the length field has arrived. A 4E reply starts with
        // 0xD4 and carries four extra header bytes, so its field sits at 11..12 rather than 7..8.
        // A closed stream ends the loop with whatever was read.
        while (n < need)
        {
            int r = ns.Read(buf, n, buf.Length - n);
            if (r <= 0) break;
            n += r;
            int off = buf[0] == 0xD4 ? 4 : 0;
            if (n >= 9 + off) need = 9 + off + (buf[7 + off] | (buf[8 + off] << 8));
        }
        var res = new byte[n];
        Array.Copy(buf, res, n);
        return res;
    }

    /// <summary>
    /// The end code is the little-endian word right after the length field.
    /// </summary>
    static int EndCode(byte[] r) { int o = r[0] == 0xD4 ? 4 : 0; return r[9 + o] | (r[10 + o] << 8); }

    [Fact]
    public void ServesBatchAndRandomReadWriteOverTcp()
    {
        var server = new McDeviceServer();
        server.Start(0);
        try
        {
            using (var tcp = new TcpClient("localhost", server.Port))
            {
                var ns = tcp.GetStream();
                // batch write D100..D101 in words, read back in 3E and 4E
                var w = Send(ns, Frame(false, 0x1401, 0x0000, 100, 0, 0, 0xA8, 2, 0, 0x34, 0x12, 0x78, 0x56));
                Assert.Equal(0, EndCode(w));
                var r = Send(ns, Frame(false, 0x0401, 0x0000, 100, 0, 0, 0xA8, 2, 0));
                // Read data starts at byte 11 of a 3E reply, just after the end code.
                Assert.Equal(new byte[] { 0x34, 0x12, 0x78, 0x56 }, Sub(r, 11));
                var r4 = Send(ns, Frame(true, 0x0401, 0x0000, 101, 0, 0, 0xA8, 1, 0));
                // The 4E reply echoes bytes 2..3 of the request header, and its data starts at
                // byte 15.
                Assert.Equal(0xD4, r4[0]);
                Assert.Equal(0x34, r4[2]);
                Assert.Equal(new byte[] { 0x78, 0x56 }, Sub(r4, 15));
                // bit write M5 ON (0x10 0x00), read it back
                Assert.Equal(0, EndCode(Send(ns, Frame(false, 0x1401, 0x0001, 5, 0, 0, 0x90, 1, 0, 0x10, 0x00))));
                Assert.Equal(new byte[] { 0x10, 0 }, Sub(Send(ns, Frame(false, 0x0401, 0x0001, 5, 0, 0, 0x90, 1, 0)), 11));
                // The server is expected to store 0x10 as M5's word, the same value the bit pair
                // carried on the wire.
                Assert.Equal(0x10, server.Memory.GetWord(McDevices.M, 5));
                // random write D7 = 0x0309, random read D7 and D100
                Assert.Equal(0, EndCode(Send(ns, Frame(false, 0x1402, 0x0000, 1, 0, 7, 0, 0, 0xA8, 0x09, 0x03, 0, 0))));
                // The reply is expected to start with 2, 0, then give D7's word and D100's word in
                // request order. D100 still holds the 0x1234 from the batch write.
                var rr = Send(ns, Frame(false, 0x0403, 0x0000, 2, 0, 7, 0, 0, 0xA8, 0, 0, 100, 0, 0, 0xA8, 0, 0));
                Assert.Equal(new byte[] { 2, 0, 0x09, 0x03, 0x34, 0x12 }, Sub(rr, 11));
                // errors: address out of range, unknown command, bad point count
                Assert.Equal(McError.AddressOutOfRange, EndCode(Send(ns, Frame(false, 0x0401, 0, 0xFF, 0xFF, 0x7F, 0xA8, 1, 0))));
                // The address bytes FF FF 7F on the line before give point 8388607, which lies
                // past the end of D. Command 0x0999, zero points and subcommand 5 each map to
                // their own error.
                Assert.Equal(McError.BadCommand, EndCode(Send(ns, Frame(false, 0x0999, 0, 0, 0, 0, 0xA8, 1, 0))));
                Assert.Equal(McError.BadPointCount, EndCode(Send(ns, Frame(false, 0x0401, 0, 0, 0, 0, 0xA8, 0, 0))));
                Assert.Equal(McError.BadSubcommand, EndCode(Send(ns, Frame(false, 0x0401, 5, 0, 0, 0, 0xA8, 1, 0))));
            }
            // Eleven requests went through above, so the count must be at least 10 once the client
            // has closed.
            Assert.True(server.Stats.TotalRequests >= 10);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void ProfileSizesComeFromDeviceLimits()
    {
        var mem = new PlcMemory();
        mem.SetProfile(SimPlcType.FX5U);
        Assert.True(mem.IsValid(McDevices.D, 11999));
        // FX5U allows D0..D11999, so one point at 11999 is valid but two points from there run
        // past the end.
        Assert.False(mem.IsValid(McDevices.D, 11999, 2));
        mem.SetProfile(SimPlcType.Generic);
        Assert.Equal(393216, mem.LimitOf(McDevices.D));
        Assert.Equal(393216, McProfile.DeviceLimits(SimPlcType.R120)[McDevices.D]);
    }

    /// <summary>
    /// Copies the tail of a reply, from the given index to its end.
    /// </summary>
    static byte[] Sub(byte[] a, int from) { var r = new byte[a.Length - from]; Array.Copy(a, from, r, 0, r.Length); return r; }
}
