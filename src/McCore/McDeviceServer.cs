/*
 * McDeviceServer.cs — 三菱软元件（MC协议）TCP 服务端
 * ---------------------------------------------------
 * 实现 Q系列 MC 协议，同时支持 3E 与 4E 两种帧。
 * 命令：成批读写（0x0401/0x1401）、随机读写（0x0403/0x1402）。
 * 读写可共享同一块 PlcMemory：
 * GUI 模拟器与远程客户端同帧读改写、互不覆盖。
 *
 * 统一按 16 位字单粒度读写 PLC 存储区（位软元件每点占 2 字节，
 * 以 0x10/0x00 表示 ON/OFF），符合 PLC 侧实际存储模型。
 */

using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace zenrelin.McCore
{
    /// <summary>
    /// 三菱 MC 协议（3E/4E 帧）服务端。
    /// 两个构造：
    ///   <see cref="McDeviceServer()"/>      ——独立模式，自持有一份 PlcMemory；
    ///   <see cref="McDeviceServer(PlcMemory)"/> ——共享模式，与其它服务端
    ///     共用同一块 PlcMemory，GUI 模拟器写入即刻对远程客户端可见。
    /// </summary>
    public class McDeviceServer : IDisposable
    {
        /// <summary>
        /// The memory every request handler reads and writes. In shared mode it is the very
        /// instance the caller passed in, so writes from either side are seen by the other at once.
        /// It can be null when the shared constructor got null; Start then creates a private one.
        /// </summary>
        private PlcMemory _memory;
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _running;

        /// <summary>
        /// Guards _clients and _infos together so the list and the info map stay in step.
        /// ClientsChanged is raised only after this lock is released.
        /// </summary>
        private readonly object _clientsLock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly Dictionary<TcpClient, McClientInfo> _infos = new Dictionary<TcpClient, McClientInfo>();
        private readonly McServerStats _stats = new McServerStats();
        /// <summary>
        /// Incremented with Interlocked before use, so the first client gets Id 1. Ids keep rising
        /// for the life of the server object, even across DisconnectAll.
        /// </summary>
        private int _nextClientId;
        /// <summary>
        /// Shared by every session thread. Interlocked.Increment gives each record a distinct,
        /// rising Index starting at 1, with requests and responses numbered in one sequence.
        /// </summary>
        private long _packetIndex;

        // ---------------- 事件（细粒度日志，默认关闭只输出关键信息） ----------------
        private SimPlcType _plcType;

        public McDeviceServer()
        {
            _memory = new PlcMemory();
        }

        public McDeviceServer(PlcMemory sharedMemory)
        {
            _memory = sharedMemory;
        }

        /// <summary>
        /// 日志输出（连接/断开/错误等关键信息；Verbose = true 时含逐包信息）。
        /// </summary>
        public event Action<string> Log;

        /// <summary>
        /// 软件仿真收发报文记录。请求和响应会分别作为独立记录回调。
        /// </summary>
        public event Action<McPacketRecord> PacketRecorded;

        /// <summary>
        /// 已连接客户端列表刷新事件。
        /// </summary>
        public event Action ClientsChanged;

        /// <summary>
        /// Read on every WriteVerbose call, so it can be switched while sessions are running.
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// TCP 监听器是否正常开启。
        /// </summary>
        public bool RemoteRunning { get; private set; }

        /// <summary>
        /// 处理的帧数（每个收到的完整帧 +1），便于确认是否有新的帧到达。
        /// </summary>
        public long FrameCount { get { return Interlocked.Read(ref _frameCount); } }
        private long _frameCount;

        /// <summary>
        /// PlcType and CpuType read and write the same field, so setting either changes both.
        /// </summary>
        public SimPlcType PlcType
        {
            get { return _plcType; }
            set { _plcType = value; }
        }

        public SimPlcType CpuType
        {
            get { return _plcType; }
            set { _plcType = value; }
        }

        public PlcMemory Memory => _memory;

        public int Port { get; private set; }
        public DateTime StartedAt { get; private set; }
        public McServerStats Stats => _stats;
        public bool IsRunning => _running;
        public int ClientCount
        {
            get { lock (_clientsLock) { return _clients.Count; } }
        }

        /// <summary>
        /// Returns an array copied under the lock, so the caller can enumerate it while clients
        /// connect or drop.
        /// </summary>
        public McClientInfo[] GetClients()
        {
            lock (_clientsLock)
            {
                var list = new McClientInfo[_infos.Count];
                _infos.Values.CopyTo(list, 0);
                return list;
            }
        }

        /// <summary>
        /// Closing a client makes the blocked read in its ServeClient loop fail, so that session
        /// thread leaves through its finally block; the Remove calls there then find nothing and do
        /// nothing. Stop clears RemoteRunning before calling this, so no log line is written on
        /// that path.
        /// </summary>
        public void DisconnectAll()
        {
            lock (_clientsLock)
            {
                foreach (var c in _clients) { try { c.Close(); } catch { } }
                _clients.Clear();
                _infos.Clear();
            }
            RaiseClientsChanged();
            if (RemoteRunning) WriteLog("[MC-Server] 已断开所有连接");
        }

        public void ResetStats() => _stats.Reset();

        // ---------------- 启停 ----------------
        public void Start(int port)
        {
            // The RemoteRunning guard makes a second Start do nothing except log. If the listener
            // cannot bind, the method returns with _running and RemoteRunning still false and no
            // accept thread started, so Start can be called again.
            if(!RemoteRunning){
                WriteLog("[MC-Server] 开始启动服务器");
                // Covers the shared constructor having been given null.
                if (_memory == null) _memory = new PlcMemory();
                Port = port;
                StartedAt = DateTime.Now;
                try
                {
                    _listener = new TcpListener(IPAddress.Any, port);
                    _listener.Start();
                    // Port 0 binds any free port; Port then tells the one actually bound.
                    Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                    // _running must be true before the accept thread starts, because AcceptLoop
                    // exits at once when it reads false.
                    _running = true;
                }
                catch (Exception ex)
                {
                    WriteLog("[MC-Server] 启动失败: " + ex.Message);
                    return;
                }
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MC-Accept" };
                _acceptThread.Start();
                RemoteRunning = true;
                WriteLog("[MC-Server] 启动，监听端口 " + port);
            }else{

                WriteLog("[MC-Server] RemoteRunning == false servier 实例已创建，但监听失败。");
            }
        }

        public void Stop()
        {
            // _running is cleared before the listener stops. Stopping makes the blocked
            // AcceptTcpClient throw, and AcceptLoop leaves on that exception only when it already
            // sees false; otherwise it would loop again.
            _running = false;
            RemoteRunning = false;
            try { _listener?.Stop(); } catch { }
            DisconnectAll();
            WriteLog("[MC-Server] 已停止");
        }

        public void Dispose() { Stop(); }

        // ---------------- 日志 ----------------
        private void WriteLog(string msg)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the check and the call cannot cause a NullReferenceException. Handlers run on the
            // calling thread, often an accept or session thread rather than the UI thread.
            Action<string> evt = Log;
            if (evt != null) evt(msg);
        }

        /// <summary>
        /// 细粒度日志（逐包）：仅 Verbose = true 时输出，
        /// 默认 false 时不输出。
        /// </summary>
        private void WriteVerbose(string msg)
        {
            if (!Verbose) return;
            WriteLog(msg);
        }

        private void RaiseClientsChanged()
        {
            Action evt = ClientsChanged;
            if (evt != null) evt();
        }

        /// <summary>
        /// Builds one McPacketRecord for PacketRecorded. For a request it decodes the command word;
        /// for a response it decodes the end code, which also fills ErrorCode. Both byte arrays are
        /// cloned, so subscribers cannot change the server's buffers.
        /// </summary>
        private void RecordPacket(byte[] frame, string remote, bool isRequest, TcpClient client, byte[] requestFrame)
        {
            string command = "";
            int endCode = 0;
            if (isRequest && frame != null && frame.Length >= 13)
            {
                // A request beginning with 0x54 is treated as 4E, whose header has four more
                // bytes, so the command word moves from bytes 11–12 to 15–16. For example, bytes
                // 0x01 and 0x04 there give 0x0401, shown with the batch-read name.
                int off = frame.Length >= 17 && frame[0] == McProtocol.SubHeader4EReq ? 4 : 0;
                command = string.Format("0x{0:X4} {1}", frame[11 + off] | (frame[12 + off] << 8), CommandName(frame[11 + off] | (frame[12 + off] << 8)));
            }
            else if (!isRequest && frame != null && frame.Length >= 11)
            {
                // Matches BuildResponse's layout. In 3E the end code sits at bytes 9–10, after the
                // 2-byte subheader, 5 routing bytes and the 2-byte length; a response beginning
                // with 0xD4 shifts it by four to 13–14.
                int off = frame.Length >= 15 && frame[0] == McProtocol.SubHeader4ERes ? 4 : 0;
                endCode = frame[9 + off] | (frame[10 + off] << 8);
                command = EndCodeText(endCode);
            }
            // A client already removed, for example by DisconnectAll, yields the default info. The
            // remote text passed in is still used for the endpoint whenever it is not null.
            McClientInfo clientInfo;
            lock (_clientsLock) clientInfo = (client != null && _infos.ContainsKey(client)) ? _infos[client] : null;
            Action<McPacketRecord> evt = PacketRecorded;
            if (evt != null) evt(new McPacketRecord {
                Index = Interlocked.Increment(ref _packetIndex), Time = DateTime.Now,
                Direction = isRequest ? "← 请求" : "→ 响应", IsRequest = isRequest,
                Protocol = "MC-" + (frame != null && frame.Length >= 2 && (frame[0] == McProtocol.SubHeader4ERes || frame[0] == McProtocol.SubHeader4EReq) ? "4E" : "3E"),
                Function = command, EndCode = endCode, ErrorCode = isRequest ? 0 : endCode,
                Remote = remote ?? clientInfo.Remote, Length = frame == null ? 0 : frame.Length, IsError = endCode != 0, RequestBytes = requestFrame == null ? new byte[0] : (byte[])requestFrame.Clone(), PacketBytes = frame == null ? new byte[0] : (byte[])frame.Clone()
            });
        }

        /// <summary>
        /// Unknown codes fall back to a generic label rather than failing, so any command value can
        /// be recorded.
        /// </summary>
        private static string CommandName(int cmd)
        {
            if (cmd == McProtocol.CmdBatchRead) return "成批读取";
            if (cmd == McProtocol.CmdBatchWrite) return "成批写入";
            if (cmd == McProtocol.CmdRandomRead) return "随机读取";
            if (cmd == McProtocol.CmdRandomWrite) return "随机写入";
            return "软元件访问";
        }

        /// <summary>
        /// Only four end codes get their own text; the rest, including BadSubcommand and
        /// BadPointCount, share the generic error label.
        /// </summary>
        private static string EndCodeText(int end)
        {
            if (end == McError.OK) return "正常响应";
            if (end == McError.BadCommand) return "未知命令";
            if (end == McError.AddressOutOfRange) return "地址或点数越界";
            if (end == McError.BadDataLength) return "请求长度错误";
            return "错误结束码";
        }

        // ---------------- 接受 & 连接处理 ----------------
        private void AcceptLoop()
        {
            // Runs on the single accept thread until Stop. While the server is running, a failed
            // accept is skipped and the loop waits for the next client.
            while (_running)
            {
                TcpClient client;
                string remote = "?";
                try
                {
                    client = _listener.AcceptTcpClient();
                    // The endpoint is turned into text once here and passed along, so logging and
                    // packet records still have it after the socket is closed.
                    remote = client.Client.RemoteEndPoint.ToString();
                }
                catch
                {
                    if (!_running) break;
                    continue;
                }
                // The client is registered before ClientsChanged fires, so a handler calling
                // GetClients already sees it.
                lock (_clientsLock)
                {
                    _clients.Add(client);
                    _infos[client] = new McClientInfo
                    {
                        Id = Interlocked.Increment(ref _nextClientId),
                        Remote = remote,
                        ConnectedAt = DateTime.Now
                    };
                }
                RaiseClientsChanged();
                WriteLog("[MC-Server] 已连接: " + remote);
                // Each connection gets its own background thread, so one slow client does not
                // stall the others and these threads do not keep the process alive.
                new Thread(() =>
                {
                    ServeClient(client, remote);
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serves one connection strictly in turn: read a whole frame, build the reply, record both
        /// packets, update counters, then write the reply. Replies therefore leave in the order
        /// their requests arrived.
        /// </summary>
        private void ServeClient(TcpClient client, string remote)
        {
            try
            {
                // The using block disposes the client on every exit path, including stream
                // exceptions after DisconnectAll has closed the socket.
                using (client)
                {
                    var ns = client.GetStream();
                    while (_running && client.Connected)
                    {
                        var frame = McFrame.ReadFrame(ns);
                        if (frame == null) break; // 对端关闭
                        Interlocked.Increment(ref _frameCount);
                        WriteVerbose(string.Format("[MC-Server] ← 收到 {0} 字节帧（第#{1}个） from {2}",
                            frame.Length, FrameCount, remote));
                        // The clone is taken before HandleFrame, and both the request and the
                        // response record carry it as RequestBytes.
                        byte[] requestFrame = (byte[])frame.Clone();
                        byte[] resp = HandleFrame(frame);
                        RecordPacket(frame, remote, true, client, requestFrame);
                        RecordPacket(resp, remote, false, client, requestFrame);
                        int outbound = resp == null ? 0 : resp.Length;
                        // Byte totals count whole frames, headers included. For example, a 3E
                        // batch read of 3 words sends 2 + 7 + (2 + 6) = 17 bytes out.
                        _stats.AddBytes(frame.Length, outbound);
                        McClientInfo clientInfo;
                        bool known;
                        lock (_clientsLock) known = _infos.TryGetValue(client, out clientInfo);
                        // If DisconnectAll has already removed the entry, the per-client totals
                        // are left alone; the server-wide totals above are still updated.
                        if (known)
                        {
                            Interlocked.Add(ref clientInfo.TotalIn, frame.Length);
                            Interlocked.Add(ref clientInfo.TotalOut, outbound);
                            clientInfo.Touch(frame[0] == McProtocol.SubHeader4EReq ? "4E" : "3E", McProtocol.MaxWordPoints);
                        }
                        WriteVerbose(string.Format("[MC-Server] → 响应 {0} 字节（第#{1}个），正在发送…",
                            resp.Length, FrameCount));
                        ns.Write(resp, 0, resp.Length);
                        WriteVerbose(string.Format("[MC-Server] → 响应 {0} 字节（第#{1}个），已发送。",
                            resp.Length, FrameCount));
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("[MC-Server] 会话异常(" + remote + "): " + ex.Message);
            }
            finally
            {
                // Runs however the session ended (peer close, Stop or exception), so the list
                // keeps no dead connection. Remove on an entry that is already gone does nothing.
                lock (_clientsLock)
                {
                    _clients.Remove(client);
                    _infos.Remove(client);
                }
                RaiseClientsChanged();
                WriteLog("[MC-Server] 已断开: " + remote);
            }
        }

        // ---------------- 帧处理 ----------------
        private byte[] HandleFrame(byte[] frame)
        {
            // Every frame is counted here, including frames rejected further down.
            _stats.AddRequest();

            McFrame.SplitRequest(frame, out bool is4E, out int sequence,
                                 out byte netNo, out byte pcNo,
                                 out byte ioLo, out byte ioHi, out byte stationNo,
                                 out int dataLen, out int dataStart);

            // At least four data bytes are needed for the two command words. A length reaching
            // past the end of the frame is rejected before any indexing.
            if (dataLen < 4 || dataStart + dataLen > frame.Length)
                return BuildResponse(is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo,
                                     McError.BadDataLength, new byte[0]);

            // The first data word is read as the command and the second as the subcommand, both
            // low byte first. Data bytes 01 04 01 00 give cmd 0x0401 and sub 0x0001.
            int cmd = frame[dataStart] | (frame[dataStart + 1] << 8);
            int sub = (frame[dataStart + 2] | (frame[dataStart + 3] << 8)) & 0xFFFF;
            int pos = dataStart + 4;
            // req holds only the bytes after the command words, so each handler indexes its fields
            // from zero. A four-byte data part gives an empty array, which every handler rejects
            // with BadDataLength.
            int reqLen = dataLen - 4;
            byte[] req = reqLen > 0 ? new byte[reqLen] : new byte[0];
            if (reqLen > 0)
                Array.Copy(frame, pos, req, 0, reqLen);

            McLog.Dbg("M-RX", BitConverter.ToString(frame, 0, frame.Length));
            WriteVerbose(string.Format("[MC-Server]   命令 0x{0:X4} 子命令 {1}{2}",
                cmd, sub, cmd == McProtocol.CmdBatchRead ? "成批读<==" : cmd == McProtocol.CmdBatchWrite ? "成批写==>" : cmd == McProtocol.CmdRandomRead ? "随机读<==" : cmd == McProtocol.CmdRandomWrite ? "随机写==>" : cmd + " 未知指令！<*==>"));

            // Only subcommands 0x0000 and 0x0001 are served. Any other value counts as an error and is answered
            // with BadSubcommand before the command is examined.
            if (sub != McProtocol.SubWord && sub != McProtocol.SubBit)
            {
                return BuildResponse(is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo,
                                     McError.BadSubcommand, new byte[0]);
            }

            // Each handler builds its complete response, error responses included, so the result
            // is returned as is.
            switch (cmd)
            {
                case McProtocol.CmdBatchRead: return HandleBatchRead (is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo, sub, req);
                case McProtocol.CmdBatchWrite: return HandleBatchWrite(is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo, sub, req);
                case McProtocol.CmdRandomRead: return HandleRandomRead (is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo, sub, req);
                case McProtocol.CmdRandomWrite: return HandleRandomWrite(is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo, sub, req);
                default:
                    return BuildResponse(is4E, sequence, netNo, pcNo, ioLo, ioHi, stationNo,
                                         McError.BadCommand, new byte[0]);
            }
        }

        // --------- 成批读取（0x0401）---------
        // 请求数据：软元件号(3B,LE) + 软元件符号(1B) + 点数(2B LE)
        private byte[] HandleBatchRead(bool is4E, int seq,
                                       byte netNo, byte pcNo,
                                       byte ioLo, byte ioHi, byte stationNo,
                                       int sub, byte[] req)
        {
            // Fields: 24-bit little-endian device number at 0–2, device code at 3, point count at
            // 4–5. The count must be 1–960 and the whole range must pass IsValid before anything
            // is read. For example, number 100 with count 3 reads points 100–102 and returns 6
            // data bytes.
            if (req == null || req.Length < 6)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);
            int number = McPacketReader.Int24(req, 0);
            byte code = req[3];
            int count = McPacketReader.Uint16(req, 4);

            if (count < 1 || count > McProtocol.MaxWordPoints)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadPointCount, new byte[0]);
            if (!_memory.IsValid(code, number, count))
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.AddressOutOfRange, new byte[0]);

            // Every point, bit or word, takes two bytes, low byte first; a bit device therefore
            // returns each point's full stored word.
            byte[] data = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                ushort w = _memory.GetWord(code, number + i);
                data[i * 2] = (byte)(w & 0xFF);
                data[i * 2 + 1] = (byte)(w >> 8);
            }
            McLog.Dbg("M", "R " + McAddress.Name(code, number) + " n=" + count);
            WriteVerbose(string.Format("[MC-Server]   成批读<== {0}{1} 点数={2}", McAddress.Name(code, number), McAddress.IsBit(code) ? " 旧格式兼容" : "字", count));
            _stats.AddRead();
            return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.OK, data);

        }

        // --------- 成批写入（0x1401）---------
        // 请求数据：软元件号(3B,LE) + 软元件符号(1B) + 点数(2B LE) + 数据
        private byte[] HandleBatchWrite(bool is4E, int seq, byte netNo, byte pcNo,
                                          byte ioLo, byte ioHi, byte stationNo,
                                          int sub, byte[] req)
        {
            // Checks run in order: header length, count 1–960, address range, then the presence of
            // 6 + count*2 bytes. Nothing is written unless all of them pass; for example, count 4
            // needs at least 14 bytes.
            if (req == null || req.Length < 6)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);
            int number = McPacketReader.Int24(req, 0);
            byte code = req[3];
            int count = McPacketReader.Uint16(req, 4);
            if (count < 1 || count > McProtocol.MaxWordPoints)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadPointCount, new byte[0]);
            if (!_memory.IsValid(code, number, count))
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.AddressOutOfRange, new byte[0]);
            if (req.Length < 6 + count * 2)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);

            // For a bit device a point is ON only when its pair is exactly 0x10 then 0x00; any
            // other pair, 0x01 0x00 included, stores OFF. For word devices the array records only
            // whether each word is non-zero and feeds just the verbose log.
            var bits = new bool[count];
            for (int i = 0; i < count; i++)
                bits[i] = McAddress.IsBit(code) ? 2 * i + 7 < req.Length && req[6 + 2 * i] == 0x10 && req[7 + 2 * i] == 0x00
                    : 2 * i + 7 < req.Length && (req[6 + 2 * i] != 0 || req[7 + 2 * i] != 0);
            // Bit points are stored as 0x10 or 0. Word values are formed low byte first and passed
            // through McEndian.Word before SetWord.
            for (int i = 0; i < count; i++)
                _memory.SetWord((byte)code, number + i, McAddress.IsBit(code) ? bits[i] ? (ushort)0x10 : (ushort)0 : McEndian.Word(req[6 + 2 * i] | (req[7 + 2 * i] << 8)));
            // The bit array is printed only for SM. Every other code is shown by reading the words
            // back from memory after the write.
            WriteVerbose(string.Format("[MC-Server]   成批写<== {0}{1} 点数={2} 数据={3}", McAddress.Name(code, number), McAddress.IsBit(code) ? " 旧格式兼容" : "字", count,
                code == McAddress.SM ? FormatBits(bits) : FormatWords(_memory.ReadWords(code, number, count))));
            _stats.AddWrite();

            return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.OK, new byte[0]);

        }

        // --------- 随机读取（0x0403）---------
        // 请求数据：字点数(1B) + 位点数(1B) + 字列表(每项6B) + 位列表(每项6B)
        private byte[] HandleRandomRead(bool is4E, int seq, byte netNo, byte pcNo,
                                          byte ioLo, byte ioHi, byte stationNo,
                                          int sub, byte[] req)
        {
            // Byte 0 is the word-entry count and byte 1 the bit-entry count, each at most 96,
            // followed by six bytes per entry with word entries first. Only the number (bytes 0–2)
            // and code (byte 3) of each entry are read. The length must match exactly: 2 words and
            // 1 bit need 2 + 3*6 = 20 bytes.
            if (req == null || req.Length < 2)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);
            int wordCount = req[0];
            int bitCount = req[1];
            if (wordCount < 0 || wordCount > 96 || bitCount < 0 || bitCount > 96 || 2 + (wordCount + bitCount) * 6 != req.Length)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);
            var words = new List<byte>();
            for (int i = 0; i < wordCount; i++)
            {
                int o = 2 + i * 6;
                int n = McPacketReader.Int24(req, o);
                byte code = req[o + 3];
                // Entries are checked as they are read. The first out-of-range one ends the
                // request with AddressOutOfRange, and the values gathered so far are dropped.
                if (!_memory.IsValid(code, n)) return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.AddressOutOfRange, new byte[0]);
                ushort w = _memory.GetWord(code, n);
                words.Add((byte)(w & 0xFF)); words.Add((byte)(w >> 8));
            }
            var bits = new List<byte>();
            for (int i = 0; i < bitCount; i++)
            {
                int o = 2 + (wordCount + i) * 6;
                int n = McPacketReader.Int24(req, o);
                byte code = req[o + 3];
                if (!_memory.IsValid(code, n)) return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.AddressOutOfRange, new byte[0]);
                ushort w = _memory.GetWord(code, n);
                bits.Add((byte)(w & 0xFF)); bits.Add((byte)(w >> 8));
            }
            // The response data repeats both counts, then two bytes per word entry, then two bytes
            // per bit entry, in request order. For 2 words and 1 bit that is 2 + 6 = 8 bytes.
            var data = new List<byte> { (byte)wordCount, (byte)bitCount };
            data.AddRange(words); data.AddRange(bits);
            return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.OK, data.ToArray());

        }

        // --------- 随机写入（0x1402）---------
        // 请求数据：字点数(1B) + 位点数(1B) + 字列表(每项8B: (3B,无符号8字符)+1B+2B) + 位列表(每项8B)
        private byte[] HandleRandomWrite(bool is4E, int seq, byte netNo, byte pcNo,
                                         byte ioLo, byte ioHi, byte stationNo,
                                         int sub, byte[] req)
        {
            // Counts work as in random read, but each entry is eight bytes: a 24-bit number, the
            // code, then the value as a little-endian word at offsets 4–5; offsets 6–7 are not
            // read. For example, 1 word and 2 bits need 2 + 3*8 = 26 bytes.
            if (req == null || req.Length < 2)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);
            int wordCount = req[0];
            int bitCount = req[1];
            if (wordCount < 0 || wordCount > 96 || bitCount < 0 || bitCount > 96 || 2 + (wordCount + bitCount) * 8 != req.Length)
                return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.BadDataLength, new byte[0]);
            // Every entry, word or bit, is validated before any write, so an out-of-range address
            // leaves memory untouched.
            for (int i = 2; i < req.Length; i += 8)
                if (!_memory.IsValid(req[i + 3], McPacketReader.Int24(req, i)))
                    return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.AddressOutOfRange, new byte[0]);
            for (int i = 0; i < wordCount; i++)
            {
                int o = 2 + i * 8;
                _memory.SetWord(req[o + 3], McPacketReader.Int24(req, o), McEndian.Word(req[o + 4] | (req[o + 5] << 8)));
            }
            for (int i = 0; i < bitCount; i++)
            {
                int o = 2 + (wordCount + i) * 8;
                // A bit entry whose code is not a bit device is written to M at the same number.
                // Its value is stored as given rather than reduced to 0x10 or 0.
                byte code = McAddress.IsBit(req[o + 3]) ? req[o + 3] : McAddress.M;
                _memory.SetWord(code, McPacketReader.Int24(req, o), McEndian.Word(req[o + 4] | (req[o + 5] << 8)));
            }
            return BuildResponse(is4E, seq, netNo, pcNo, ioLo, ioHi, stationNo, McError.OK, new byte[0]);

        }

        // ---------------- 响应构造 ----------------
        // 4E 应答附带的保留字段
        private static readonly byte[] _4eReserved = { 0x00, 0x00 };

        /// <summary>
        /// Layout: subheader, then for 4E the sequence number and two reserved bytes, then the five
        /// routing bytes echoed from the request, the length, the end code and the data. The length
        /// covers the end code plus data. A 3E reply with 4 data bytes has length 6 and 2 + 7 + 6 =
        /// 15 bytes in total; the same reply in 4E is 19.
        /// </summary>
        private byte[] BuildResponse(bool is4E, int sequence,
                                            byte netNo, byte pcNo, byte ioLo, byte ioHi, byte stationNo,
                                            int endCode, byte[] data)
        {
            // Every error reply, from the length check or any handler, counts as a failed request.
            if (endCode != McError.OK) _stats.AddError();
            if (data == null) data = new byte[0];
            // 4E 应答帧在 subheader 之后带 2 字节序列号 + 2 字节保留
            int subLen = is4E ? (2 + 2 + 2) : 2;
            int pduLen = 2 + data.Length;
            int total = subLen + 7 + pduLen;

            var frame = new byte[total];
            int p;
            if (is4E)
            {
                frame[0] = McProtocol.SubHeader4ERes; frame[1] = McProtocol.SubHeaderHigh;
                // The request's sequence number is echoed back low byte first.
                frame[2] = (byte)(sequence & 0xFF);
                frame[3] = (byte)((sequence >> 8) & 0xFF);
                frame[4] = _4eReserved[0]; frame[5] = _4eReserved[1];
                p = 6;
            }
            else
            {
                frame[0] = McProtocol.SubHeader3ERes; frame[1] = McProtocol.SubHeaderHigh;
                p = 2;
            }
            frame[p++] = netNo;
            frame[p++] = pcNo;
            frame[p++] = ioLo;
            frame[p++] = ioHi;
            frame[p++] = stationNo;
            frame[p++] = (byte)(pduLen & 0xFF);
            frame[p++] = (byte)((pduLen >> 8) & 0xFF);
            frame[p++] = (byte)(endCode & 0xFF);
            frame[p++] = (byte)((endCode >> 8) & 0xFF);

            Array.Copy(data, 0, frame, p, data.Length);
            McLog.Dbg("M-TX", BitConverter.ToString(frame, 0, total));
            return frame;
        }

        /// <summary>
        /// {true, false, true} gives "1 0 1"; null or an empty array gives an empty string.
        /// </summary>
        private static string FormatBits(bool[] bits)
        {
            if (bits == null || bits.Length == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < bits.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(bits[i] ? '1' : '0');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each word becomes four uppercase hex digits, separated by spaces: {0x10, 0xABCD} gives
        /// "0010 ABCD".
        /// </summary>
        private static string FormatWords(ushort[] words)
        {
            if (words == null || words.Length == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(words[i].ToString("X4", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }

    // ---------------- 地址号 / 符号互转 ----------------
    /// <summary>
    /// 软元件地址号与地址符号之间的转换工具（含八进制地址处理）。
    /// </summary>
    public static class McNumber
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>是否为八进制地址软元件（X/Y 为八进制；其余为十进制）。</summary>
        public static bool IsOctal(byte area)
        {
            return area == McAddress.X || area == McAddress.Y;
        }

        /// <summary>将内部存储地址号转换为文本型软元件地址号（八进制 X/Y 输出八进制数字串）。</summary>
        public static string ToText(byte area, int number)
        {
            // X and Y numbers are printed in base 8, so internal number 8 shows as "10"; other
            // areas print invariant decimal.
            return IsOctal(area) ? Convert.ToString(number, 8) : number.ToString(Inv);
        }

        /// <summary>将用户输入的软元件地址号文本还原为内部存储地址号（按八进制/十进制解析）。</summary>
        public static bool TryParse(byte area, string text, out int number)
        {
            // number stays 0 whenever parsing fails. For X and Y, Convert.ToInt64 with base 8
            // throws on digits 8 or 9 or on non-numeric text, which becomes false; "17" gives 15.
            // Other areas use int.TryParse with invariant culture on the trimmed text.
            number = 0;
            if (string.IsNullOrEmpty(text)) return false;
            text = text.Trim();
            if (IsOctal(area))
            {
                long v;
                try { v = Convert.ToInt64(text, 8); }
                catch { return false; }
                number = (int)v;
                return true;
            }
            return int.TryParse(text, NumberStyles.Integer, Inv, out number);
        }

        /// <summary>软元件地址符（如 D5600 / X8 / M0.3 之类形如 符号+地址号）。</summary>
        public static string Address(byte area, int number, int bitIndex)
        {
            // The ".bitIndex" suffix is added only for bit areas, and word areas ignore bitIndex.
            // The number part comes from ToText, so X and Y show octal digits.
            string p = McAddress.Prefix(area);
            string n = ToText(area, number);
            return McAddress.IsBit(area) ? (p + n + "." + bitIndex) : (p + n);
        }

        /// <summary>按字大小的软元件地址符。</summary>
        public static string Address(byte area, int number)
        {
            return McAddress.Name(area, number);
        }
    }

    // ---------------- 通信统计（3E/4E 共用服务端） ----------------
    /// <summary>MC 服务端通信统计（IO 次数 / 失败次数 / 读写字节数）。</summary>
    public sealed class McServerStats
    {
        /// <summary>
        /// Every counter is 64-bit and touched only through Interlocked. Session threads update
        /// them concurrently, and a plain 64-bit read or add is not atomic in a 32-bit process.
        /// </summary>
        private long _requests, _reads, _writes, _errors, _bytesIn, _bytesOut, _controls, _others;

        public long TotalRequests { get { return Interlocked.Read(ref _requests); } }
        public long ReadRequests { get { return Interlocked.Read(ref _reads); } }
        public long WriteRequests { get { return Interlocked.Read(ref _writes); } }
        public long FailedRequests { get { return Interlocked.Read(ref _errors); } }
        public long BytesIn { get { return Interlocked.Read(ref _bytesIn); } }
        public long BytesOut { get { return Interlocked.Read(ref _bytesOut); } }
        public long ControlCount { get { return Interlocked.Read(ref _controls); } }
        public long OtherCount { get { return Interlocked.Read(ref _others); } }

        internal void AddRequest() { Interlocked.Increment(ref _requests); }
        internal void AddRead() { Interlocked.Increment(ref _reads); }
        internal void AddWrite() { Interlocked.Increment(ref _writes); }
        internal void AddError() { Interlocked.Increment(ref _errors); }
        internal void AddControl() { Interlocked.Increment(ref _controls); }
        internal void AddOther() { Interlocked.Increment(ref _others); }
        internal void AddBytes(int inbound, int outbound)
        {
            Interlocked.Add(ref _bytesIn, inbound);
            Interlocked.Add(ref _bytesOut, outbound);
        }

        public void Reset()
        {
            // Counters are zeroed one at a time, so an increment landing mid-Reset can survive in
            // a counter already cleared. No single consistent snapshot is taken.
            Interlocked.Exchange(ref _requests, 0);
            Interlocked.Exchange(ref _reads, 0);
            Interlocked.Exchange(ref _writes, 0);
            Interlocked.Exchange(ref _errors, 0);
            Interlocked.Exchange(ref _bytesIn, 0);
            Interlocked.Exchange(ref _bytesOut, 0);
            Interlocked.Exchange(ref _controls, 0);
            Interlocked.Exchange(ref _others, 0);
        }
    }
}
