/*
 * Supplies the colors, icons and data model for a column-based file browser. WindowsAppearance
 * picks colors that switch to system colors under high contrast and draws themed list selection
 * through uxtheme. It also caches shell icons per extension in a bounded dictionary that Release
 * empties. FileRow turns an Entry into bindable text for one list row, and ModernColumn holds the
 * controls, rows and cancellation source of one column. BrowserTab keeps a tab's columns in a
 * horizontal strip with back and forward Location stacks, and its Clear cancels and removes
 * trailing columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;
using Size = System.Windows.Size;

namespace ExplorerColumns
{
    internal static class WindowsAppearance
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attributes, out ShellInfo info, uint size, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        internal static extern int SetWindowTheme(IntPtr window, string app, string list);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenThemeData(IntPtr window, string classes);

        [DllImport("uxtheme.dll")]
        internal static extern int CloseThemeData(IntPtr theme);

        [DllImport("uxtheme.dll")]
        private static extern int DrawThemeBackground(IntPtr theme, IntPtr dc, int part, int state, ref Rect rect, IntPtr clip);

        internal static System.Drawing.Color Surface { get { return System.Drawing.SystemColors.Window; } }
        internal static System.Drawing.Color Text { get { return System.Drawing.SystemColors.WindowText; } }
        internal static System.Drawing.Color Secondary { get { return System.Drawing.SystemColors.GrayText; } }

        /// <summary>
        /// The high-contrast check runs on every get, so a value read after the system enters high
        /// contrast returns the system color instead of the fixed RGB.
        /// </summary>
        internal static System.Drawing.Color Toolbar
        {
            get { return System.Windows.Forms.SystemInformation.HighContrast ? System.Drawing.SystemColors.Control : System.Drawing.Color.FromArgb(243, 243, 243); }
        }

        internal static System.Drawing.Color Border
        {
            get { return System.Windows.Forms.SystemInformation.HighContrast ? System.Drawing.SystemColors.WindowText : System.Drawing.Color.FromArgb(229, 229, 229); }
        }

        internal static System.Drawing.Color Selected
        {
            get { return System.Windows.Forms.SystemInformation.HighContrast ? System.Drawing.SystemColors.Highlight : System.Drawing.Color.FromArgb(204, 232, 255); }
        }

        internal static System.Drawing.Color InactiveSelected
        {
            get { return System.Windows.Forms.SystemInformation.HighContrast ? System.Drawing.SystemColors.Highlight : System.Drawing.Color.FromArgb(217, 217, 217); }
        }

        internal static System.Drawing.Color SelectedText
        {
            get { return System.Windows.Forms.SystemInformation.HighContrast ? System.Drawing.SystemColors.HighlightText : System.Drawing.SystemColors.WindowText; }
        }

        private struct Rect
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// Paints a list-item selection with the given theme handle. It returns false without
        /// drawing when there is no theme or high contrast is on, and otherwise returns true only
        /// when DrawThemeBackground returns zero, so false means nothing themed was drawn.
        /// </summary>
        internal static bool DrawSelection(IntPtr theme, Graphics graphics, System.Drawing.Rectangle bounds, bool focused)
        {
            if (theme == IntPtr.Zero || System.Windows.Forms.SystemInformation.HighContrast)
                return false;
            var rect = new Rect { left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom };
            // The Graphics is locked while its HDC is out, so the finally block must release it
            // even if the native call throws.
            IntPtr hdc = graphics.GetHdc();
            try { return DrawThemeBackground(theme, hdc, 1 /* LVP_LISTITEM */, focused ? 3 : 5, ref rect, IntPtr.Zero) == 0; }
            finally { graphics.ReleaseHdc(hdc); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellInfo
        {
            public IntPtr icon;
            public int index;
            public uint attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string displayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string typeName;
        }

        /// <summary>
        /// Keys are compared case-insensitively, so ".JPG" and ".jpg" share one icon; the cache
        /// disposes the Icon objects it holds.
        /// </summary>
        private static readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Folders share the key "&lt;folder&gt;" and files are keyed by extension, so "report.txt"
        /// is looked up as ".txt" and, on a miss, the shell is asked about the made-up name
        /// "file.txt"; files without an extension share one key.
        /// </summary>
        internal static Icon FileIcon(Entry entry)
        {
            string key = entry.Directory ? "<folder>" : Path.GetExtension(entry.Name);
            Icon value;
            if (icons.TryGetValue(key, out value)) return value;
            const uint infoIcon = 0x000100, useFileAttributes = 0x000010;
            string pseudo = entry.Directory ? "folder" : "file" + key;
            ShellInfo info;
            // The file-attributes flag lets the shell answer from the name and attribute alone, so
            // the pseudo path need not exist; on failure the application icon is cloned instead.
            if (SHGetFileInfo(pseudo, entry.Directory ? 0x10u : 0x80u, out info,
                (uint)Marshal.SizeOf(typeof(ShellInfo)), infoIcon | useFileAttributes) != IntPtr.Zero
                && info.icon != IntPtr.Zero)
            {
                // Icon.FromHandle does not take ownership of the handle, so a clone is kept and
                // the native icon is destroyed in finally.
                try
                { using (var native = Icon.FromHandle(info.icon)) value = (Icon)native.Clone(); }
                finally { DestroyIcon(info.icon); }
            }
            else value = (Icon)SystemIcons.Application.Clone();
            // When 256 keys are already cached, every cached icon is disposed and the dictionary
            // restarts empty before the new one is stored.
            if (icons.Count >= 256)
            {
                // 保持有界；极少数多样化扩展名会按需再次由 Shell 查询。
                foreach (Icon cached in icons.Values) cached.Dispose();
                icons.Clear();
            }
            icons[key] = value;
            return value;
        }

        /// <summary>
        /// Disposes every cached icon; Program calls this after the message loop ends.
        /// </summary>
        internal static void Release()
        {
            foreach (Icon icon in icons.Values) icon.Dispose();
            icons.Clear();
        }
    }

