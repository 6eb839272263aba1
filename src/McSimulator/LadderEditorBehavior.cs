/*
 * The behaviour half of LadderEditorControl: building the toolbar, laying out and drawing the
 * rungs, hit-testing clicks into a selection, editing a node's operands on double-click, the
 * toolbar edits, undo/redo through serialized snapshots, the block filter and the live power
 * highlight taken from a PlcRuntime's probes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.McSimulator
{
    internal sealed partial class LadderEditorControl
    {
        /// <summary>
        /// Layout units in pixels: CellW is one node cell, RowH one branch or output row, HeadH the
        /// rung title bar and RailX the left power rail.
        /// </summary>
        private const int CellW = 90, RowH = 44, HeadH = 22, RailX = 30;
        /// <summary>
        /// First combo item; choosing it, at index 0, clears the block filter.
        /// </summary>
        private const string AllBlocks = "全部回路";
        /// <summary>
        /// Rebuilt by UpdateCanvasSize and read by Canvas_Paint; its rung entries line up one to
        /// one with _project.Rungs.
        /// </summary>
        private LayoutInfo _layout = new LayoutInfo();
        /// <summary>
        /// Hit rectangles in layout order; Select takes the last one that contains the click.
        /// </summary>
        private readonly List<CellRef> _cells = new List<CellRef>();

        /// <summary>The whole ladder being edited; setting it clears selection and history.</summary>
        public LsProject Project
        {
            // Returns the unfiltered project, not the block view.
            get { return _fullProject; }
            set
            {
                _fullProject = value ?? new LsProject();
                // History is dropped, and the new project becomes the baseline that the next
                // Commit compares with.
                _undo.Clear(); _redo.Clear(); _lastJson = Snapshot();
                // The filter and rung selection are reset before the view is rebuilt, so
                // RebuildView never maps from an old section.
                _viewSec = null; _selR = -1;
                RebuildView();
                FillBlockCombo();
            }
        }

        public bool CanUndo { get { return _undo.Count > 0; } }

        /// <summary>Runs the ladder against the runtime's memory on each Tick and highlights power.</summary>
        public void Attach(PlcRuntime runtime)
        {
            _runtime = runtime;
            // Passing null detaches; the probes are cleared so no old power highlight stays on
            // screen.
            _running = runtime != null;
            if (!_running) _probes = null;
            _canvas.Invalidate();
        }

        public void Tick()
        {
            if (_runtime == null) return;
            // Scans the full project, not only the filtered rungs; the probes are copied so
            // painting reads a fixed set between ticks.
            _runtime.Scan(_fullProject);
            _scanCount = _runtime.ScanCount;
            _probes = new Dictionary<string, double>(_runtime.Probes);
            UpdateStatus();
            _canvas.Invalidate();
        }

        /// <summary>
        /// Builds the controls, and the order of additions matters. Tool adds each button to the
        /// toolbar as it is created, so the order of the calls is the button order, and _sepTop2
        /// falls between the contact and output groups. _work, docked Fill, is added before the top
        /// and bottom bars so it takes only the space they leave. The closing Snapshot gives the
        /// empty project its undo baseline.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _tips = new ToolTip(components);
            _top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = CHeadBg, WrapContents = false, Padding = new Padding(3) };
            _sepTop1 = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = CHeadLine };
            _status = new Panel { Dock = DockStyle.Bottom, Height = 24, BackColor = CHeadBg };
            _sepBot1 = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CHeadLine };
            _lblStatus = new Label { Dock = DockStyle.Left, Width = 320, Font = FUi, ForeColor = CHeadText, TextAlign = ContentAlignment.MiddleLeft };
            _lblMsg = new Label { Dock = DockStyle.Fill, Font = FUi, ForeColor = CWarn, TextAlign = ContentAlignment.MiddleLeft };
            _status.Controls.Add(_lblMsg);
            _status.Controls.Add(_lblStatus);
            _work = new Panel { Dock = DockStyle.Fill };
            _editor = new Panel { Dock = DockStyle.Fill };
            _canvasHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = CBg };
            _canvas = new Panel { Location = Point.Empty, BackColor = CBg, TabStop = true };
            _canvas.EnableDoubleBuffer(true);
            _canvasHost.Controls.Add(_canvas);
            _editor.Controls.Add(_canvasHost);
            _work.Controls.Add(_editor);

            _btnNO = Tool(LadderIcons.ContactNo(), "常开触点");
            _btnNC = Tool(LadderIcons.ContactNc(), "常闭触点");
            _btnRTrig = Tool(LadderIcons.ContactRTrig(), "上升沿");
            _btnFTrig = Tool(LadderIcons.ContactFTrig(), "下降沿");
            _btnWIRE = Tool(LadderIcons.Wire(), "导线");
            _btnCmpGt = Tool(LadderIcons.Compare(">"), "比较 >");
            _btnCmpEq = Tool(LadderIcons.Compare("="), "比较 =");
            _sepTop2 = new Panel { Width = 1, Height = 30, BackColor = CHeadLine, Margin = new Padding(4, 2, 4, 2) };
            _top.Controls.Add(_sepTop2);
            _btnCOIL = Tool(LadderIcons.Coil(), "线圈");
            _btnSET = Tool(LadderIcons.CoilSet(), "置位 SET");
            _btnRST = Tool(LadderIcons.CoilRst(), "复位 RST");
            _btnTON = Tool(LadderIcons.Box("TON"), "通电延时 TON");
            _btnTOF = Tool(LadderIcons.Box("TOF"), "断电延时 TOF");
            _btnCTU = Tool(LadderIcons.Box("CTU"), "加计数 CTU");
            _btnMOVE = Tool(LadderIcons.BoxArrow(), "传送 MOVE");
            _btnADD = Tool(LadderIcons.BoxPlus(), "加法 ADD");
            _btnAddRung = Tool(LadderIcons.AddRung(), "新建回路");
            _btnAddStage = Tool(LadderIcons.InsCol(), "新建段");
            _btnAddBranch = Tool(LadderIcons.BranchOpen(), "新建支路");
            _btnDelBranch = Tool(LadderIcons.DelRow(), "删除支路");
            _btnDelRung = Tool(LadderIcons.DeleteRung(), "删除回路");
            _btnUp = Tool(LadderIcons.MoveUp(), "上移回路");
            _btnDown = Tool(LadderIcons.MoveDown(), "下移回路");
            _btnDelete = Tool(LadderIcons.DeleteItem(), "删除元件");

            Controls.Add(_work);
            Controls.Add(_sepTop1);
            Controls.Add(_top);
            Controls.Add(_sepBot1);
            Controls.Add(_status);
            Size = new Size(900, 520);
            _fullProject = new LsProject();
            RebuildView();
            _lastJson = Snapshot();
        }

        private Button Tool(Bitmap icon, string tip)
        {
            // Flat, borderless 34 by 32 buttons; the tooltip carries the only text.
            var b = new Button { Image = icon, Size = new Size(34, 32), FlatStyle = FlatStyle.Flat, Margin = new Padding(1), BackColor = CBg };
            b.FlatAppearance.BorderSize = 0;
            _tips.SetToolTip(b, tip);
            _top.Controls.Add(b);
            return b;
        }

        private void BindEvents()
        {
            // Each insert button carries default operands, which the user changes by
            // double-clicking the node.
            _btnNO.Click += (s, e) => Insert(new LsNode { Type = "NO", Addr = "X0" });
            _btnNC.Click += (s, e) => Insert(new LsNode { Type = "NC", Addr = "X0" });
            _btnRTrig.Click += (s, e) => Insert(new LsNode { Type = "RTRIG", Addr = "X0" });
            _btnFTrig.Click += (s, e) => Insert(new LsNode { Type = "FTRIG", Addr = "X0" });
            _btnWIRE.Click += (s, e) => Insert(new LsNode { Type = "WIRE" });
            _btnCmpGt.Click += (s, e) => Insert(new LsNode { Type = "CMP", Src = "D0", Cmd = ">", Src2 = "K0" });
            _btnCmpEq.Click += (s, e) => Insert(new LsNode { Type = "CMP", Src = "D0", Cmd = "=", Src2 = "K0" });
            _btnCOIL.Click += (s, e) => Insert(new LsNode { Type = "COIL", Addr = "Y0" });
            _btnSET.Click += (s, e) => Insert(new LsNode { Type = "SET", Addr = "M0" });
            _btnRST.Click += (s, e) => Insert(new LsNode { Type = "RST", Addr = "M0" });
            _btnTON.Click += (s, e) => Insert(new LsNode { Type = "TON", Addr = "T0", Preset = 10 });
            _btnTOF.Click += (s, e) => Insert(new LsNode { Type = "TOF", Addr = "T1", Preset = 10 });
            _btnCTU.Click += (s, e) => Insert(new LsNode { Type = "CTU", Addr = "C0", Preset = 10 });
            _btnMOVE.Click += (s, e) => Insert(new LsNode { Type = "MOVE", Src = "K0", Addr = "D0" });
            _btnADD.Click += (s, e) => Insert(new LsNode { Type = "ADD", Src = "D0", Src2 = "K1", Addr = "D0" });
            _btnAddRung.Click += (s, e) => Edit(() =>
            {
                // A new rung goes after the selected one in the full list, or at the end, and
                // takes the current block so it stays in the view; its full index is returned so
                // it becomes the selection.
                int at = _selR >= 0 ? Full(_selR) + 1 : _fullProject.Rungs.Count;
                _fullProject.Rungs.Insert(at, new LsRung { Section = _viewSec });
                return at;
            });
            // A new stage starts with one NO contact on X0 and becomes the selected stage.
            _btnAddStage.Click += (s, e) => EditRung(r => { r.Stages.Add(new LsStage(new LsNode { Type = "NO", Addr = "X0" })); _selB = r.Stages.Count - 1; });
            _btnAddBranch.Click += (s, e) => EditRung(r =>
            {
                // A rung without stages gets an empty one first; the stage index is clamped, so an
                // output selection (-1) targets stage 0, and 5 with two stages targets stage 1.
                if (r.Stages.Count == 0) r.Stages.Add(new LsStage());
                var st = r.Stages[Math.Max(0, Math.Min(_selB, r.Stages.Count - 1))];
                st.Branches.Add(new List<LsNode> { new LsNode { Type = "NO", Addr = "X0" } });
            });
            _btnDelBranch.Click += (s, e) => EditRung(r =>
            {
                // Needs a selected branch; removing a stage's last branch removes the stage too.
                if (_selB < 0 || _selB >= r.Stages.Count || _selSpan < 0) return;
                r.Stages[_selB].Branches.RemoveAt(_selSpan);
                if (r.Stages[_selB].Branches.Count == 0) r.Stages.RemoveAt(_selB);
                _selSpan = _selNode = -1;
            });
            _btnDelRung.Click += (s, e) => Edit(() =>
            {
                // Returning -1 keeps the selection index; RebuildView pulls it back if it now
                // points past the last rung.
                if (_selR < 0) return -1;
                _fullProject.Rungs.RemoveAt(Full(_selR));
                return -1;
            });
            _btnUp.Click += (s, e) => MoveRung(-1);
            _btnDown.Click += (s, e) => MoveRung(1);
            _btnDelete.Click += (s, e) => DeleteNode();
            _canvas.Paint += Canvas_Paint;
            // Focus moves to the canvas so its KeyDown handler receives the undo, redo and delete
            // keys.
            _canvas.MouseDown += (s, e) => { _canvas.Focus(); Select(e.Location); };
            _canvas.DoubleClick += (s, e) => EditNode();
            _canvas.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Z) Undo();
                else if (e.Control && e.KeyCode == Keys.Y) Redo();
                else if (e.KeyCode == Keys.Delete) DeleteNode();
            };
        }

        // ---------------- view and block filter ----------------

        private int Full(int viewIndex)
        {
            // Maps a view index to its index in _fullProject.Rungs.
            return _fullMap[viewIndex];
        }

        private void RebuildView()
        {
            // Builds the view: with rungs in blocks A, B, A and filter A, the map is [0, 2]. The
            // view holds the same rung objects, so edits made through _project reach the full
            // project.
            var map = new List<int>();
            for (int i = 0; i < _fullProject.Rungs.Count; i++)
                if (_viewSec == null || _fullProject.Rungs[i].Section == _viewSec) map.Add(i);
            _fullMap = map.ToArray();
            _allRungs = _fullProject.Rungs;
            _project = new LsProject { Rungs = map.Select(i => _allRungs[i]).ToList() };
            // A selection past the end, after a delete or a narrower filter, moves to the last
            // rung, or to -1 when the view is empty.
            if (_selR >= _project.Rungs.Count) _selR = _project.Rungs.Count - 1;
            UpdateCanvasSize();
            UpdateStatus();
            _canvas.Invalidate();
        }

        private void CreateBlockCombo()
        {
            _cmbBlock = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Font = FUi, Margin = new Padding(8, 6, 3, 3) };
            _top.Controls.Add(_cmbBlock);
            _cmbBlock.SelectedIndexChanged += (s, e) =>
            {
                // Ignores the index changes made while FillBlockCombo refills the list.
                if (_comboBusy) return;
                // Index 0 is the all-blocks item and -1 is no selection; both clear the filter.
                _viewSec = _cmbBlock.SelectedIndex <= 0 ? null : (string)_cmbBlock.SelectedItem;
                _selR = -1;
                RebuildView();
            };
            FillBlockCombo();
        }

        private void FillBlockCombo()
        {
            if (_cmbBlock == null) return;
            _comboBusy = true;
            _cmbBlock.Items.Clear();
            _cmbBlock.Items.Add(AllBlocks);
            // Each distinct non-null block name, in the order the rungs first use it.
            foreach (var sec in _fullProject.Rungs.Select(r => r.Section).Where(x => x != null).Distinct())
                _cmbBlock.Items.Add(sec);
            // Set while _comboBusy is true, so this does not change the filter itself.
            _cmbBlock.SelectedIndex = 0;
            _comboBusy = false;
        }

        // ---------------- editing ----------------

        /// <summary>Runs one change, selects the rung it returns (view index, -1 keeps) and records undo.</summary>
        private void Edit(Func<int> change)
        {
            // The change returns a full-list index; it is mapped back into the rebuilt view, and
            // becomes -1 when that rung is filtered out.
            int full = change();
            RebuildView();
            if (full >= 0) _selR = Array.IndexOf(_fullMap, full);
            // Commit runs after the view is rebuilt, so its status line shows the new selection.
            Commit();
        }

        private void EditRung(Action<LsRung> change)
        {
            // Rung edits need a selected rung; without one only the status message changes and
            // nothing is recorded.
            if (_selR < 0) { _message = "请先选中回路"; UpdateStatus(); return; }
            Edit(() => { change(_project.Rungs[_selR]); return Full(_selR); });
        }

        private void Insert(LsNode node)
        {
            // With no rung selected, an empty rung is first added and selected; this commits on
            // its own, so undoing the insert takes two steps.
            if (_selR < 0) Edit(() => { _fullProject.Rungs.Add(new LsRung { Section = _viewSec }); return _fullProject.Rungs.Count - 1; });
            EditRung(r =>
            {
                // Output nodes always append to the rung's outputs, whatever is selected, and the
                // new output becomes the selection.
                if (node.IsOutput) { r.Outputs.Add(node); _selB = -1; _selNode = r.Outputs.Count - 1; return; }
                if (_selB >= 0 && _selB < r.Stages.Count && _selSpan >= 0 && _selSpan < r.Stages[_selB].Branches.Count)
                {
                    var br = r.Stages[_selB].Branches[_selSpan];
                    // Inserts after the selected node: a node index of -1 inserts at the front,
                    // and a value past the end appends.
                    _selNode = Math.Min(_selNode + 1, br.Count);
                    br.Insert(_selNode, node);
                    return;
                }
                // Without a valid branch selection the node opens a new stage of its own.
                r.Stages.Add(new LsStage(node));
                _selB = r.Stages.Count - 1; _selSpan = 0; _selNode = 0;
            });
        }

        private void DeleteNode()
        {
            EditRung(r =>
            {
                // _selB of -1 means an output is selected.
                if (_selB == -1 && _selNode >= 0 && _selNode < r.Outputs.Count) r.Outputs.RemoveAt(_selNode);
                else if (_selB >= 0 && _selB < r.Stages.Count && _selSpan >= 0 && _selNode >= 0)
                {
                    var st = r.Stages[_selB];
                    // Removal cascades: an emptied branch is removed, then an emptied stage.
                    st.Branches[_selSpan].RemoveAt(_selNode);
                    if (st.Branches[_selSpan].Count == 0) st.Branches.RemoveAt(_selSpan);
                    if (st.Branches.Count == 0) r.Stages.RemoveAt(_selB);
                }
                _selNode = _selSpan = -1;
            });
        }

        private void MoveRung(int delta)
        {
            // Moving past either end of the view does nothing.
            if (_selR < 0 || _selR + delta < 0 || _selR + delta >= _project.Rungs.Count) return;
            Edit(() =>
            {
                // Swaps the rungs at two adjacent view positions inside the full list; with map
                // [0, 2], moving view rung 0 down swaps full rungs 0 and 2 and leaves hidden rung
                // 1 in place.
                int a = Full(_selR), b = Full(_selR + delta);
                var t = _fullProject.Rungs[a]; _fullProject.Rungs[a] = _fullProject.Rungs[b]; _fullProject.Rungs[b] = t;
                // The moved rung's new full index keeps it selected.
                return b;
            });
        }

        /// <summary>Operands as one line: "X0", "T0 10", "D0 &gt; K0", "K0 D0" (MOVE), "D0 K1 D0" (ADD).</summary>
        private static string Operands(LsNode n)
        {
            // SetOperands reads this same layout back, so a dialog accepted without changes leaves
            // the node as it was.
            switch (n.Type)
            {
                case "WIRE": return "";
                case "CMP": return n.Src + " " + n.Cmd + " " + n.Src2;
                case "TON": case "TOF": case "CTU": return n.Addr + " " + n.Preset;
                case "MOVE": return n.Src + " " + n.Addr;
                case "ADD": return n.Src + " " + n.Src2 + " " + n.Addr;
                default: return n.Addr;
            }
        }

        private static bool SetOperands(LsNode n, string text)
        {
            // Splits on spaces and tabs and drops empty parts, so the part count must match
            // exactly: "T0 10" sets Addr T0 and Preset 10, while "D0>K0" is one part and fails for
            // CMP.
            var p = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            int preset;
            switch (n.Type)
            {
                case "WIRE": return true;
                case "CMP": if (p.Length != 3) return false; n.Src = p[0]; n.Cmd = p[1]; n.Src2 = p[2]; return true;
                case "TON": case "TOF": case "CTU":
                    // The node is written only after every check passes, so rejected text leaves
                    // it untouched.
                    if (p.Length != 2 || !int.TryParse(p[1], out preset)) return false;
                    n.Addr = p[0]; n.Preset = preset; return true;
                case "MOVE": if (p.Length != 2) return false; n.Src = p[0]; n.Addr = p[1]; return true;
                case "ADD": if (p.Length != 3) return false; n.Src = p[0]; n.Src2 = p[1]; n.Addr = p[2]; return true;
                default: if (p.Length != 1) return false; n.Addr = p[0]; return true;
            }
        }

        private static readonly char[] Separators = { ' ', '\t' };

        private LsNode SelectedNode()
        {
            if (_selR < 0) return null;
            var r = _project.Rungs[_selR];
            // _selB of -1 picks from the outputs; any index out of range yields null.
            if (_selB == -1) return _selNode >= 0 && _selNode < r.Outputs.Count ? r.Outputs[_selNode] : null;
            if (_selB >= r.Stages.Count || _selSpan < 0 || _selSpan >= r.Stages[_selB].Branches.Count) return null;
            var br = r.Stages[_selB].Branches[_selSpan];
            return _selNode >= 0 && _selNode < br.Count ? br[_selNode] : null;
        }

        private void EditNode()
        {
            var node = SelectedNode();
            // Wires have no operands to edit.
            if (node == null || node.Type == "WIRE") return;
            using (var f = new Form { Text = node.Type, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(260, 70),
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var txt = new TextBox { Text = Operands(node), Location = new Point(10, 10), Width = 240, Font = FUi };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(175, 38) };
                f.Controls.Add(txt); f.Controls.Add(ok); f.AcceptButton = ok;
                // Cancelling the dialog leaves the node untouched.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (!SetOperands(node, txt.Text)) { _message = "格式错误：" + txt.Text; UpdateStatus(); return; }
            }
            // SetOperands already changed the node in place; this Edit only rebuilds the view,
            // keeps the same rung selected and records the undo step.
            Edit(() => Full(_selR));
        }

        // ---------------- undo / redo ----------------

        private string Snapshot()
        {
            // The full project as JSON; Commit compares these strings to tell a real change from a
            // no-op.
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(LsProject)).WriteObject(ms, _fullProject);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private void Restore(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                _fullProject = (LsProject)new DataContractJsonSerializer(typeof(LsProject)).ReadObject(ms);
            _lastJson = json;
            // Node and branch indexes are dropped; the rung index is kept and RebuildView clamps
            // it.
            _selNode = _selSpan = -1;
            RebuildView();
            FillBlockCombo();
            Changed?.Invoke();
        }

        /// <summary>Pushes the state before this change; a change that altered nothing is not recorded.</summary>
        private void Commit()
        {
            string json = Snapshot();
            if (json == _lastJson) { UpdateStatus(); return; }
            // The state before the change goes on the undo list, and any new change empties the
            // redo list.
            _undo.Add(_lastJson);
            _redo.Clear();
            _lastJson = json;
            _message = null;
            FillBlockCombo();
            UpdateStatus();
            Changed?.Invoke();
        }

        public void Undo()
        {
            Step(_undo, _redo);
        }

        public void Redo()
        {
            Step(_redo, _undo);
        }

        /// <summary>Restores the newest snapshot of one history, keeping the current state in the other.</summary>
        private void Step(List<string> from, List<string> to)
        {
            // With undo [s0, s1] and current s2, Undo moves s2 to redo, restores s1 and leaves
            // undo as [s0]; Redo mirrors this.
            if (from.Count == 0) return;
            to.Add(_lastJson);
            string json = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            Restore(json);
        }

        // ---------------- layout, status and drawing ----------------

        private void UpdateStatus()
        {
            // The rung number shown is the view index, not the full-list index used in rung
            // titles.
            _lblStatus.Text = "回路 " + _project.Rungs.Count + (_selR >= 0 ? "  选中 R" + _selR : "") +
                "  撤销 " + _undo.Count + " / 重做 " + _redo.Count + (_running ? "  扫描 " + _scanCount : "");
            _lblMsg.Text = _message ?? "";
        }

        private static int StageWidth(LsStage st)
        {
            // The width of a stage's longest branch, at least one cell: branches of 3 and 1 nodes
            // give 270 pixels.
            return Math.Max(1, st.Branches.Count == 0 ? 1 : st.Branches.Max(b => b.Count)) * CellW;
        }

        private void UpdateCanvasSize()
        {
            _layout = new LayoutInfo();
            _cells.Clear();
            int y = 6;
            for (int r = 0; r < _project.Rungs.Count; r++)
            {
                var rung = _project.Rungs[r];
                // The row count is the larger of the output count and the tallest branch stack, at
                // least 1: two branches and three outputs give 3 rows and a height of 22 + 132 + 8
                // = 162.
                int rows = Math.Max(1, Math.Max(rung.Outputs.Count, rung.Stages.Count == 0 ? 1 : rung.Stages.Max(s => s.Branches.Count)));
                // Titles number rungs by full index plus one, so a filtered view keeps the
                // project's numbering.
                var rl = new RungLayout { Y = y, HeaderY = y, Cy = y + HeadH + RowH / 2, SpanRows = rows, N = r,
                    Title = "R" + (_fullMap[r] + 1) + (rung.Section != null ? "  [" + rung.Section + "]" : "") + (rung.Comment != null ? "  " + rung.Comment : "") };
                rl.H = HeadH + rows * RowH + 8;
                // The header cell is added first and is 4000 wide, so a click anywhere on the
                // title bar selects the whole rung.
                _cells.Add(new CellRef { R = r, B = -2, WholeRung = true, Rect = new Rectangle(0, y, 4000, HeadH) });
                int x = RailX + 10;
                for (int s = 0; s < rung.Stages.Count; s++)
                {
                    var st = rung.Stages[s];
                    // Branch b of a stage sits b rows below the rung's centre line, and node n
                    // sits n cells right of the stage start.
                    for (int b = 0; b < st.Branches.Count; b++)
                        for (int n = 0; n < st.Branches[b].Count; n++)
                            _cells.Add(new CellRef { R = r, B = s, Span = b, Node = n,
                                Rect = new Rectangle(x + n * CellW, rl.Cy - RowH / 2 + b * RowH, CellW, RowH) });
                    rl.Boxes.Add(new NodeBox { Index = s, X = x, W = StageWidth(st), IsStage = true, StackN = st.Branches.Count });
                    // Stages are separated by a 10-pixel wire gap.
                    x += StageWidth(st) + 10;
                }
                // Outputs start 20 pixels past the last stage and stack downward, one row each.
                rl.CardRight = x + 20;
                for (int o = 0; o < rung.Outputs.Count; o++)
                    _cells.Add(new CellRef { R = r, B = -1, Node = o, Rect = new Rectangle(rl.CardRight, rl.Cy - RowH / 2 + o * RowH, CellW + 20, RowH) });
                _layout.Rungs.Add(rl);
                _layout.W = Math.Max(_layout.W, rl.CardRight + CellW + 60);
                y += rl.H + 6;
            }
            _layout.H = y;
            _layout.RailR = _layout.W - 20;
            // The canvas is at least 600 by 300, so an empty project still shows a surface to
            // click.
            _canvas.Size = new Size(Math.Max(_layout.W, 600), Math.Max(y, 300));
        }

        private void Select(Point p)
        {
            // No hit clears the rung selection and resets the stage index to 0.
            var hit = _cells.LastOrDefault(c => c.Rect.Contains(p));
            _selR = hit != null ? hit.R : -1;
            _selB = hit != null ? hit.B : 0;
            _selSpan = hit != null ? hit.Span : -1;
            // A header hit selects the rung with no node.
            _selNode = hit != null && !hit.WholeRung ? hit.Node : -1;
            _selWholeRung = hit != null && hit.WholeRung;
            UpdateStatus();
            _canvas.Invalidate();
        }

        private bool Live(int r, string part)
        {
            double v;
            // Probe keys are the full rung index followed by the part, such as "4:1:0:2" for stage
            // 1, branch 0, node 2 of full rung 4; only a positive value counts as live.
            return _probes != null && _probes.TryGetValue(_fullMap[r] + ":" + part, out v) && v > 0;
        }

        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var wire = new Pen(CWire, 1.5f))
            using (var live = new Pen(CLive, 2f))
            using (var sel = new Pen(CAccent, 2f))
            {
                for (int r = 0; r < _layout.Rungs.Count; r++)
                {
                    var rl = _layout.Rungs[r];
                    var rung = _project.Rungs[r];
                    // The selected rung's title bar uses the active colour.
                    using (var head = new SolidBrush(r == _selR ? CHeadBgActive : CHeadBg))
                        g.FillRectangle(head, 0, rl.HeaderY, _canvas.Width, HeadH);
                    TextRenderer.DrawText(g, rl.Title, FTitle, new Point(6, rl.HeaderY + 3), CHeadText);
                    // Draws the left rail down the rung's full height, then a stub to where the
                    // first stage starts.
                    g.DrawLine(wire, RailX, rl.Y + HeadH, RailX, rl.Y + rl.H - 4);
                    int x = RailX;
                    g.DrawLine(wire, RailX, rl.Cy, RailX + 10, rl.Cy);
                    foreach (var box in rl.Boxes)
                    {
                        var st = rung.Stages[box.Index];
                        int bottom = rl.Cy + (box.StackN - 1) * RowH;
                        // Vertical joins on both sides of a stage are drawn only when it has
                        // parallel branches.
                        if (box.StackN > 1)
                        {
                            g.DrawLine(wire, box.X, rl.Cy, box.X, bottom);
                            g.DrawLine(wire, box.X + box.W, rl.Cy, box.X + box.W, bottom);
                        }
                        for (int b = 0; b < st.Branches.Count; b++)
                        {
                            int cy = rl.Cy + b * RowH;
                            int end = box.X + st.Branches[b].Count * CellW;
                            // Branches shorter than the stage are padded with wire out to its
                            // right edge, so all rows rejoin.
                            g.DrawLine(wire, end, cy, box.X + box.W, cy);
                            for (int n = 0; n < st.Branches[b].Count; n++)
                            {
                                var cell = new Rectangle(box.X + n * CellW, cy - RowH / 2, CellW, RowH);
                                // A node drawn with the live pen also gets its symbol in the live
                                // colour.
                                DrawNode(g, st.Branches[b][n], cell, Live(r, box.Index + ":" + b + ":" + n) ? live : wire);
                                if (r == _selR && _selB == box.Index && _selSpan == b && _selNode == n) g.DrawRectangle(sel, Rectangle.Inflate(cell, -2, -2));
                            }
                        }
                        g.DrawLine(wire, box.X + box.W, rl.Cy, box.X + box.W + 10, rl.Cy);
                        x = box.X + box.W + 10;
                    }
                    // Draws wire from the last stage to the outputs, then a vertical join when
                    // there are several outputs.
                    g.DrawLine(wire, x, rl.Cy, rl.CardRight, rl.Cy);
                    if (rung.Outputs.Count > 1) g.DrawLine(wire, rl.CardRight, rl.Cy, rl.CardRight, rl.Cy + (rung.Outputs.Count - 1) * RowH);
                    for (int o = 0; o < rung.Outputs.Count; o++)
                    {
                        var cell = new Rectangle(rl.CardRight, rl.Cy - RowH / 2 + o * RowH, CellW + 20, RowH);
                        // Output probes use "o:0:" followed by the output index.
                        DrawNode(g, rung.Outputs[o], cell, Live(r, "o:0:" + o) ? live : wire);
                        if (r == _selR && _selB == -1 && _selNode == o) g.DrawRectangle(sel, Rectangle.Inflate(cell, -2, -2));
                    }
                }
            }
        }

        private static void DrawNode(Graphics g, LsNode n, Rectangle c, Pen pen)
        {
            int cy = c.Y + c.Height / 2, mx = c.X + c.Width / 2;
            // Symbols use CSym when the pen has the plain wire colour, and the live colour
            // otherwise.
            using (var sym = new Pen(pen.Color == CWire ? CSym : pen.Color, 2f))
            {
                switch (n.Type)
                {
                    case "WIRE":
                        g.DrawLine(pen, c.X, cy, c.Right, cy);
                        // Wires and boxes return early; contacts and coils fall through to draw
                        // their address along the cell's top edge.
                        return;
                    case "NO": case "NC": case "RTRIG": case "FTRIG":
                        g.DrawLine(pen, c.X, cy, mx - 8, cy);
                        g.DrawLine(pen, mx + 8, cy, c.Right, cy);
                        g.DrawLine(sym, mx - 8, cy - 9, mx - 8, cy + 9);
                        g.DrawLine(sym, mx + 8, cy - 9, mx + 8, cy + 9);
                        // The NC contact adds a diagonal through the symbol.
                        if (n.Type == "NC") g.DrawLine(sym, mx - 10, cy + 9, mx + 10, cy - 9);
                        if (n.Type == "RTRIG" || n.Type == "FTRIG")
                            TextRenderer.DrawText(g, n.Type == "RTRIG" ? "↑" : "↓", FSub, new Rectangle(mx - 8, cy - 9, 16, 18), CLabel);
                        break;
                    case "COIL": case "SET": case "RST":
                        g.DrawLine(pen, c.X, cy, mx - 10, cy);
                        g.DrawArc(sym, mx - 12, cy - 10, 12, 20, 100, 160);
                        g.DrawArc(sym, mx, cy - 10, 12, 20, -80, 160);
                        // SET and RST show their first letter between the coil arcs.
                        if (n.Type != "COIL") TextRenderer.DrawText(g, n.Type.Substring(0, 1), FChip, new Rectangle(mx - 8, cy - 8, 16, 16), CAccent);
                        break;
                    default:
                        g.DrawLine(pen, c.X, cy, c.X + 8, cy);
                        var box = new Rectangle(c.X + 8, c.Y + 6, c.Width - 16, c.Height - 12);
                        g.DrawRectangle(sym, box);
                        // Boxes print their operands inside; CMP reads as one expression such as
                        // D0>K0.
                        using (var text = new SolidBrush(CLabel)) g.DrawString(n.Type == "CMP" ? n.Src + n.Cmd + n.Src2 : n.Type + " " + Operands(n), FAddr2, text, box, AddrFmt);
                        return;
                }
            }
            g.DrawString(n.Addr ?? "", FAddr2, Brushes.DimGray, new Rectangle(c.X, c.Y, c.Width, 14), AddrFmt);
        }
    }
}
