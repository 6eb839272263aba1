/*
 * Shared look of the dialogs (ContactDialog, ImportReportDialog): design-unit sizes, the grey-blue
 * palette, the default text font, the white card behind the content and the two button styles.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace zenrelin.McSimulator
{
    internal static class ZenrelinUi
    {
        /// <summary>Wraps words and cuts at whole lines when text is measured.</summary>
        public static readonly StringFormat WrapFormat = new StringFormat(StringFormatFlags.LineLimit);

        /// <summary>
        /// Sizes are given in 96-dpi design units; the dialogs scale with AutoScaleMode.Dpi, so
        /// the value passes through unchanged for any display rectangle.
        /// </summary>
        public static int Scale(int value, Rectangle display)
        {
            return value;
        }

        public static Color Rgb(int r, int g, int b)
        {
            return Color.FromArgb(r, g, b);
        }

        public static Font DefaultText(Rectangle display)
        {
            return Ui.Normal;
        }

        /// <summary>A white rounded card with a thin border, inset by one pixel.</summary>
        public static void PaintCard(Graphics g, Rectangle rect, Rectangle display)
        {
            int radius = Scale(10, display);
            var r = new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath())
            using (var fill = new SolidBrush(Color.White))
            using (var pen = new Pen(Rgb(215, 215, 222)))
            {
                path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
                path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
                path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
        }

        public static void StyleNeutralButton(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.White;
            b.ForeColor = Rgb(30, 30, 30);
            b.FlatAppearance.BorderColor = Rgb(200, 200, 206);
        }

        public static void StylePrimaryButton(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Ui.Primary;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = Ui.Primary;
        }
    }
}
