/*
 * Acts as a minimal MC protocol client for testing: Connect opens one TCP stream, and each public
 * request turns its arguments into a data block and passes it to Execute. Execute frames it with
 * BuildFrame, sends it and reads the reply through Exchange and ReadExact, then decodes it with
 * ParseResponse into an McResponse. The socket, the stream and an automatic sequence counter are
 * shared by all calls, so Connect must run before any request and calls must not overlap on one
 * instance. WordsOf and BitsOf unpack the data of a read reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using zenrelin.McCore;

namespace zenrelin.McSimulator
{
    /// <summary>极简 MC 协议客户端（支持 3E/4E 二进制 + 批量与随机读写 + 2 压缩包环回）。</summary>
    internal sealed class McClientProbe : IDisposable
    {
        /// <summary>
        /// _tcp and _stream are set only by Connect and reset to null by Close, so a request made
        /// before Connect or after Close dereferences a null stream and throws.
        /// </summary>
        private TcpClient _tcp;
        private NetworkStream _stream;
        /// <summary>
        /// Automatic sequence number, pre-incremented in Execute, so the first automatic frame
        /// carries 1. As a ushort it wraps from 65535 to 0, and the call that wraps sends 0.
        /// </summary>
        private ushort _sequence;

        public void Connect(string host, int port)
        {
            _tcp = new TcpClient();
            _tcp.Connect(host, port);
            // NoDelay turns off Nagle's algorithm so each small request frame goes out at once
            // instead of waiting to be coalesced. ReceiveTimeout makes a stream read throw an
            // IOException after 5000 ms without data rather than block forever.
            _tcp.NoDelay = true;
            _tcp.ReceiveTimeout = 5000;
            _stream = _tcp.GetStream();
        }
        public void Close()
        {
            // Each close is wrapped separately, so a failure closing the stream still lets the
            // client close. Nulling both fields afterwards makes repeated calls do nothing, such
            // as Dispose after an explicit Close.
            try { _stream?.Close(); } catch { }
            try { _tcp?.Close(); } catch { }
            _stream = null;
            _tcp = null;
        }

        public void Dispose() => Close();

        /// <summary>构造 MC 请求帧；共用前半段数据部分保持一致。</summary>
        private byte[] BuildFrame(bool is4E, ushort seq, ushort cmd, ushort sub, byte[] data)
        {
            // Layout built here: optional 54 00 (4E only), then monitoring timer 10 00, then a
            // 2-byte length, then sequence, network, PC, module I/O, station, command and
            // subcommand, then the data. Every multi-byte field is little-endian.
            var body = new List<byte>(11 + data.Length);

            if (is4E)
            {
                // 4E 子头（0x0054 = 扩展帧 4E）
                body.Add(McProtocol.SubHeader4EReq); body.Add(McProtocol.SubHeaderHigh);
            }

            // 最小监视计时器（任意）
            body.Add(0x10); body.Add(0x00);

            // 请求数据长度：长度字段之后至数据结束
            ushort reqDataLen = (ushort)(11 + data.Length);
            // The length counts the 11 fixed bytes after it (sequence 2, network 1, PC 1, I/O 2,
            // station 1, command 2, subcommand 2) plus the data. For an empty loopback it is 11,
            // written as 0B 00, and a data block over 65524 bytes would overflow the ushort cast.
            body.Add((byte)(reqDataLen & 0xFF));
            body.Add((byte)(reqDataLen >> 8));

            // 网络编号 / PC编号 / 请求目标模块 I/O / 请求目标模块站号
            body.Add((byte)(seq & 0xFF)); body.Add((byte)(seq >> 8));  // 序列号
            body.Add(0x00);                                          // 网络编号
            body.Add(0xFF);                                          // PC编号
            body.Add(0xFF); body.Add(0x03);                          // 请求目标模块 I/O：3E-正常
            body.Add(0x00);                                          // 请求目标模块站号

            // 命令 / 子命令
            body.Add((byte)(cmd & 0xFF)); body.Add((byte)(cmd >> 8));
            body.Add((byte)(sub & 0xFF)); body.Add((byte)(sub >> 8));

            // 数据
            body.AddRange(data);
            return body.ToArray();
        }

        private byte[] Exchange(byte[] request)
        {
            _stream.Write(request, 0, request.Length);
            _stream.Flush();

            // Reads a 6-byte header and takes bytes 4 and 5 as a little-endian count of the bytes
            // still to come. It then reads exactly that many and returns header and payload
            // joined; a header ending 04 00 pulls 4 more bytes for a 10-byte result.
            byte[] header = ReadExact(6);
            int payloadLen = header[4] | (header[5] << 8);
            byte[] payload = ReadExact(payloadLen);
            var full = new byte[6 + payload.Length];
            Buffer.BlockCopy(header, 0, full, 0, 6);
            Buffer.BlockCopy(payload, 0, full, 6, payload.Length);
            return full;
        }

        private byte[] ReadExact(int count)
        {
            // Loops because one NetworkStream.Read may return fewer bytes than asked. A return of
            // 0 means the peer closed the connection, which is reported as a partial response
            // instead of looping forever. A count of 0 returns an empty array without reading.
            var buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                int n = _stream.Read(buffer, total, count - total);
                if (n <= 0) throw new InvalidOperationException("收到部分响应");
                total += n;
            }
            return buffer;
        }

        public McResponse Execute(ushort cmd, ushort sub, byte[] data, bool is4E = false, ushort seq = 0)
        {
            // A non-zero seq is sent as given and leaves the counter untouched, while 0 means take
            // the next automatic number, so 0 itself cannot be requested this way. A null data
            // block is sent as an empty one.
            ushort s = seq != 0 ? seq : ++_sequence;
            var frame = BuildFrame(is4E, s, cmd, sub, data ?? new byte[0]);
            var resp = Exchange(frame);
            return ParseResponse(resp);
        }

        /// <summary>
        /// Returns the frame bytes without sending them, with seq used exactly as passed, including
        /// 0. Several such frames can be concatenated for ExchangeTwo.
        /// </summary>
        public byte[] BuildFramePublic(ushort cmd, ushort sub, byte[] data, bool is4E, ushort seq)
            => BuildFrame(is4E, seq, cmd, sub, data ?? new byte[0]);

        public McResponse[] ExchangeTwo(byte[] requests)
        {
            // Sends the whole buffer in one write, then reads two replies back to back using the
            // same header-length rule as Exchange, returning them in arrival order. If no second
            // reply arrives, the read waits until ReceiveTimeout and throws.
            _stream.Write(requests, 0, requests.Length);
            _stream.Flush();
            var r1 = ReadExact(6); var s1 = r1[4] | (r1[5] << 8);
            var m1 = new byte[6 + s1];
            Buffer.BlockCopy(r1, 0, m1, 0, 6);
            Buffer.BlockCopy(ReadExact(s1), 0, m1, 6, s1);
            var r2 = ReadExact(6); var s2 = r2[4] | (r2[5] << 8);
            var m2 = new byte[6 + s2];
            Buffer.BlockCopy(r2, 0, m2, 0, 6);
            Buffer.BlockCopy(ReadExact(s2), 0, m2, 6, s2);
            return new[] { ParseResponse(m1), ParseResponse(m2) };
        }

        /// <summary>解析响应主体：子头(2)+序列(2)+数据长度(2)+结束码(2)+数据(n)。</summary>
        private static McResponse ParseResponse(byte[] resp)
        {
            int i = 0, seq;
            bool is4E;
            // A first byte of D4 marks a 4E reply and shifts every later offset by 4. In both
            // cases the sequence is read from bytes 2 and 3.
            if (resp[0] == McProtocol.SubHeader4ERes)
            {
                is4E = true;
                i = 4; // D4 00 SS SS
                seq = resp[2] | (resp[3] << 8);
            }
            else
            {
                is4E = false;
                seq = resp[2] | (resp[3] << 8);
            }
            // 0..1 子头，2..3 序列号
            ushort endCode = (ushort)(resp[i + 6] | (resp[i + 7] << 8));
            int dataStart = i + 8;
            int dataCount = resp.Length - dataStart;
            byte[] dataPart = new byte[dataCount];
            Buffer.BlockCopy(resp, dataStart, dataPart, 0, dataCount);
            return new McResponse { Sequence = seq, EndCode = endCode, Data = dataPart, Is4E = is4E };
        }

        public McResponse Loopback(byte[] data, bool is4E = false, ushort seq = 0)
            => Execute(0xC056, McProtocol.SubWord, data, is4E, seq);

        // ---------------- 批量/随机读写 ----------------
        public McResponse BatchWriteWords(byte code, int start, ushort[] values, bool is4E = false)
        {
            // Data block: the start address as 3 little-endian bytes (bits above 23 are dropped),
            // then the device code, a 2-byte point count, and each word low byte first. For
            // example, start 700 with one value 777 gives BC 02 00, code, 01 00, 09 03.
            var data = new List<byte>(10 + values.Length * 2);
            data.Add((byte)(start & 0xFF));
            data.Add((byte)((start >> 8) & 0xFF));
            data.Add((byte)((start >> 16) & 0xFF));
            data.Add(code);
            data.Add((byte)(values.Length & 0xFF));
            data.Add((byte)(values.Length >> 8));
            foreach (var v in values) { data.Add((byte)(v & 0xFF)); data.Add((byte)(v >> 8)); }
            return Execute(McProtocol.CmdBatchWrite, McProtocol.SubWord, data.ToArray(), is4E);
        }

        public McResponse BatchReadWords(byte code, int start, int count, bool is4E = false)
        {
            // Same 6-byte head as BatchWriteWords but without values. The count keeps only its low
            // 16 bits, so 65536 would go out as 00 00.
            var data = new List<byte>(10);
            data.Add((byte)(start & 0xFF));
            data.Add((byte)((start >> 8) & 0xFF));
            data.Add((byte)((start >> 16) & 0xFF));
            data.Add(code);
            data.Add((byte)(count & 0xFF));
            data.Add((byte)(count >> 8));
            return Execute(McProtocol.CmdBatchRead, McProtocol.SubWord, data.ToArray(), is4E);
        }

        public McResponse BatchWriteBits(byte code, int start, bool[] bits, bool is4E = false)
        {
            // Each bit takes a whole byte, 01 for true and 00 for false, rather than being packed.
            // Subcommand 0x0001 distinguishes this from the word write that shares command 0x1401.
            var data = new List<byte>(10);
            data.Add((byte)(start & 0xFF));
            data.Add((byte)((start >> 8) & 0xFF));
            data.Add((byte)((start >> 16) & 0xFF));
            data.Add(code);
            data.Add((byte)(bits.Length & 0xFF));
            data.Add((byte)(bits.Length >> 8));
            foreach (var b in bits) data.Add((byte)(b ? 0x01 : 0x00));
            return Execute(McProtocol.CmdBatchWrite, McProtocol.SubBit, data.ToArray(), is4E);
        }

        public McResponse BatchReadBits(byte code, int start, int count, bool is4E = false)
        {
            // Pair the reply with BitsOf, which reads the data as packed bits, lowest bit first.
            var data = new List<byte>(10);
            data.Add((byte)(start & 0xFF));
            data.Add((byte)((start >> 8) & 0xFF));
            data.Add((byte)((start >> 16) & 0xFF));
            data.Add(code);
            data.Add((byte)(count & 0xFF));
            data.Add((byte)(count >> 8));
            return Execute(McProtocol.CmdBatchRead, McProtocol.SubBit, data.ToArray(), is4E);
        }

        public McResponse RandomWriteWords(byte code, int[] addresses, ushort[] values, bool is4E = false)
        {
            // The address list carries no count, and value i is paired with address i only by
            // position. The two arrays are never compared, so callers must pass them with equal
            // length.
            byte[] list = BuildAddressList(code, addresses);
            var data = new List<byte>(list.Length + values.Length * 2);
            data.AddRange(list);
            foreach (var v in values) { data.Add((byte)(v & 0xFF)); data.Add((byte)(v >> 8)); }
            return Execute(McProtocol.CmdRandomWrite, McProtocol.SubWord, data.ToArray(), is4E);
        }

        public McResponse RandomReadWords(byte code, int[] addresses, bool is4E = false)
        {
            byte[] list = BuildAddressList(code, addresses);
            return Execute(McProtocol.CmdRandomRead, McProtocol.SubWord, list, is4E);
        }

        public McResponse RandomWriteBits(byte code, int[] addresses, bool[] bits, bool is4E = false)
        {
            byte[] list = BuildAddressList(code, addresses);
            // After the whole address list come the bit values, one byte each (01 or 00), in
            // address order.
            var data = new List<byte>(list.Length + bits.Length);
            data.AddRange(list);
            foreach (var b in bits) data.Add((byte)(b ? 0x01 : 0x00));
            return Execute(McProtocol.CmdRandomWrite, McProtocol.SubBit, data.ToArray(), is4E);
        }

        public McResponse RandomReadBits(byte code, int[] addresses, bool is4E = false)
        {
            byte[] list = BuildAddressList(code, addresses);
            return Execute(McProtocol.CmdRandomRead, McProtocol.SubBit, list, is4E);
        }

        private static byte[] BuildAddressList(byte code, int[] addresses)
        {
            // Each address becomes 4 bytes: 3 little-endian address bytes, then the device code.
            // For example, 700 with code A8 gives BC 02 00 A8, and an empty array yields an empty
            // list.
            var d = new List<byte>(6 * addresses.Length);
            for (int i = 0; i < addresses.Length; i++)
            {
                int a = addresses[i];
                d.Add((byte)(a & 0xFF));
                d.Add((byte)((a >> 8) & 0xFF));
                d.Add((byte)((a >> 16) & 0xFF));
                d.Add(code);
            }
            return d.ToArray();
        }

        public static ushort[] WordsOf(McResponse r)
        {
            // Pairs Data bytes low byte first, so 09 03 reads as 777. A trailing odd byte is
            // ignored, and empty Data gives an empty array.
            var list = new List<ushort>();
            for (int i = 0; i + 1 < r.Data.Length; i += 2)
                list.Add((ushort)(r.Data[i] | (r.Data[i + 1] << 8)));
            return list.ToArray();
        }

        public static bool[] BitsOf(McResponse r, int count)
        {
            var list = new List<bool>();
            // Unpacks (count+7)/8 bytes, lowest bit first, stopping at exactly count values. For
            // count 4 only bits 0-3 of Data[0] are used, so Data 05 gives true, false, true,
            // false. Data shorter than needed throws IndexOutOfRangeException.
            int bytes = (count + 7) / 8;
            for (int i = 0; i < bytes; i++)
            {
                for (int b = 0; b < 8; b++)
                {
                    if (list.Count >= count) break;
                    list.Add(((r.Data[i] >> b) & 1) != 0);
                }
            }
            return list.ToArray();
        }
    }
}
