/*
 * Declares the theme constants, editor state, child-control fields and nested layout records of a
 * partial Windows Forms user control; the other partial parts supply the behaviour. State splits
 * the full data from what is shown: _fullProject keeps every rung, _project is the current view,
 * and _fullMap turns a view rung index back into a full index. Selection is stored as indices plus
 * a whole-rung flag, and any extra cards go in _multiSel. Undo and redo keep serialized snapshot
 * strings, and _lastJson lets a repeated snapshot be recognised. The nested classes hold the pixel
 * geometry for each rung, its node boxes and its parallel spans, gathered under one LayoutInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace zenrelin.McSimulator
{
    /// <summary>梯形图可视化编辑器：回路排布与绘制、单击选中、双击编辑、右键菜单、
    /// 工具栏新建/改类型/增删支路与回路、上下移动回路、撤销/重做；仿真时按 Probe 高亮实时通断。</summary>
    internal sealed partial class LadderEditorControl : UserControl
    {
        #region 主题

        // 浅色调色板（浅灰底 + 灰色导线 + 绿色通电高亮）
        private static readonly Color CBg        = Color.FromArgb(0xF4, 0xF6, 0xF8);
        private static readonly Color CLine      = Color.FromArgb(0xE3, 0xE7, 0xEC);
        private static readonly Color CWire      = Color.FromArgb(170, 179, 191);   // 灰色电线
        private static readonly Color CLive      = Color.FromArgb(0x16, 0xA3, 0x4A);
        private static readonly Color CSym       = Color.FromArgb(0x4B, 0x55, 0x63);
        private static readonly Color CLabel     = Color.FromArgb(0x37, 0x41, 0x51);
        private static readonly Color CSub       = Color.FromArgb(0x8A, 0x94, 0xA2);
        private static readonly Color CNum       = Color.FromArgb(0x9A, 0xA3, 0xAF);  // 浅灰数值
        private static readonly Color CAccent    = Color.FromArgb(0x25, 0x63, 0xEB);  // 强调色
        private static readonly Color CWarn      = Color.FromArgb(0xB4, 0x53, 0x09);
        private static readonly Color CHeadBg    = Color.FromArgb(0xE9, 0xEC, 0xF0);
        private static readonly Color CHeadBgActive = Color.FromArgb(0xD8, 0xE7, 0xFC);
        private static readonly Color CHeadLine  = Color.FromArgb(0xD3, 0xD9, 0xE2);
        private static readonly Color CHeadText  = Color.FromArgb(0x2B, 0x34, 0x44);

        /// <summary>
        /// These fonts are static and shared by every instance of the control, so no instance may
        /// dispose them.
        /// </summary>
        private static readonly Font FAddr  = new Font("Yu Gothic UI", 9f,   FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FAddr2 = new Font("Yu Gothic UI", 7.5f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FLbl   = new Font("Yu Gothic UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FSub   = new Font("Yu Gothic UI", 8f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FNum   = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FUi    = new Font("Yu Gothic UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FTitle = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FChip  = new Font("Yu Gothic UI", 7.5f, FontStyle.Bold, GraphicsUnit.Point);   // 类型/序号角标
        /// <summary>
        /// Center centres text on both axes. AddrFmt also forbids wrapping and trims with an
        /// ellipsis, so a long address stays on one line and is cut off with "…" instead of
        /// spilling out of its box.
        /// </summary>
        private static readonly StringFormat Center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        private static readonly StringFormat AddrFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        /// <summary>
        /// StFmt anchors text at the top-left and keeps the same single-line, ellipsis-trimmed rule
        /// as AddrFmt.
        /// </summary>
        private static readonly StringFormat StFmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near,
            FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        #endregion

        #region 状态

        private LsProject _project;                       // 当前视图（整工程 或 单块段）
        private List<WatchItem> _watchItems;              // 监视表（外部变量来源）
        private List<LogicVar> _external;                 // 监视表里的软元件变量（外部变量）
        private PlcRuntime _runtime;                      // 逻辑运行时
        private Dictionary<string, double> _probes;       // 仿真模式高亮（上一次 tick 后的快照）
        private bool _monitoring;
        private bool _running;                            // 仿真运行中
        private long _scanCount;                          // PLC 当前扫描号
        private string _message;

        /// <summary>_fullProject 是完整回路区；_project 恒为"当前视图"（整工程 或 单块段）。_viewSec=null=整工程视图。</summary>
        private LsProject _fullProject;
        private List<LsRung> _allRungs;                   // _fullProject.Rungs 的引用快照
        private string _viewSec;                          // null=全部回路块；否则=当前块
        private ComboBox _cmbBlock;
        /// <summary>
        /// Example: if the current block holds the rungs at full indices 4, 5 and 6, _fullMap is
        /// {4, 5, 6}, so view rung 1 maps to full rung 5.
        /// </summary>
        private int[] _fullMap;                           // 视图回路索引 → 完整回路索引
        private bool _comboBusy;

        /// <summary>
        /// Starts at -1, outside any valid list index, so no rung is selected at first.
        /// </summary>
        private int _selR = -1;                           // 选中的回路
        private int _selB = 0;                            // 选中的段
        /// <summary>
        /// _selNode, _selSpan and _selSpanItem also start at -1, while _selB starts at 0.
        /// </summary>
        private int _selNode = -1;
        private int _selSpan = -1;
        private int _selSpanItem = -1;
        private bool _selWholeRung = false;
        private readonly HashSet<int> _folded = new HashSet<int>();             // 折叠的 rungIdx 集合（仅显示状态，不存盘）
        private readonly List<CellRef> _multiSel = new List<CellRef>();         // Ctrl/Shift 多选的卡片（任意数）

        // 撤销/重做：JSON 快照
        private readonly List<string> _undo = new List<string>();
        private readonly List<string> _redo = new List<string>();
        private string _lastJson;                         // 最近一份入栈的快照（去重用）

        #endregion

        #region 控件

        private IContainer components;
        private Panel _top;
        private Panel _sepTop1;
        private Panel _sepTop2;
        private Panel _sepBot1;
        private Panel _status;
        private Panel _work;
        private Panel _editor;
        private Panel _canvasHost;
        private Panel _canvas;
        private ToolTip _tips;
        private Button _btnNO;
        private Button _btnNC;
        private Button _btnRTrig;
        private Button _btnFTrig;
        private Button _btnWIRE;
        private Button _btnCmpGt;
        private Button _btnCmpEq;
        private Button _btnCOIL;
        private Button _btnSET;
        private Button _btnRST;
        private Button _btnTON;
        private Button _btnTOF;
        private Button _btnCTU;
        private Button _btnMOVE;
        private Button _btnADD;
        private Button _btnAddRung;
        private Button _btnAddStage;
        private Button _btnAddBranch;
        private Button _btnDelBranch;
        private Button _btnDelRung;
        private Button _btnUp;
        private Button _btnDown;
        private Button _btnDelete;
        private Label _lblStatus;
        private Label _lblMsg;

        /// <summary>
        /// The ordinal comparer matches keys by exact characters and case. The cache is static, so
        /// its bitmaps are shared by every instance and live for the rest of the process.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> IconCache =
            new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        #endregion

        #region 外部接口

        /// <summary>梯形图内容被编辑后触发。</summary>
        public event Action Changed;

        /// <summary>
        /// The child controls are built first and event handlers are wired after them, so the
        /// handlers attach to controls that already exist. Status text and canvas size are set
        /// before the block combo box is created last.
        /// </summary>
        public LadderEditorControl()
        {
            InitializeComponent();
            BindEvents();
            UpdateStatus();
            UpdateCanvasSize();
            CreateBlockCombo();                           // 回路块选择框
        }

        #endregion

        #region 布局数据

        /// <summary>
        /// One selectable card, addressed by the same indices as the single-selection fields,
        /// together with its on-screen rectangle. _multiSel holds these for Ctrl/Shift selection.
        /// </summary>
        private sealed class CellRef
        {
            public int R;
            public int B;
            public int Node;
            public int Span;
            public int SpanItem;
            public bool WholeRung;
            public Rectangle Rect;
        }

        /// <summary>
        /// Geometry of one parallel span: ForkX and JoinX are its two horizontal end points, Cy is
        /// its vertical centre, and Index is its position in the rung's span list.
        /// </summary>
        private sealed class SpanBox
        {
            public int Index;
            public int ForkX;
            public int JoinX;
            public int Cy;
        }

        /// <summary>
        /// X and W give the box's left edge and width, and Cx gives a horizontal centre. IsStage is
        /// a flag on the box, and StackN, StackB and StackTail carry its stack data.
        /// </summary>
        private sealed class NodeBox
        {
            public int Index;
            public int X;
            public int W;
            public bool IsStage;
            public int StackN;
            public int StackB;
            public bool StackTail;
            public int Cx;
        }

        /// <summary>
        /// Y and H bound the rung vertically, HeaderY places its header, and Cy is its main line.
        /// Boxes and Spans are readonly references only, so their lists can still be filled in
        /// place.
        /// </summary>
        private sealed class RungLayout
        {
            public int Y;
            public int H;
            public int Cy;
            public int N;
            public int HeaderY;
            public string Title;
            public bool BlockFirst;
            public int MainH;
            public int SpanRows;
            public bool IsSt;
            public int CardRight;
            public readonly List<NodeBox> Boxes = new List<NodeBox>();
            public readonly List<SpanBox> Spans = new List<SpanBox>();
        }

        /// <summary>
        /// Holds the whole drawing size (W by H), RailR, and one RungLayout entry per laid-out rung
        /// in Rungs.
        /// </summary>
        private sealed class LayoutInfo
        {
            public int W;
            public int H;
            public int RailR;
            public readonly List<RungLayout> Rungs = new List<RungLayout>();
        }

        #endregion
    }
}
