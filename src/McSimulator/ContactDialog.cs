/*
 * Shows a fixed-size dialog with a title, a subtitle, a custom-painted card of contact lines, and
 * copy and close buttons. When the form loads, the card's labels are collected in the order of the
 * digits in their Name, widened to fit the card, given a measured height and stacked from top to
 * bottom. The copy button collects the same ordered labels and puts their text on the clipboard,
 * one line each, so the copied order matches the on-screen order.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.McSimulator {
    internal sealed class ContactDialog : Form {
        private System.ComponentModel.IContainer components = null;
        private Label _lblTitle;
        private Label _lblSub;
        private Panel _card;
        private Label _lblHead;
        private Label _contact1;
        private Label _contact2;
        private Label _contact3;
        private Button _btnCopy;
        private Button _btnClose;

        public ContactDialog() {
            InitializeComponent();
            // Layout waits for Load so that the widths are taken from the card's client size at
            // the moment the dialog is shown.
            Load += delegate { BuildDocument(); };
            _card.Paint += Card_Paint;
        }

        private void Card_Paint(object sender, PaintEventArgs e) {
            ZenrelinUi.PaintCard(e.Graphics, _card.ClientRectangle, DisplayRectangle);
        }

        private void BuildDocument() {
            var lines = Lines();
            int width = _card.ClientSize.Width - ZenrelinUi.Scale(72, DisplayRectangle);
            int x = ZenrelinUi.Scale(28, DisplayRectangle);
            int top = ZenrelinUi.Scale(24, DisplayRectangle);
            for (int i = 0; i < lines.Count; i++) {
                var lbl = lines[i];
                lbl.Width = width;
                // The label's designer height of 24 acts as a floor, and the label grows only when
                // the wrapped text needs more room.
                lbl.Height = Math.Max(lbl.Height, MeasureText(lbl.Text, lbl.Font, width));
                lbl.TextAlign = ContentAlignment.TopLeft;
                lbl.Location = new Point(x, top);
                // Each following label starts below the previous one, with a scaled gap of 10.
                top += lbl.Height + ZenrelinUi.Scale(10, DisplayRectangle);
            }
        }

        private System.Collections.Generic.List<Label> Lines() {
            var labels = new System.Collections.Generic.List<Label>();
            labels.Add(_lblHead);
            labels.Add(_contact1);
            if (_contact2 != null) labels.Add(_contact2);
            labels.Add(_contact3);
            // The heading's Name "lblHead" has no digits and so gets key 0, while line1 to line3
            // get keys 1 to 3, so the heading always comes first.
            labels.Sort(delegate (Label a, Label b) {
                return LineNo(a.Name).CompareTo(LineNo(b.Name));
            });
            return labels;
        }

        /// <summary>
        /// Joins every digit in the name, so "a1b2" gives 12; no digits, or a number too large for
        /// int, gives 0.
        /// </summary>
        private static int LineNo(string name) {
            string digits = new string(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(name, char.IsDigit)));
            int n;
            return int.TryParse(digits, out n) ? n : 0;
        }

        /// <summary>
        /// Measures on a throwaway 1x1 bitmap, wrapping at the given width, and rounds up to whole
        /// pixels so the last line is not clipped.
        /// </summary>
        private static int MeasureText(string text, Font font, int width) {
            using (var bmp = new Bitmap(1, 1)) using (var g = Graphics.FromImage(bmp)) {
                return (int)Math.Ceiling(g.MeasureString(text, font,
                    width, ZenrelinUi.WrapFormat).Height);
            }
        }

        private void BtnCopy_Click(object sender, EventArgs e) {
            var sb = new System.Text.StringBuilder();
            foreach (var lbl in Lines()) sb.AppendLine(lbl.Text);
            Clipboard.SetText(sb.ToString());
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Contact labels must keep Names that contain their line number, because Lines orders them
        /// by those Names. The close button is both the accept and the cancel button and returns
        /// OK.
        /// </summary>
        private void InitializeComponent() {
            this._lblTitle = new Label();
            this._lblSub = new Label();
            this._card = new Panel();
            this._lblHead = new Label();
            this._contact1 = new Label();
            this._contact2 = new Label();
            this._contact3 = new Label();
            this._btnCopy = new Button();
            this._btnClose = new Button();
            this.SuspendLayout();

            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "联系与反馈";
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = true;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(ZenrelinUi.Scale(480, DisplayRectangle),
                                  ZenrelinUi.Scale(420, DisplayRectangle));
            BackColor = ZenrelinUi.Rgb(230, 230, 235);
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

            _lblTitle.Text = "联系与反馈";
            _lblTitle.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                           ZenrelinUi.Scale(24, DisplayRectangle));
            _lblTitle.ForeColor = ZenrelinUi.Rgb(30, 30, 30);
            _lblTitle.Font = new Font(Font.FontFamily,
                ZenrelinUi.Scale(16, DisplayRectangle), FontStyle.Bold);
            _lblTitle.AutoSize = true;

            _lblSub.Text = "使用渠道与邮箱反馈";
            _lblSub.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                         ZenrelinUi.Scale(52, DisplayRectangle));
            _lblSub.ForeColor = ZenrelinUi.Rgb(120, 120, 120);
            _lblSub.AutoSize = true;

            _card.Location = new Point(ZenrelinUi.Scale(32, DisplayRectangle),
                                       ZenrelinUi.Scale(84, DisplayRectangle));
            _card.Size = new Size(
                ZenrelinUi.Scale(416, DisplayRectangle),
                ZenrelinUi.Scale(252, DisplayRectangle));
            _card.BackColor = Color.Transparent;

            _lblHead.AutoSize = false;
            _lblHead.Text = "使用时的渠道：研究所，代理商，网络";
            _lblHead.ForeColor = ZenrelinUi.Rgb(30, 30, 30);
            _lblHead.Font = new Font(Font.FontFamily,
                ZenrelinUi.Scale(13, DisplayRectangle), FontStyle.Bold);
            _lblHead.TextAlign = ContentAlignment.TopLeft;
            _lblHead.Name = "lblHead";
            _lblHead.Height = ZenrelinUi.Scale(24, DisplayRectangle);

            _contact1.AutoSize = false;
            _contact1.Text = "网络: CSDN: example_user";
            _contact1.ForeColor = ZenrelinUi.Rgb(50, 50, 50);
            _contact1.Font = ZenrelinUi.DefaultText(DisplayRectangle);
            _contact1.TextAlign = ContentAlignment.TopLeft;
            _contact1.Name = "line1";
            _contact1.Height = ZenrelinUi.Scale(24, DisplayRectangle);

            _contact2 = new Label {
                Text = "研究所：QQ: 10000000  电话: 13800000000",
                ForeColor = ZenrelinUi.Rgb(50, 50, 50),
                Font = ZenrelinUi.DefaultText(DisplayRectangle),
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                Name = "line2",
                Height = ZenrelinUi.Scale(24, DisplayRectangle)
            };

            _contact3.AutoSize = false;
            _contact3.Text = "代理商：示例代理 QQ 10000001  电话 13800000001";
            _contact3.ForeColor = ZenrelinUi.Rgb(50, 50, 50);
            _contact3.Font = ZenrelinUi.DefaultText(DisplayRectangle);
            _contact3.TextAlign = ContentAlignment.TopLeft;
            _contact3.Name = "line3";
            _contact3.Height = ZenrelinUi.Scale(24, DisplayRectangle);

            _btnCopy.Text = "复制内容";
            _btnCopy.Size = new Size(ZenrelinUi.Scale(100, DisplayRectangle),
                                     ZenrelinUi.Scale(30, DisplayRectangle));
            _btnCopy.Location = new Point(ZenrelinUi.Scale(196, DisplayRectangle),
                                          ZenrelinUi.Scale(364, DisplayRectangle));
            ZenrelinUi.StyleNeutralButton(_btnCopy);
            _btnCopy.Click += new EventHandler(this.BtnCopy_Click);

            _btnClose.Text = "关闭";
            _btnClose.Size = _btnCopy.Size;
            _btnClose.Location = new Point(ZenrelinUi.Scale(306, DisplayRectangle),
                                           ZenrelinUi.Scale(364, DisplayRectangle));
            ZenrelinUi.StylePrimaryButton(_btnClose);
            _btnClose.DialogResult = DialogResult.OK;

            Controls.Add(_lblTitle);
            Controls.Add(_lblSub);
            Controls.Add(_card);
            _card.Controls.Add(_lblHead);
            _card.Controls.Add(_contact1);
            _card.Controls.Add(_contact2);
            _card.Controls.Add(_contact3);
            Controls.Add(_btnCopy);
            Controls.Add(_btnClose);
            AcceptButton = _btnClose;
            CancelButton = _btnClose;
            Name = "ContactDialog";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
