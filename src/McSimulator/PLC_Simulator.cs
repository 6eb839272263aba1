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

    public Group AddGroup(string title)
    {
        return default(Group);
    }

    public void Add(string name, string value)
    {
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
        }

        public Group Add(string name, string value)
        {
            return default(Group);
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
return true;
            }
        }

    internal static bool Classify(bool licenseDesigntime, string hostProcess, Assembly entry)
    {
return true;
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
        return default(Button);
    }

    public static Button PrimaryBtn(string text, int width, EventHandler onClick)
    {
        return default(Button);
    }

    public static Button DangerBtn(string text, int width, EventHandler onClick)
    {
        return default(Button);
    }

    public static Label Lbl(string text, int width)
    {
        return default(Label);
    }

    public static TextBox Txt(int width, string text)
    {
        return default(TextBox);
    }

    public static ComboBox Combo(int width, string[] items, int selectedIndex)
    {
        return default(ComboBox);
    }

    public static NumericUpDown Num(int width, int min, int max, int value)
    {
        return default(NumericUpDown);
    }

    public static CheckBox Chk(string text, bool value)
    {
        return default(CheckBox);
    }

    public static Panel Toolbar(params Control[] controls)
    {
        return default(Panel);
    }

    public static Panel Separator()
    {
        return default(Panel);
    }

    public static void StyleGrid(DataGridView g, bool cellSelect)
    {
    }

    /// <summary>
    /// Declared with this on Control, so it can be called as an extension method, as in
    /// grid.EnableDoubleBuffer(true).
    /// </summary>
    public static void EnableDoubleBuffer(this Control control, bool enable)
    {
    }

    public static DataGridViewTextBoxColumn TextColumn(string header, string dataProperty, int width, bool readOnly)
    {
        return default(DataGridViewTextBoxColumn);
    }

    public static DataGridViewCheckBoxColumn CheckColumn(string header, string dataProperty, int width)
    {
        return default(DataGridViewCheckBoxColumn);
    }

    public static Label SectionTitle(string text)
    {
        return default(Label);
    }

    public static Panel Card(int width, int height)
    {
        return default(Panel);
    }

    public static string FormatBytes(long bytes)
    {
        return default(string);
    }
} }
