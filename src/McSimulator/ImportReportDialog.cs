/*
 * Shows the result of one point table import as a two-column list grouped into summary, diagnosis,
 * point completeness and element types, with advice text in a read-only box below. The constructor
 * that takes data fills the subtitle, the list and the advice from an ImportReportData. Each value
 * is split into lines, and each line becomes its own list row, with the field name shown only on
 * the first row. Copy flattens the row values, the diagnosis group's first line and the advice
 * into one clipboard string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.McSimulator {
    internal sealed class ImportReportDialog : Form {
        private readonly ImportReportData _data;
        private System.ComponentModel.IContainer components = null;
        private Label _lblTitle;
        private Label _lblSub;
        private ListView _list;
        private ColumnHeader _colName;
        private ColumnHeader _colValue;
        private Label _lblDiag;
        private TextBox _txtDiag;
        private Button _btnCopy;
        private Button _btnClose;

        public ImportReportDialog() {
            InitializeComponent();
        }

        public ImportReportDialog(ImportReportData data) {
            _data = data;
            InitializeComponent();
            // With null data no groups or rows are created, but the buttons are still bound, so a
            // copy yields only the advice heading.
            if (_data != null) {
                // Keeps the text after the last backslash, so a path of "C:\io\points.csv" shows
                // "points.csv", and a null path shows an empty string.
                _lblSub.Text = (_data.CsvPath ?? "").Split('\\').LastOrDefault() ?? "";
                BuildList();
                _txtDiag.Text = _data.Diagnostics ?? "";
            }
            BindEvents();
        }

        private void BindEvents() {
            _btnCopy.Click += BtnCopy_Click;
            _btnClose.Click += (s, e) => Close();
        }

        private void BuildList() {
            // Only the diagnosis group is tagged "ok", and BuildPlainFromList uses that tag to
            // copy the group's first line a second time.
            var grpSummary = _list.Groups.Add("摘要", "摘要");
            grpSummary.Tag = "normal";

            var grpDiag = _list.Groups.Add("诊断结果", "诊断结果");
            grpDiag.Tag = "ok";

            var grpPoints = _list.Groups.Add("点位完整度", "点位完整度");
            grpPoints.Tag = "normal";

            var grpTypes = _list.Groups.Add("元件类型", "元件类型");
            grpTypes.Tag = "normal";

            // 440 minus 36 gives 404, which matches the width of the value column.
            int innerW = ZenrelinUi.Scale(440, this.DisplayRectangle) - ZenrelinUi.Scale(36, this.DisplayRectangle);

            AddRow(grpSummary, "状态", _data.Status ?? "", innerW);
            AddRow(grpSummary, "说明", _data.Summary ?? "", innerW);

            // The detail row is added only when it has text, while every other field always gets
            // at least one row, even when its value is empty.
            AddRow(grpDiag, "诊断结果", _data.GetDiagnosisLine(), innerW);
            if (!string.IsNullOrEmpty(_data.DiagnosisDetail))
                AddRow(grpDiag, "诊断详情", _data.DiagnosisDetail, innerW);

            AddRow(grpPoints, "X缺失行数", _data.MissingX.ToString(System.Globalization.CultureInfo.InvariantCulture), innerW);
            AddRow(grpPoints, "Y缺失行数", _data.MissingY.ToString(System.Globalization.CultureInfo.InvariantCulture), innerW);

            // Combines the row count with the supported and unsupported values, using "-" in place
            // of a null value.
            AddRow(grpTypes, "行数", _data.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "　●　支持的 " + (_data.Supported ?? "-") +
                "　●　未支持的 " + (_data.Unsupported ?? "-"), innerW);
            AddRow(grpTypes, "类型统计", _data.TypeStats ?? "", innerW);
            AddRow(grpTypes, "未支持类型", _data.UnsupportedTypes ?? "", innerW);
            AddRow(grpTypes, "变更", _data.Changes ?? "", innerW);
        }

        /// <summary>
        /// Continuation rows show a blank name but keep the field name in Tag. Every row gets a
        /// second subitem, which BuildPlainFromList reads at index 1.
        /// </summary>
        private void AddRow(ListViewGroup grp, string name, string value, int innerW) {
            var wrapped = Wrap(value, innerW);
            bool first = true;
            foreach (var line in wrapped) {
                var it = new ListViewItem(first ? name : string.Empty);
                first = false;
                it.SubItems.Add(line);
                it.Tag = name;
                it.Group = grp;
                _list.Items.Add(it);
            }
        }

        /// <summary>
        /// TextBox.Lines splits the text at line-break characters. Null or empty text gives a
        /// single empty line, so AddRow always adds a row.
        /// </summary>
        private List<string> Wrap(string text, int innerW) {
            var res = new List<string>();
            if (!string.IsNullOrEmpty(text)) {
                var tb = new TextBox {
                    Width = innerW,
                    MaximumSize = new Size(innerW, 0),
                    Font = ZenrelinUi.DefaultText(this.DisplayRectangle),
                    Multiline = true,
                    WordWrap = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None
                };
                tb.Text = text;
                res.AddRange(tb.Lines);
                tb.Dispose();
            } else res.Add(string.Empty);
            return res;
        }

        private void BtnCopy_Click(object sender, EventArgs e) {
            Clipboard.SetText(BuildPlainFromList());
        }

        /// <summary>
        /// All row values are joined on one line with four spaces and the names are dropped. For
        /// example, rows "OK" and "done" give "OK    done", followed by the diagnosis line, the
        /// heading and the advice. The "ok" group always holds the diagnosis row whenever groups
        /// exist, so Items[0] is present.
        /// </summary>
        private string BuildPlainFromList() {
            var sb = new StringBuilder();
            foreach (ListViewItem it in _list.Items) {
                if (sb.Length > 0) sb.Append("    ");
                sb.Append(it.SubItems[1].Text);
            }
            foreach (ListViewGroup grp in _list.Groups) {
                if (grp.Tag as string == "ok") sb.AppendLine().Append(grp.Items[0].SubItems[1].Text);
            }
            sb.AppendLine().AppendLine("诊断与建议：");
            sb.Append(_txtDiag.Text);
            return sb.ToString();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The close button is both the accept and the cancel button, and its click handler, bound
        /// in BindEvents, closes the form.
        /// </summary>
        private void InitializeComponent() {
            this._lblTitle = new Label();
            this._lblSub = new Label();
            this._list = new ListView();
            this._colName = new ColumnHeader();
            this._colValue = new ColumnHeader();
            this._lblDiag = new Label();
            this._txtDiag = new TextBox();
            this._btnCopy = new Button();
            this._btnClose = new Button();
            this.SuspendLayout();

            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "导入报告";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(ZenrelinUi.Scale(600, DisplayRectangle),
                                  ZenrelinUi.Scale(600, DisplayRectangle));
            BackColor = ZenrelinUi.Rgb(230, 230, 235);
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

            _lblTitle.Text = "导入报告";
            _lblTitle.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                           ZenrelinUi.Scale(24, DisplayRectangle));
            _lblTitle.ForeColor = ZenrelinUi.Rgb(30, 30, 30);
            _lblTitle.Font = new Font(Font.FontFamily,
                ZenrelinUi.Scale(16, DisplayRectangle), FontStyle.Bold);
            _lblTitle.AutoSize = true;

            _lblSub.Text = "";
            _lblSub.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                         ZenrelinUi.Scale(52, DisplayRectangle));
            _lblSub.ForeColor = ZenrelinUi.Rgb(120, 120, 120);
            _lblSub.AutoSize = true;

            _colName.Text = "项目";
            _colName.Width = ZenrelinUi.Scale(110, DisplayRectangle);
            _colValue.Text = "内容";
            _colValue.Width = ZenrelinUi.Scale(404, DisplayRectangle);

            _list.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                       ZenrelinUi.Scale(84, DisplayRectangle));
            _list.Size = new Size(ZenrelinUi.Scale(536, DisplayRectangle),
                                  ZenrelinUi.Scale(300, DisplayRectangle));
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.GridLines = false;
            _list.MultiSelect = false;
            _list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _list.Font = ZenrelinUi.DefaultText(DisplayRectangle);
            _list.Columns.AddRange(new ColumnHeader[] { _colName, _colValue });

            _lblDiag.Text = "诊断与建议：";
            _lblDiag.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                          ZenrelinUi.Scale(396, DisplayRectangle));
            _lblDiag.ForeColor = ZenrelinUi.Rgb(30, 30, 30);
            _lblDiag.AutoSize = true;

            _txtDiag.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                          ZenrelinUi.Scale(420, DisplayRectangle));
            _txtDiag.Size = new Size(ZenrelinUi.Scale(536, DisplayRectangle),
                                     ZenrelinUi.Scale(120, DisplayRectangle));
            _txtDiag.Multiline = true;
            _txtDiag.ReadOnly = true;
            _txtDiag.ScrollBars = ScrollBars.Vertical;
            _txtDiag.BackColor = Color.White;
            _txtDiag.Font = ZenrelinUi.DefaultText(DisplayRectangle);

            _btnCopy.Text = "复制内容";
            _btnCopy.Size = new Size(ZenrelinUi.Scale(100, DisplayRectangle),
                                     ZenrelinUi.Scale(30, DisplayRectangle));
            _btnCopy.Location = new Point(ZenrelinUi.Scale(358, DisplayRectangle),
                                          ZenrelinUi.Scale(556, DisplayRectangle));
            ZenrelinUi.StyleNeutralButton(_btnCopy);

            _btnClose.Text = "关闭";
            _btnClose.Size = _btnCopy.Size;
            _btnClose.Location = new Point(ZenrelinUi.Scale(468, DisplayRectangle),
                                           ZenrelinUi.Scale(556, DisplayRectangle));
            ZenrelinUi.StylePrimaryButton(_btnClose);

            Controls.Add(_lblTitle);
            Controls.Add(_lblSub);
            Controls.Add(_list);
            Controls.Add(_lblDiag);
            Controls.Add(_txtDiag);
            Controls.Add(_btnCopy);
            Controls.Add(_btnClose);
            AcceptButton = _btnClose;
            CancelButton = _btnClose;
            Name = "ImportReportDialog";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
