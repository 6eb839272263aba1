/*
 * Builds each ladder-editor toolbar icon as a fresh 30×30 bitmap and draws onto it with GDI+,
 * returning it to the caller, who owns it. Colors, fonts and a centered string format are shared
 * statics reused by every icon, while pens and brushes are made per call. Text-only icons go
 * through Glyph, which centers a string over the whole square. Contact, coil and function-box
 * icons run a wire at y=15 out to both edges, so neighbouring icons line up into one rung.
 */
using System.Drawing;

namespace zenrelin.McSimulator
{
    /// <summary>
    /// 梯形图工具栏图标（30×30：灰连线 #465262 1.5px + 彩色字母 + 触点竖线 / 比较符 / 函数框带端线）。
    /// </summary>
    internal static class LadderIcons
    {
        /// <summary>
        /// Gray is for wires and plain glyphs; green and red mark the rising and falling edge
        /// contacts, and blue marks set/reset coils and box symbols.
        /// </summary>
        static readonly Color Line = Color.FromArgb(70, 82, 98);
        static readonly Color Green = Color.FromArgb(46, 161, 94);
        static readonly Color Red = Color.FromArgb(206, 74, 62);
        static readonly Color Blue = Color.FromArgb(46, 110, 220);
        /// <summary>
        /// The fonts are created once and kept for the life of the process, so drawing calls never
        /// allocate or dispose them.
        /// </summary>
        static readonly Font FLetter = new Font("Segoe UI", 7f, FontStyle.Bold);
        static readonly Font FBox = new Font("Segoe UI", 6.5f, FontStyle.Bold);
        static readonly Font FOp = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        /// <summary>
        /// Centers text both ways inside whatever layout rectangle is passed to DrawString, whether
        /// the full square, the gap between contact bars or the coil circle.
        /// </summary>
        static readonly StringFormat FCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        /// <summary>
        /// Every icon starts here; a Bitmap built from a width and height alone is 32bpp ARGB and
        /// fully transparent, so only the drawn strokes show.
        /// </summary>
        static Bitmap New() { return new Bitmap(30, 30); }
        /// <summary>
        /// Returns a new Pen on each call, so callers wrap it in using to release the GDI handle.
        /// </summary>
        static Pen Pen(Color c, float w) { return new Pen(c, w); }

        // ---- 行/列级 ----
        public static Bitmap AddRung() { var b = New(); Glyph(b, FLetter, "+", Line); return b; }   // 在末行后插入新梯级
        public static Bitmap DeleteRung() { var b = New(); Glyph(b, FLetter, "-", Line); return b; } // 删除梯级
        /// <summary>
        /// DeleteItem and DelRow draw the same gray X.
        /// </summary>
        public static Bitmap DeleteItem() { var b = New(); Glyph(b, FLetter, "X", Line); return b; } // 删减项
        public static Bitmap MoveUp() { var b = New(); Glyph(b, FLetter, "↑", Line); return b; }   // 向上移动
        public static Bitmap MoveDown() { var b = New(); Glyph(b, FLetter, "↓", Line); return b; }   // 向下移动
        public static Bitmap InsertNo() { var b = New(); Glyph(b, FLetter, "H", Line); return b; }   // 写入常开
        public static Bitmap InsertNc() { var b = New(); Glyph(b, FLetter, "F", Line); return b; }   // 写入常闭

        // ---- 分支（并联）----
        public static Bitmap BranchOpen()
        {
            // 上下两条平行灰线
            var b = New();
            // Draws two lines at y=7 and y=22 spanning x 4–28, each as two segments meeting at
            // x=16, so they read as one continuous line.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 16, 7, 28, 7); g.DrawLine(p, 16, 22, 28, 22); g.DrawLine(p, 4, 7, 16, 7); g.DrawLine(p, 4, 22, 16, 22); }
            return b;
        }

