/*
 * Gathers shared helpers for the simulator's windows. ImportReportData models an import summary as
 * a subtitle, free text and a list of titled groups whose rows pair a name with a value.
 * DesignUtil answers whether code runs at design time, and Ui holds static fonts, colours and
 * factory methods for buttons, fields, grids and panels. These types share no state with one
 * another. Ui's fonts and colours are static readonly fields created once, when the class is first
 * used, so every caller gets the same instances, and disposing one would affect every control that
 * uses it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace zenrelin.McSimulator {
/// <summary>
/// Report model for an import summary: SubTitle and PlainText carry the heading and free text,
/// while Groups holds the titled sections of name/value rows.
/// </summary>
internal sealed class ImportReportData
{
    public string SubTitle;
    public string PlainText;
    public List<Group> Groups;

    /// <summary>
    /// The fields ImportReportDialog shows: the source file, advice text, status and summary,
    /// the diagnosis, the X/Y rows without a point, the row count and type statistics.
    /// </summary>
    public string CsvPath, Diagnostics, Status, Summary, Diagnosis, DiagnosisDetail;
    public int MissingX, MissingY, Rows;
    public string Supported, Unsupported, TypeStats, UnsupportedTypes, Changes;

    public string GetDiagnosisLine()
    {
        return Diagnosis ?? Status ?? "";
    }

    public Group AddGroup(string title)
    {
        var group = new Group(title);
        (Groups ?? (Groups = new List<Group>())).Add(group);
        return group;
    }

    /// <summary>Adds to the last group, opening an untitled one when there is none.</summary>
    public void Add(string name, string value)
    {
        (Groups != null && Groups.Count != 0 ? Groups[Groups.Count - 1] : AddGroup("")).Add(name, value);
    }
    /// <summary>
    /// One name/value line of a report group; both fields are plain strings.
    /// </summary>
    internal sealed class Row
    {
        public string Name;
        public string Value;

        public Row()
        {
        }

        public Row(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
    /// <summary>
    /// A titled section of the report that owns its list of rows.
    /// </summary>
    internal sealed class Group
    {
        public string Title;
        public List<Row> Rows;

        public Group()
        {
        }

        public Group(string title)
        {
            Title = title;
            Rows = new List<Row>();
        }

        public Group Add(string name, string value)
        {
            (Rows ?? (Rows = new List<Row>())).Add(new Row(name, value));
            return this;
        }
    }
}
internal static class DesignUtil
{
    internal static bool ForceDesignMode;

        public static bool IsDesignTime
        {
            get
            {
return Classify(System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime,
    System.Diagnostics.Process.GetCurrentProcess().ProcessName, Assembly.GetEntryAssembly());
            }
        }

    /// <summary>
    /// Design time is forced, reported by the licence manager, or a designer host (devenv) that
    /// loaded this assembly without being its entry.
    /// </summary>
    internal static bool Classify(bool licenseDesigntime, string hostProcess, Assembly entry)
    {
return ForceDesignMode || licenseDesigntime ||
    (string.Equals(hostProcess, "devenv", StringComparison.OrdinalIgnoreCase) && entry != typeof(DesignUtil).Assembly);
    }
}
internal static class Ui
{
    /// <summary>
    /// Normal, Small, Bold and Title share one font family, resolved through the same lookup key,
    /// and differ only in point size and style; Mono and MonoSmall use a second family in the same
    /// two sizes.
    /// </summary>
    public static readonly Font Normal = new Font(Platform.Bootstrapper.KX0HrYNeb(34828), 9f);
    public static readonly Font Small = new Font(Platform.Bootstrapper.KX0HrYNeb(34828), 8.5f);
    public static readonly Font Bold = new Font(Platform.Bootstrapper.KX0HrYNeb(34828), 9f, FontStyle.Bold);
    public static readonly Font Title = new Font(Platform.Bootstrapper.KX0HrYNeb(34828), 13f, FontStyle.Bold);
    public static readonly Font Mono = new Font(Platform.Bootstrapper.KX0HrYNeb(34840), 9f);
    public static readonly Font MonoSmall = new Font(Platform.Bootstrapper.KX0HrYNeb(34840), 8.5f);
    /// <summary>
    /// Each colour is opaque, because FromArgb with three arguments sets alpha to 255. Primary and
    /// PrimaryLight pair a strong blue with a pale tint of it, and Changed is a pale yellow.
    /// </summary>
    public static readonly Color Primary = Color.FromArgb(42, 108, 178);
    public static readonly Color PrimaryLight = Color.FromArgb(232, 241, 252);
    public static readonly Color Success = Color.FromArgb(38, 145, 100);
    public static readonly Color Danger = Color.FromArgb(190, 55, 50);
    public static readonly Color Warning = Color.FromArgb(196, 138, 30);
    public static readonly Color TextMain = Color.FromArgb(38, 46, 58);
    public static readonly Color TextMuted = Color.FromArgb(110, 120, 135);
    public static readonly Color Border = Color.FromArgb(220, 226, 234);
    public static readonly Color Surface = Color.FromArgb(247, 249, 252);
    public static readonly Color Changed = Color.FromArgb(255, 241, 190);

    /// <summary>
    /// Btn, PrimaryBtn and DangerBtn take the same text, width and click-handler arguments, so a
    /// caller can change a button's emphasis by changing only the method name.
    /// </summary>
    public static Button Btn(string text, int width, EventHandler onClick)
    {
        var b = new Button { Text = text, Width = width, Height = 28, Font = Normal, FlatStyle = FlatStyle.Flat,
            BackColor = Color.White, ForeColor = TextMain, Margin = new Padding(3), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Border;
        if (onClick != null) b.Click += onClick;
        return b;
    }

    public static Button PrimaryBtn(string text, int width, EventHandler onClick)
    {
        var b = Btn(text, width, onClick);
        b.BackColor = Primary; b.ForeColor = Color.White; b.Font = Bold;
        b.FlatAppearance.BorderColor = Primary;
        return b;
    }

    public static Button DangerBtn(string text, int width, EventHandler onClick)
    {
        var b = Btn(text, width, onClick);
        b.BackColor = Danger; b.ForeColor = Color.White; b.Font = Bold;
        b.FlatAppearance.BorderColor = Danger;
        return b;
    }

    public static Label Lbl(string text, int width)
    {
        return new Label { Text = text, Width = width, Height = 28, Font = Normal, ForeColor = TextMain,
            TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3) };
    }

    public static TextBox Txt(int width, string text)
    {
        return new TextBox { Width = width, Text = text, Font = Normal, Margin = new Padding(3, 5, 3, 3) };
    }

    public static ComboBox Combo(int width, string[] items, int selectedIndex)
    {
        var c = new ComboBox { Width = width, Font = Normal, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 5, 3, 3) };
        c.Items.AddRange(items);
        if (selectedIndex >= 0 && selectedIndex < items.Length) c.SelectedIndex = selectedIndex;
        return c;
    }

    public static NumericUpDown Num(int width, int min, int max, int value)
    {
        return new NumericUpDown { Width = width, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)),
            Font = Normal, Margin = new Padding(3, 5, 3, 3) };
    }

    public static CheckBox Chk(string text, bool value)
    {
        return new CheckBox { Text = text, Checked = value, AutoSize = true, Font = Normal, ForeColor = TextMain, Margin = new Padding(3, 7, 3, 3) };
    }

    public static Panel Toolbar(params Control[] controls)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, BackColor = Surface, Padding = new Padding(4),
            WrapContents = false };
        bar.Controls.AddRange(controls);
        return bar;
    }

    public static Panel Separator()
    {
        return new Panel { Width = 1, Height = 26, BackColor = Border, Margin = new Padding(6, 4, 6, 4) };
    }

    public static void StyleGrid(DataGridView g, bool cellSelect)
    {
        g.BackgroundColor = Color.White;
        g.BorderStyle = BorderStyle.None;
        g.GridColor = Border;
        g.Font = Normal;
        g.RowHeadersVisible = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.AllowUserToResizeRows = false;
        g.AutoGenerateColumns = false;
        g.SelectionMode = cellSelect ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect;
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle.BackColor = Surface;
        g.ColumnHeadersDefaultCellStyle.ForeColor = TextMuted;
        g.ColumnHeadersDefaultCellStyle.Font = Bold;
        g.DefaultCellStyle.SelectionBackColor = PrimaryLight;
        g.DefaultCellStyle.SelectionForeColor = TextMain;
        g.EnableDoubleBuffer(true);
    }

    /// <summary>
    /// Declared with this on Control, so it can be called as an extension method, as in
    /// grid.EnableDoubleBuffer(true).
    /// </summary>
    public static void EnableDoubleBuffer(this Control control, bool enable)
    {
        // DoubleBuffered is protected, so it is set through reflection.
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(control, enable, null);
    }

    public static DataGridViewTextBoxColumn TextColumn(string header, string dataProperty, int width, bool readOnly)
    {
        return new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = dataProperty, Name = dataProperty,
            Width = width, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable };
    }

    public static DataGridViewCheckBoxColumn CheckColumn(string header, string dataProperty, int width)
    {
        return new DataGridViewCheckBoxColumn { HeaderText = header, DataPropertyName = dataProperty, Name = dataProperty, Width = width };
    }

    public static Label SectionTitle(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Top, Height = 30, Font = Title, ForeColor = TextMain,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
    }

    public static Panel Card(int width, int height)
    {
        var card = new Panel { Width = width, Height = height, BackColor = Color.White, Padding = new Padding(8) };
        card.Paint += (s, e) => ZenrelinUi.PaintCard(e.Graphics, card.ClientRectangle, card.DisplayRectangle);
        return card;
    }

    public static string FormatBytes(long bytes)
    {
        // 1023 stays "1023 B", 1536 becomes "1.5 KB".
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.#") + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB";
    }
} }
