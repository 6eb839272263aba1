/*
 * The main window: picks the PLC model and port, starts and stops the MC device server, and shows
 * its clients, packets, log and byte counters. The watch table reads and writes devices in the
 * server's memory, the ladder tab edits a ladder that can run against the same memory, Import
 * reads a GX Works project and Contact opens the contact dialog. Server events arrive on session
 * threads and are queued; a timer moves them onto the grids.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using zenrelin.McCore;

namespace zenrelin.McSimulator
{
    /// <summary>
    /// MainForm wraps one McDeviceServer and one PlcRuntime built on the server's memory, so MC
    /// clients, the ladder scan and the watch table all read and write the same devices. Server
    /// callbacks only enqueue into two concurrent queues. A 100 ms timer drains those queues onto
    /// bound lists and the log box, rebinds the client list, ticks the ladder while Run is checked
    /// and reloads the watch values. ApplyType pushes the selected model into both the server and
    /// its memory, and StartServer calls it before Start.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Upper bound on packet rows kept in the grid; once it is exceeded the oldest row is
        /// removed, so at most this many are shown.
        /// </summary>
        private const int MaxPackets = 500;
        private readonly McDeviceServer _server = new McDeviceServer();
        private readonly ConcurrentQueue<McPacketRecord> _packetQueue = new ConcurrentQueue<McPacketRecord>();
        private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        private readonly BindingList<McPacketRecord> _packets = new BindingList<McPacketRecord>();
        private readonly BindingList<WatchItem> _watch = new BindingList<WatchItem>();
        private readonly ComboBox _cmbType = Ui.Combo(220, McProfile.AllNames(), 0);
        private readonly NumericUpDown _numPort = Ui.Num(80, 0, 65535, 5000);
        private readonly Label _lblState = Ui.Lbl("已停止", 90);
        private readonly Label _lblBytes = Ui.Lbl("", 220);
        private readonly DataGridView _gridClients = new DataGridView { Dock = DockStyle.Top, Height = 120 };
        private readonly DataGridView _gridPackets = new DataGridView { Dock = DockStyle.Fill };
        private readonly DataGridView _gridWatch = new DataGridView { Dock = DockStyle.Fill };
        private readonly TextBox _txtLog = new TextBox { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Ui.MonoSmall };
        private readonly TextBox _txtWatch = Ui.Txt(120, "D0000");
        private readonly CheckBox _chkRun = Ui.Chk("运行梯形图", false);
        private readonly LadderEditorControl _ladder = new LadderEditorControl { Dock = DockStyle.Fill };
        private readonly Timer _timer = new Timer { Interval = 100 };
        private readonly PlcRuntime _runtime;

        public MainForm()
        {
            Text = "MC 协议 PLC 模拟器";
            Font = Ui.Normal;
            ClientSize = new Size(1000, 680);
            // The runtime gets the server's Memory rather than its own, which is why a running
            // ladder and MC client writes see each other's changes.
            _runtime = new PlcRuntime(_server.Memory);
            // These handlers touch only the queues; every control update happens later in
            // RefreshView on the timer's UI thread.
            _server.Log += m => _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + m);
            _server.PacketRecorded += p => _packetQueue.Enqueue(p);

            Ui.StyleGrid(_gridClients, false);
            _gridClients.Columns.AddRange(Ui.TextColumn("ID", "Id", 50, true), Ui.TextColumn("远程", "Remote", 160, true),
                Ui.TextColumn("帧", "FrameType", 60, true), Ui.TextColumn("请求数", "RequestCount", 80, true),
                Ui.TextColumn("连接时长", "DurationText", 100, true), Ui.TextColumn("状态", "State", 100, true));
            Ui.StyleGrid(_gridPackets, false);
            _gridPackets.Columns.AddRange(Ui.TextColumn("#", "Index", 60, true), Ui.TextColumn("时间", "Time", 90, true),
                Ui.TextColumn("方向", "Direction", 50, true), Ui.TextColumn("远程", "Remote", 140, true),
                Ui.TextColumn("功能", "Function", 120, true), Ui.TextColumn("地址", "Address", 100, true),
                Ui.TextColumn("长度", "Length", 60, true), Ui.TextColumn("报文", "Hex", 400, true));
            _gridPackets.Columns[1].DefaultCellStyle.Format = "HH:mm:ss.fff";
            _gridPackets.DataSource = _packets;
            Ui.StyleGrid(_gridWatch, true);
            _gridWatch.Columns.AddRange(Ui.TextColumn("软元件", "Name", 120, true), Ui.TextColumn("值", "Value", 120, false),
                Ui.TextColumn("注释", "Comment", 240, false));
            _gridWatch.DataSource = _watch;
            // The grid is bound to _watch, so the row index picks the same item; the edited text
            // has already reached item.Value when WriteWatch reads it.
            _gridWatch.CellEndEdit += (s, e) => WriteWatch(_watch[e.RowIndex]);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var comm = new TabPage("通信");
            comm.Controls.Add(_gridPackets);
            // WinForms lays out docked controls starting from the last one added. Each top-docked
            // title is therefore added after its grid so it sits above that grid, and the fill
            // grid, added first, takes the space that is left.
            comm.Controls.Add(_txtLog);
            comm.Controls.Add(Ui.SectionTitle("报文"));
            comm.Controls.Add(_gridClients);
            comm.Controls.Add(Ui.SectionTitle("客户端"));
            var watch = new TabPage("监视");
            watch.Controls.Add(_gridWatch);
            watch.Controls.Add(Ui.Toolbar(_txtWatch, Ui.Btn("添加", 70, (s, e) => AddWatch(_txtWatch.Text)),
                Ui.Btn("删除", 70, (s, e) => { if (_gridWatch.CurrentRow != null) _watch.RemoveAt(_gridWatch.CurrentRow.Index); })));
            var ladder = new TabPage("梯形图");
            ladder.Controls.Add(_ladder);
            ladder.Controls.Add(Ui.Toolbar(_chkRun));
            // Checking hands the shared runtime to the editor and unchecking hands it null;
            // RefreshView ticks the editor only while checked.
            _chkRun.CheckedChanged += (s, e) => _ladder.Attach(_chkRun.Checked ? _runtime : null);
            tabs.TabPages.AddRange(new[] { comm, watch, ladder });
            Controls.Add(tabs);
            Controls.Add(Ui.Toolbar(Ui.Lbl("机型", 40), _cmbType, Ui.Lbl("端口", 40), _numPort,
                Ui.PrimaryBtn("启动", 70, (s, e) => StartServer()), Ui.DangerBtn("停止", 70, (s, e) => StopServer()),
                Ui.Btn("断开客户端", 90, (s, e) => _server.DisconnectAll()), Ui.Separator(),
                Ui.Btn("导入", 70, (s, e) => Import()), Ui.Btn("联系", 70, (s, e) => { using (var d = new ContactDialog()) d.ShowDialog(this); }),
                _lblState, _lblBytes));
            _cmbType.SelectedIndexChanged += (s, e) => ApplyType();
            _timer.Tick += (s, e) => RefreshView();
            _timer.Start();
        }

        private void ApplyType()
        {
            // The combo was filled from McProfile.AllNames, so its index maps back to a profile.
            var type = McProfile.FromIndex(_cmbType.SelectedIndex);
            _server.PlcType = type;
            _server.Memory.SetProfile(type);
        }

        private void StartServer()
        {
            // A second Start while running is ignored. ApplyType runs first so the memory profile
            // matches the model the server answers as.
            if (_server.IsRunning) return;
            ApplyType();
            try
            {
                _server.Start((int)_numPort.Value);
                _lblState.Text = "运行中 :" + _server.Port;
            }
            catch (Exception ex)
            {
                // A failed start is reported through the log queue and leaves the state label as
                // it was.
                _logQueue.Enqueue("启动失败: " + ex.Message);
            }
        }

        private void StopServer()
        {
            _server.Stop();
            _lblState.Text = "已停止";
        }

        private void AddWatch(string name)
        {
            var item = WatchItem.Parse(name);
            if (item == null) { _logQueue.Enqueue("无法识别的软元件: " + name); return; }
            _watch.Add(item);
        }

        private void WriteWatch(WatchItem item)
        {
            int v;
            string text = (item.Value ?? "").Trim();
            // For bit devices, "1", "true" or "ON" (case-insensitive) writes 0x10 and any other
            // text, including empty, writes 0. Word text that is not an integer leaves memory
            // untouched, and -1 is stored as 0xFFFF.
            if (item.IsBit) _server.Memory.SetWord(item.Code, item.Number, text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("ON", StringComparison.OrdinalIgnoreCase) ? (ushort)0x10 : (ushort)0);
            else if (int.TryParse(text, out v)) _server.Memory.SetWord(item.Code, item.Number, (ushort)v);
        }

        private void RefreshView()
        {
            McPacketRecord p;
            string line;
            while (_packetQueue.TryDequeue(out p))
            {
                // The hex column is filled here on the UI thread from the packet bytes, falling
                // back to the request bytes, then to an empty array.
                p.Hex = McHex.Dump(p.PacketBytes ?? p.RequestBytes ?? new byte[0], 64);
                _packets.Add(p);
                // Trims one row per added packet, so the 501st packet pushes out the first.
                if (_packets.Count > MaxPackets) _packets.RemoveAt(0);
            }
            while (_logQueue.TryDequeue(out line)) _txtLog.AppendText(line + Environment.NewLine);
            // The client list is fetched and rebound every tick rather than updated in place.
            _gridClients.DataSource = _server.GetClients();
            _lblBytes.Text = "收 " + Ui.FormatBytes(_server.Stats.BytesIn) + "  发 " + Ui.FormatBytes(_server.Stats.BytesOut);
            if (_chkRun.Checked) _ladder.Tick();
            // Values are not refreshed while a cell is being edited, so the text being typed is
            // not overwritten before CellEndEdit writes it.
            if (!_gridWatch.IsCurrentCellInEditMode)
            {
                foreach (var w in _watch)
                    w.Value = w.IsBit ? (_server.Memory.GetWord(w.Code, w.Number) != 0 ? "1" : "0") : ((short)_server.Memory.GetWord(w.Code, w.Number)).ToString();
                _gridWatch.Invalidate();
            }
        }

        private void Import()
        {
            using (var dlg = new OpenFileDialog { Filter = "GX Works 工程|*.gxw|所有文件|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var result = GxwImporter.Import(dlg.FileName);
                // On a successful import the editor's ladder is replaced and the imported tags are
                // appended after any existing watch rows. The report dialog opens whether or not a
                // project came back.
                if (result.Project != null)
                {
                    _ladder.Project = result.Project.Ladder;
                    foreach (var tag in result.Project.Tags) _watch.Add(tag);
                }
                using (var report = new ImportReportDialog(result.ReportData)) report.ShowDialog(this);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first so no RefreshView tick runs after the server has stopped.
            _timer.Stop();
            _server.Stop();
            base.OnFormClosed(e);
        }
    }
}