/// <summary>
/// Only Icon raises PropertyChanged, so it can be set after the row is shown; the other properties
/// are read from Item on each get.
/// </summary>
sealed class FileRow : System.ComponentModel.INotifyPropertyChanged
{
    internal Entry Item;
    public string Name { get { return Item.Name; } }
    public override string ToString() { return Name; }
    /// <summary>
    /// Folders read "文件夹" and files without an extension read "文件"; other files use their
    /// upper-cased extension, so "a.jpg" gives "JPG 文件".
    /// </summary>
    public string TypeName { get { return Item.Directory ? "文件夹" : (string.IsNullOrEmpty(Path.GetExtension(Item.Path)) ? "文件" : Path.GetExtension(Item.Path).TrimStart('.').ToUpperInvariant() + " 文件"); } }
    public string ModifiedText { get { return Item.Modified.ToString("yyyy/MM/dd HH:mm"); } }
    public string SizeText { get { return Item.Directory ? "" : Files.SizeText(Item.Size); } }
    public string Arrow { get { return Item.Directory ? "›" : ""; } }
    private System.Windows.Media.ImageSource icon;
    public System.Windows.Media.ImageSource Icon
    {
        get { return icon; }
        set { icon = value; var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs("Icon")); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// Holds one column's folder path, visuals, an extended-selection ListBox, every row in All, and a
/// CancellationTokenSource that BrowserTab.Clear cancels when the column is removed.
/// </summary>
class ModernColumn
{
    internal string Path;
    internal System.Windows.FrameworkElement Title;
    internal System.Windows.FrameworkElement Divider, DetailsHeader;
    internal double ColumnWidth = 232;
    internal System.Windows.Controls.Grid View = new System.Windows.Controls.Grid();
    internal System.Windows.Controls.ListBox List = new System.Windows.Controls.ListBox { SelectionMode = System.Windows.Controls.SelectionMode.Extended };
    internal System.Windows.Controls.TextBlock Footer = new System.Windows.Controls.TextBlock
    { Margin = new Thickness(12, 5, 6, 4), FontSize = 11 };
    internal List<FileRow> All = new List<FileRow>();
    internal CancellationTokenSource Cancel = new CancellationTokenSource();
}

class Location { internal string Root, Current, Selection; }

class BrowserTab
{
    internal string Root, Current;
    internal readonly List<ModernColumn> Columns = new List<ModernColumn>();
    internal readonly System.Collections.Generic.Stack<Location> Back = new System.Collections.Generic.Stack<Location>();
    internal readonly System.Collections.Generic.Stack<Location> Forward = new System.Collections.Generic.Stack<Location>();
    internal System.Windows.Controls.ScrollViewer Scroll;
    internal readonly System.Windows.Controls.StackPanel Strip = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    internal System.Windows.UIElement Page;
    internal string Query = "";
    internal ModernColumn ActiveColumn;
    internal bool Rebuilding, Closed;
    internal int Version;
    internal int ViewMode;
    internal BrowserTab()
    {
        Scroll = new System.Windows.Controls.ScrollViewer { Content = Strip, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
        Page = Scroll;
        // Keeps every column as tall as the viewport minus 18, with a floor of 160, so a 500-high
        // scroller gives 482 and a 150-high one gives 160.
        Scroll.SizeChanged += delegate { foreach (ModernColumn column in Columns) column.View.Height = Math.Max(160, Scroll.ActualHeight - 18); };
    }
    /// <summary>
    /// Walks backwards so RemoveAt never shifts an index still to be visited. With three columns,
    /// Clear(1) drops index 2 then 1 and keeps 0, and a from at or past Count removes nothing.
    /// </summary>
    internal void Clear(int from)
    {
        for (int i = Columns.Count - 1; i >= from; i--)
        {
            Columns[i].Cancel.Cancel();
            Strip.Children.Remove(Columns[i].View);
            Columns.RemoveAt(i);
        }
        // ActiveColumn is reset if it was among the removed columns, so it never refers to a
        // detached column.
        if (ActiveColumn != null && !Columns.Contains(ActiveColumn)) ActiveColumn = null;
    }
}
}