        /// <summary>
        /// Draws a small plus in the bottom-right corner, centered at (24,24) with 6-pixel arms and
        /// a thinner 1.2 pen.
        /// </summary>
        static void SmallPlus(Bitmap b)
        {
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.2f)) { g.DrawLine(p, 24, 21, 24, 27); g.DrawLine(p, 21, 24, 27, 24); }
        }

        /// <summary>
        /// InsCol, InsRowDown and InsRowUp return identical images.
        /// </summary>
        public static Bitmap InsCol() { var b = New(); SmallPlus(b); return b; }                 // 列插入
        public static Bitmap InsRowDown() { var b = New(); SmallPlus(b); return b; }            // 下方插入行
        public static Bitmap InsRowUp() { var b = New(); SmallPlus(b); return b; }              // 上方插入行
        public static Bitmap DelRow() { var b = New(); Glyph(b, FLetter, "X", Line); return b; }             // 删除行

        /// <summary>
        /// Bars at x=11 and x=19 leave an 8-pixel gap, where the edge contacts place their letter
        /// and the NC contact its slash; the wires end exactly on these x values.
        /// </summary>
        static void ContactBars(Graphics g, Pen p)
        {
            // 仅两侧竖线
            g.DrawLine(p, 11, 8, 11, 22); g.DrawLine(p, 19, 8, 19, 22);
        }

        public static Bitmap ContactNo()
        {
            var b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 0, 15, 11, 15); ContactBars(g, p); g.DrawLine(p, 19, 15, 30, 15); }
            return b;
        }

        public static Bitmap ContactNc()
        {
            var b = New();
            // The diagonal from (8,22) to (22,8) crosses both bars and extends 3 pixels past each.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 0, 15, 11, 15); ContactBars(g, p); g.DrawLine(p, 19, 15, 30, 15); g.DrawLine(p, 8, 22, 22, 8); }
            return b;
        }

        public static Bitmap Coil()
        {
            // 左灰线 0-10 → 圆圈 → 右灰线 20-30，垂直中线 15
            var b = New();
            // The circle's bounds are x 11–23 and y 9–21, centered at (17,15); the left wire stops
            // at 10, one pixel short of it, and the right wire starts at 20, inside the circle.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 0, 15, 10, 15); g.DrawEllipse(p, 11, 9, 12, 12); g.DrawLine(p, 20, 15, 30, 15); }
            return b;
        }

        /// <summary>
        /// Uses the same y=15 height as the contact and coil wires.
        /// </summary>
        public static Bitmap HLine() { var b = New(); using (Graphics g = Graphics.FromImage(b)) using (Pen p = Pen(Line, 1.5f)) g.DrawLine(p, 0, 15, 30, 15); return b; }

        public static Bitmap ExtendRight()
        {
            // 行尾右侧扩展（水平中线带向右箭头）
            var b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 0, 15, 30, 15); g.DrawLine(p, 24, 11, 28, 15); g.DrawLine(p, 24, 19, 28, 15); }
            return b;
        }

        public static Bitmap DownLinkLeft()
        {
            // 左母线下行连线：母线竖线 + 水平中线
            var b = New();
            // Draws a bus bar at x=2 from y=3 to 27, with a stub out to x=14 at mid-height.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 2, 3, 2, 27); g.DrawLine(p, 2, 15, 14, 15); }
            return b;
        }

        public static Bitmap DelDownLink()
        {
            // 删除下行连线：仅保留母线
            var b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f)) { g.DrawLine(p, 2, 3, 2, 27); }
            return b;
        }

        // ---- 触点 / 线圈 ----
        static void Glyph(Bitmap b, Font f, string text, Color c)
        {
            // Opens its own Graphics, so it works on a blank bitmap and also on one already drawn
            // on, as Compare and the text icons need.
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush br = new SolidBrush(c)) g.DrawString(text, f, br, new RectangleF(0, 0, 30, 30), FCenter);
        }

        public static Bitmap ContactRTrig()
        {
            var b = New();
            // Same geometry as ContactNo, but pen and brush are green and a P fills the 7×12
            // rectangle between the bars.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Green, 1.5f)) { g.DrawLine(p, 0, 15, 11, 15); ContactBars(g, p); using (SolidBrush s = new SolidBrush(Green)) g.DrawString("P", FLetter, s, new RectangleF(12, 9, 7, 12), FCenter); g.DrawLine(p, 19, 15, 30, 15); }
            return b;
        }
        public static Bitmap ContactFTrig()
        {
            var b = New();
            // Mirror of ContactRTrig in red with N.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Red, 1.5f)) { g.DrawLine(p, 0, 15, 11, 15); ContactBars(g, p); using (SolidBrush s = new SolidBrush(Red)) g.DrawString("N", FLetter, s, new RectangleF(12, 9, 7, 12), FCenter); g.DrawLine(p, 19, 15, 30, 15); }
            return b;
        }
        /// <summary>
        /// Draws only the '@' glyph in gray, with no line geometry.
        /// </summary>
        public static Bitmap Wire() { var b = New(); Glyph(b, FLetter, "@", Line); return b; }

        // ---- 运算 / 比较 ----
        /// <summary>将比较/运算符渲染为文字图标，比较符按类型分色。</summary>
        public static Bitmap Compare(string op)
        {
            // The match is exact and case-sensitive: "=" and "<>" are orange, "<" and "<=" blue,
            // ">" and ">=" purple, and anything else, such as "+" or " >" with a space, falls to
            // gray. For example, Compare(">=") gives a purple ">=".
            Color col = op == "=" ? Color.FromArgb(200, 120, 0)
                        : op == "<>" ? Color.FromArgb(200, 120, 0)
                        : op == "<" || op == "<=" ? Color.FromArgb(40, 80, 200)
                        : op == ">" || op == ">=" ? Color.FromArgb(170, 0, 190)
                        : Line;
            var b = New();
            Glyph(b, FLetter, op, col);
            return b;
        }

        // ---- 线圈类型 ----
        static void CoilShape(Graphics g, Pen p)
        {
            // 与工具栏『线圈』(Coil) 同款：直线 + 圆圈（左线 0→10 / 圆 11-23 / 右线 20→30，垂直中线 15）
            g.DrawLine(p, 0, 15, 10, 15);
            // Shares Coil's exact coordinates, so the typed coils sit on the same wire line as the
            // plain coil.
            g.DrawEllipse(p, 11, 9, 12, 12);
            g.DrawLine(p, 20, 15, 30, 15);
        }
        public static Bitmap CoilSet()
        {
            var b = New();
            // The letter is laid out in the circle's own bounding box (11,9,12,12), so it centers
            // inside the circle.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 1.5f)) { CoilShape(g, p); using (SolidBrush sb = new SolidBrush(Blue)) g.DrawString("S", FLetter, sb, new RectangleF(11, 9, 12, 12), FCenter); }
            return b;
        }
        public static Bitmap CoilRst()
        {
            var b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 1.5f)) { CoilShape(g, p); using (SolidBrush sb = new SolidBrush(Blue)) g.DrawString("R", FLetter, sb, new RectangleF(11, 9, 12, 12), FCenter); }
            return b;
        }

        // ---- 函数框 ----
        public static Bitmap Box(string label)
        {
            // 函数框：左线 0-10 → 运算框（灰边 2.5px）→ 右线 20-30，垂直中线 15（与线圈/触点一致）
            var b = New();
            using (Graphics g = Graphics.FromImage(b))
            {
                // The frame covers x 11–20 and y 3–27; the right wire starts at 20, on the frame's
                // edge. The pen is a wider, lighter gray than the wires.
                using (Pen p = Pen(Color.FromArgb(150, 158, 172), 2.5f))
                { g.DrawLine(p, 0, 15, 10, 15); g.DrawRectangle(p, 11, 3, 9, 24); g.DrawLine(p, 20, 15, 30, 15); }
                // 框内名称（5pt 字体）
                using (SolidBrush nb = new SolidBrush(Blue)) { using (Font fn = new Font("Segoe UI", 5f, FontStyle.Bold)) { g.DrawString(label, fn, nb, new RectangleF(11, 5, 9, 20), FCenter); } }
                // 顶部 EN 字母框
                Color c = Color.FromArgb(150, 158, 172), w = Color.FromArgb(255, 255, 255);
                // Filling white after the frame is drawn hides the frame's top edge at y=3 inside
                // the 7×7 tab; the outline is drawn after the fill so it stays visible.
                using (Pen ep = Pen(c, 1.4f)) { using (SolidBrush wb = new SolidBrush(w)) g.FillRectangle(wb, 14, 0, 7, 7); g.DrawRectangle(ep, 14, 0, 7, 7); }
                // The y of -0.5 nudges the 5.5pt text up by half a pixel inside the tab.
                using (SolidBrush eb = new SolidBrush(Color.FromArgb(0, 0, 200))) { using (Font fn = new Font("Segoe UI", 5.5f, FontStyle.Bold)) { g.DrawString("EN", fn, eb, new RectangleF(14, -0.5f, 7, 7), FCenter); } }
            }
            return b;
        }
        /// <summary>
        /// The frame sits at x 15–26, y 5–27, with no wires; it is shared by BoxArrow and BoxPlus.
        /// </summary>
        static void BoxFrame(Graphics g, Pen p) { g.DrawRectangle(p, 15, 5, 11, 22); }
        public static Bitmap BoxArrow()
        {
            var b = New();
            // A diagonal from (18,23) to (23,18) with two head strokes along the top and right
            // meeting at (23,18) forms an up-right arrow.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Color.FromArgb(46, 110, 220), 1.7f)) { BoxFrame(g, p); g.DrawLine(p, 18, 23, 23, 18); g.DrawLine(p, 20, 18, 23, 18); g.DrawLine(p, 23, 18, 23, 21); }
            return b;
        }
        public static Bitmap BoxPlus()
        {
            var b = New();
            // The plus is centered at (23,18), 4 pixels across each way.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Color.FromArgb(46, 110, 220), 1.7f)) { BoxFrame(g, p); g.DrawLine(p, 21, 18, 25, 18); g.DrawLine(p, 23, 16, 23, 20); }
            return b;
        }
    }
}
