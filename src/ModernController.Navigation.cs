/*
 * Moves a tab between folders: Navigate and NewTab open a tab, Go checks a folder, and Restore
 * rebuilds the tab's columns from a Location, one column per level from Root down to Current.
 * MoveHistory and Refresh reuse Restore with a stored location or a fresh snapshot. Each Restore
 * takes a new tab Version, and work after an await stops once a newer rebuild has begun, so only
 * the latest rebuild clears Rebuilding and updates the chrome. Run hosts these tasks from event
 * handlers, ignoring cancellation and reporting other errors through Error.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ExplorerColumns;

internal sealed partial class ModernController
{
    private static readonly string[] imageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".ico"];
    private static readonly string[] textExtensions = [".txt", ".md", ".csv", ".json", ".xml", ".log", ".ini", ".yaml", ".yml", ".cs", ".py", ".js", ".css", ".html", ".ps1"];
    private static readonly string[] officeExtensions = [".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xltx", ".pptx", ".pptm", ".ppsx"];
    /// <summary>
    /// Both arrays hold 17 entries, so any index into iconKeys is also valid in iconNames.
    /// </summary>
    private static readonly string[] iconKeys = ["folder", "work", "desktop", "downloads", "documents", "pictures", "music", "videos", "archive", "cloud", "star", "blue", "green", "purple", "drive", "disc", "network"];
    private static readonly string[] iconNames = ["文件夹", "工作", "桌面", "下载", "文档", "图片", "音乐", "视频", "归档", "云盘", "收藏", "蓝色文件夹", "绿色文件夹", "紫色文件夹", "磁盘", "光驱", "网络"];
    private static readonly string[] viewNames = ["分栏视图", "列表", "详细信息", "大图标"];
    private static readonly string[] sortNames = ["名称", "修改时间", "大小", "类型", "创建时间"];

    private async Task Navigate(string? path)
    {
        TogglePreview(previewShown);
        // A null path, or one that is not an existing file, goes straight to NewTab; an existing
        // file opens its folder and then selects the file there.
        if (path is null || !File.Exists(path))
        {
            await NewTab(path);
            return;
        }
        await NewTab(Path.GetDirectoryName(Path.GetFullPath(path))!);
        SelectPath(Path.GetFullPath(path));
    }

    private async Task NewTab(string? path)
    {
        // While busy the call does nothing, so no tab is added.
        if (busy) return;
        var t = new BrowserTab { ViewMode = defaultViewMode };
        WireTab(t);
        tabs.Add(t);
        Switch(t);
        await Go(t, path, false);
    }

    /// <summary>
    /// Every tab, the first one from Start included, gets the default view mode, both box
    /// selections and a layout that follows its size.
    /// </summary>
    private void WireTab(BrowserTab t)
    {
        t.ViewMode = defaultViewMode;
        BindFileSelection(t);
        t.Scroll.SizeChanged += (_, _) => ApplyViewLayout(t);
        new RectangleSelection(this, t);
    }

    private async Task Go(BrowserTab t, string? path, bool remember)
    {
        if (t is null || t.Closed || busy) return;
        if (path is not null)
        {
            path = Path.GetFullPath(path);
            // A relative path is resolved first, and a missing folder throws before any history is
            // recorded or the tab is cleared.
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("文件夹不存在或暂时无法访问：\n" + path);
        }
        // remember says whether the tab's current location is recorded in history before moving.
        if (remember) Remember(t);
        await Restore(t, new Location { Root = path, Current = path });
    }

    private async Task Restore(BrowserTab t, Location l)
    {
        // The new version lets an older rebuild of the same tab, still waiting in AddColumn, see
        // that it has been superseded and stop.
        var version = ++t.Version;
        t.Rebuilding = true;
        t.Clear(0);
        t.Root = l.Root;
        t.Current = l.Current;
        t.Query = "";
        try
        {
            // A null Root shows the home page instead of columns.
            if (l.Root is null)
            {
                t.Page = HomePage();
                if (ReferenceEquals(active, t)) Switch(t);
                return;
            }
            t.Page = t.Scroll;
            if (ReferenceEquals(active, t)) Switch(t);
            var next = l.Root;
            while (next is not null)
            {
                var col = await AddColumn(t, next);
                // Stop without touching the tab if a newer Restore began or the tab was closed
                // during the await.
                if (t.Version != version || t.Closed) return;
                string? need = null;
                // Example: Root C:\A and Current C:\A\B\C. The first pass gets rest "B\C", so need
                // is C:\A\B. The next pass gives C:\A\B\C. At that column need is null, the row
                // matching l.Selection is chosen, and the loop ends. TrimEnd keeps a drive root
                // such as C:\ from doubling its separator.
                if (!Same(next, l.Current) && l.Current.StartsWith(next.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    var rest = l.Current.Substring(next.TrimEnd('\\').Length + 1);
                    need = Path.Combine(next, rest.Split('\\')[0]);
                }
                var row = col.All.FirstOrDefault(r => Same(r.Item.Path, need ?? l.Selection));
                if (row is not null)
                {
                    col.List.SelectedItem = row;
                    col.List.ScrollIntoView(row);
                    t.ActiveColumn = col;
                }
                next = need;
            }
        }
        finally
        {
            // Only the latest rebuild clears Rebuilding and sets the scroll; in mode 0 the deepest
            // column is kept at the right.
            if (t.Version == version)
            {
                t.Rebuilding = false;
                if (ReferenceEquals(active, t)) UpdateChrome();
                if (t.ViewMode == 0) t.Scroll.ScrollToRightEnd();
                else t.Scroll.ScrollToLeftEnd();
            }
        }
        if (t.Version == version && ReferenceEquals(active, t)) await Preview(Selected());
    }

    private void OpenSelected(object s, MouseButtonEventArgs e)
    {
        // Only double-clicks that land on a list item open anything; clicks on empty space are
        // ignored.
        if (Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not null) Guard(OpenSelected);
    }

    private FileRow Row(Entry e) => new FileRow { Item = e, Icon = Icon(e) };

    private bool IconFrozen(string key) => LibraryIcon(key) is not null && LibraryIcon(key).IsFrozen;

    private string PlaceIcon(KeyValuePair<string, string> p) => DefaultPlaceIcon(p.Value);

    private bool SameIcon(string path)
    {
        // First throws if no sidebar button or home pin carries the path, and Single throws unless
        // each holds exactly one Image.
        var sidebarButton = NavigationButtons(this.C<StackPanel>("Sidebar")).First(b => Same(b.Tag as string, path));
        var pinButton = HomePinButtons(active).First(b => Same(b.Tag as string, path));
        // True only when both buttons show the very same ImageSource instance.
        return ReferenceEquals(
            ((Grid)sidebarButton.Content).Children.OfType<Image>().Single().Source,
            ((StackPanel)pinButton.Content).Children.OfType<Image>().Single().Source);
    }

    /// <summary>
    /// Declared async void so event handlers can start it; nothing awaits it, so exceptions must be
    /// caught here.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Error(ex);
        }
    }


    private async Task MoveHistory(bool forward)
    {
        if (active is null || busy) return;
        var t = active;
        var hist = forward ? t.Forward : t.Back;
        var redo = forward ? t.Back : t.Forward;
        if (hist.Count == 0) return;
        // Peek rather than Pop, so a vanished location throws with both stacks left unchanged.
        var to = hist.Peek();
        if (to.Root is not null && !Directory.Exists(to.Root)) throw new DirectoryNotFoundException("历史位置已不存在。");
        // The current place goes onto the opposite stack, so going back and then forward returns
        // here.
        redo.Push(Snapshot(t));
        hist.Pop();
        await Restore(t, to);
    }

    private async Task Refresh()
    {
        if (active is null || busy) return;
        var t = active;
        var now = Snapshot(t);
        if (now.Current is not null && !Directory.Exists(now.Current))
        {
            // A deleted current folder falls back to its nearest existing ancestor; if none
            // exists, p is null and the tab shows the home page.
            var p = Directory.GetParent(now.Current);
            while (p is not null && !p.Exists) p = p.Parent;
            await Go(t, p?.FullName, false);
        }
        else await Restore(t, now);
    }


}
