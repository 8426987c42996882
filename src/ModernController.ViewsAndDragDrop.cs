/*
 * Handles the browser's view modes, sorting, folder-size preview, file drag-and-drop and
 * rubber-band selection. View and sort choices live in shared fields (defaultViewMode, sortMode,
 * descending, foldersFirst, naturalNames). Changing a choice re-templates or re-sorts every
 * affected column and then calls SaveSettings, and BrowserPreferences and LoadBrowserPreferences
 * round-trip those fields through a string array. Code that changes a selection itself sets the
 * shared suppress flag and restores its previous value afterwards. Drag-and-drop and marquee
 * selection are wired per column or per tab through event lambdas whose captured locals hold the
 * gesture state between events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {

        /// <summary>
        /// Reads persisted values by position: 2 is the view mode, 3 the sort mode, 4 descending, 5
        /// folders-first and 6 natural names. An entry applies only if the array is long enough and
        /// the value parses, and integer modes must also index into viewNames or sortNames;
        /// otherwise the current field keeps its value. For example, an array of length 4 can set
        /// at most the view and sort modes.
        /// </summary>
        private void LoadBrowserPreferences(string[] values)
        {
            int mode;
            if (values.Length > 2 && int.TryParse(values[2], out mode) && mode >= 0 && mode < viewNames.Length)
                defaultViewMode = mode;
            if (values.Length > 3 && int.TryParse(values[3], out mode) && mode >= 0 && mode < sortNames.Length)
                sortMode = mode;
            bool flag;
            if (values.Length > 4 && bool.TryParse(values[4], out flag)) descending = flag;
            if (values.Length > 5 && bool.TryParse(values[5], out flag)) foldersFirst = flag;
            if (values.Length > 6 && bool.TryParse(values[6], out flag)) naturalNames = flag;
        }
        /// <summary>
        /// Writes the same positions LoadBrowserPreferences reads, with the theme at 0 and preview
        /// visibility at 1. Booleans go through bool.ToString, so bool.TryParse reads them back
        /// unchanged.
        /// </summary>
        private string[] BrowserPreferences()
        {
            return new string[] { theme, previewShown ? "visible" : "hidden",
                defaultViewMode.ToString(), sortMode.ToString(),
                descending.ToString(), foldersFirst.ToString(), naturalNames.ToString() };
        }

        /// <summary>
        /// Uses the active tab's mode, or the default mode when no tab is active.
        /// </summary>
        private void UpdateViewButton() { C<Button>("ViewButton").Content = viewNames[active == null ? defaultViewMode : active.ViewMode] + " ⌄"; }
        private void ViewMenu()
        {
            ContextMenu menu = Menu(C<Button>("ViewButton"));
            for (int i = 0; i < viewNames.Length; i++)
            {
                // Copies the loop index so each menu lambda captures its own mode instead of the
                // shared loop variable.
                int mode = i;
                Item(menu, ((active == null ? defaultViewMode : active.ViewMode) == i ? "✓  " : "    ") + viewNames[i], () => SetViewMode(mode));
            }
            menu.IsOpen = true;
        }
        private void SetViewMode(int mode)
        {
            // Out-of-range modes and calls made while busy are ignored. The default is updated
            // even with no active tab, so the value is saved and shown on the button.
            if (mode < 0 || mode >= viewNames.Length || busy) return;
            defaultViewMode = mode;
            if (active != null)
            {
                active.ViewMode = mode;
                // Every column gets the new templates before ApplyViewLayout sizes them, since
                // layout reads the same ViewMode.
                foreach (ModernColumn col in active.Columns) ConfigureColumnView(active, col);
                ApplyViewLayout(active);
                // Only the last column is visible outside mode 0, so the horizontal scroll resets
                // and that column becomes active and its selection is previewed.
                if (mode != 0) active.Scroll.ScrollToLeftEnd();
                if (mode != 0 && active.Columns.Count > 0)
                {
                    active.ActiveColumn = active.Columns.Last();
                    Run(() => Preview(Selected()));
                }
                UpdateActions();
            }
            UpdateViewButton();
            SaveSettings();
        }

        private void ConfigureColumnView(BrowserTab tab, ModernColumn col)
        {
            // Mode 0 uses the column row template, 1 the plain list, 2 details, and any other
            // value the large-icon template.
            string template = tab.ViewMode == 0 ? "FileRowTemplate"
                : tab.ViewMode == 1 ? "PlainListTemplate"
                : tab.ViewMode == 2 ? "DetailsTemplate" : "LargeIconTemplate";
            col.List.ItemTemplate = (DataTemplate)W.FindResource(template);
            col.List.ItemsPanel = (ItemsPanelTemplate)W.FindResource(tab.ViewMode == 3 ? "IconsPanel" : "RowsPanel");
            // Only mode 3 sets an item container style; other modes clear the local value so a
            // style left over from icon mode doesn't persist.
            if (tab.ViewMode == 3)
                col.List.ItemContainerStyle = (Style)W.FindResource("LargeIconItem");
            else
                col.List.ClearValue(ItemsControl.ItemContainerStyleProperty);
            // Icon mode turns off item-based content scrolling; all modes set the scroll unit to
            // pixels.
            ScrollViewer.SetCanContentScroll(col.List, tab.ViewMode != 3);
            VirtualizingPanel.SetScrollUnit(col.List, ScrollUnit.Pixel);
            // The details header is built once per column and reused; later calls only switch its
            // visibility.
            if (col.DetailsHeader == null)
            {
                Grid header = new Grid { Margin = new Thickness(12, 0, 12, 0) };
                header.ColumnDefinitions.Add(new ColumnDefinition());
                // The first grid column is star-sized for the name, followed by fixed widths of
                // 155, 120 and 100.
                foreach (int width in new[] { 155, 120, 100 }) header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
                // Maps grid position to sort index: positions 0,1,2,3 show sorts 0,1,3,2, so the
                // header order differs from sortNames. Each button's Tag keeps its sort index for
                // UpdateSortHeader.
                int[] columns = { 0, 1, 3, 2 };
                for (int i = 0; i < columns.Length; i++)
                {
                    int sort = columns[i];
                    // Clicking the button of the current sort flips direction; any other button
                    // starts ascending. With sortMode 2 ascending, clicking that button calls
                    // SetSort(2, true).
                    Button button = Button(sortNames[sort], () => SetSort(sort, sortMode == sort ? !descending : false));
                    button.Tag = sort;
                    button.Padding = new Thickness(0, 6, 6, 6);
                    button.HorizontalContentAlignment = HorizontalAlignment.Left;
                    button.ToolTip = "按" + sortNames[sort] + "排序，再次点击切换升降序";
                    Grid.SetColumn(button, i);
                    header.Children.Add(button);
                }
                col.DetailsHeader = header;
                col.View.Children.Add(header);
            }
            // Details mode hides the column title and shows the header; every other mode does the
            // reverse.
            col.Title.Visibility = tab.ViewMode == 2 ? Visibility.Collapsed : Visibility.Visible;
            col.DetailsHeader.Visibility = tab.ViewMode == 2 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSortHeader(col);
        }
        private void ApplyViewLayout(BrowserTab tab)
        {
            bool column = tab.ViewMode == 0;
            // Horizontal scrolling is possible only in column and details modes.
            tab.Scroll.HorizontalScrollBarVisibility = column || tab.ViewMode == 2 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            // Outside column mode the last column is the only one shown, so it is made active.
            if (!column && tab.Columns.Count > 0) tab.ActiveColumn = tab.Columns.Last();
            double x = 0;
            for (int i = 0; i < tab.Columns.Count; i++)
            {
                ModernColumn col = tab.Columns[i];
                bool stretch = column && i == tab.Columns.Count - 1;
                col.View.Visibility = column || i == tab.Columns.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
                bool divider = column && i < tab.Columns.Count - 1;
                col.Divider.Visibility = divider ? Visibility.Visible : Visibility.Collapsed;
                col.View.ColumnDefinitions[1].Width = new GridLength(divider ? 4 : 0);
                // In column mode each column takes its stored width, except the last, which
                // stretches to fill the viewport width left after the earlier columns, never
                // shrinking below its own width. With a 1000-pixel viewport and two 250-wide
                // columns, the first stays 250, x becomes 250, and the last is max(250, 750) =
                // 750. In other modes the visible column is at least 720 wide in details and 200
                // otherwise.
                col.View.Width = column
                    ? (stretch ? Math.Max(col.ColumnWidth, Math.Floor(tab.Scroll.ActualWidth - x)) : col.ColumnWidth)
                    : Math.Max(tab.ViewMode == 2 ? 720 : 200, tab.Scroll.ActualWidth);
                x += col.ColumnWidth;
                // Reserves 18 pixels in column and details modes, the two modes that allow a
                // horizontal scrollbar; height never goes below 160.
                col.View.Height = Math.Max(160, tab.Scroll.ActualHeight - (!column && tab.ViewMode != 2 ? 0 : 18));
            }
        }

        private int CompareNames(string a, string b)
        {
            // StrCmpLogicalW compares digit runs by value, so "2" sorts before "10"; otherwise the
            // comparison is culture-aware and case-insensitive.
            return naturalNames ? StrCmpLogicalW(a, b)
                : StringComparer.CurrentCultureIgnoreCase.Compare(a, b);
        }
        private int CompareRows(FileRow a, FileRow b)
        {
            // This early return is never negated by descending, so folders stay ahead of files in
            // both directions.
            if (foldersFirst && a.Item.Directory != b.Item.Directory) return a.Item.Directory ? -1 : 1;
            int result;
            // Mode 1 is modified time, 2 size, 3 type name, 4 creation time, and anything else
            // name.
            switch (sortMode)
            {
                case 1: result = a.Item.Modified.CompareTo(b.Item.Modified); break;
                case 2: result = a.Item.Size.CompareTo(b.Item.Size); break;
                case 3: result = StringComparer.CurrentCultureIgnoreCase.Compare(a.TypeName, b.TypeName); break;
                case 4: result = a.Item.Created.CompareTo(b.Item.Created); break;
                default: result = CompareNames(a.Name, b.Name); break;
            }
            if (result == 0) result = CompareNames(a.Name, b.Name);
            // Math.Sign reduces the result to -1, 0 or 1 before it is negated, so negating a large
            // comparer result can't overflow.
            return descending ? -Math.Sign(result) : Math.Sign(result);
        }
        private void Sort(ModernColumn col)
        {
            // Remembers the current selection, because assigning ItemsSource below replaces the
            // items the ListBox had selected.
            FileRow[] selected = col.List.SelectedItems.Cast<FileRow>().ToArray();
            bool previous = suppress; suppress = true;
            try
            {
                // OrderBy is stable, so rows that CompareRows ranks equal keep their previous
                // relative order.
                col.All = col.All.OrderBy(r => r, Comparer<FileRow>.Create(CompareRows)).ToList();
                col.List.ItemsSource = col.All;
                // Only rows still present in the list are reselected; suppress keeps these
                // programmatic changes from being treated as user selection.
                foreach (FileRow row in selected) if (col.All.Contains(row)) col.List.SelectedItems.Add(row);
            }
            finally { suppress = previous; }
            UpdateSortHeader(col);
        }
        private void UpdateSortHeader(ModernColumn col)
        {
            // Columns without a details header have nothing to update.
            if (!(col.DetailsHeader is Grid header)) return;
            foreach (Button button in header.Children.OfType<Button>())
            {
                int sort = (int)button.Tag;
                // Only the active sort's button shows an arrow, downward when descending.
                button.Content = sortNames[sort] + (sort == sortMode ? (descending ? " ↓" : " ↑") : "");
            }
        }
        private void SetSort(int mode, bool reverse)
        {
            // Sort mode and direction are shared by all tabs, not kept per tab.
            sortMode = mode; descending = reverse;
            ResortTabs();
        }
        private void ResortTabs()
        {
            foreach (BrowserTab tab in tabs)
            {
                // Every column of every open tab is re-sorted, Filter then runs on each tab, and
                // settings are saved once at the end.
                foreach (ModernColumn col in tab.Columns) Sort(col);
                Filter(tab);
            }
            SaveSettings();
        }
        private void SortMenu()
        {
            ContextMenu menu = Menu(C<Button>("SortButton"));
            for (int i = 0; i < sortNames.Length; i++)
            {
                int mode = i;
                // Choosing a sort field keeps the current direction; the direction entries below
                // keep the current field.
                Item(menu, (sortMode == i ? "✓  " : "    ") + sortNames[i], () => SetSort(mode, descending));
            }
            menu.Items.Add(new Separator());
            Item(menu, (!descending ? "✓  " : "    ") + "升序", () => SetSort(sortMode, false));
            Item(menu, (descending ? "✓  " : "    ") + "降序", () => SetSort(sortMode, true));
            menu.Items.Add(new Separator());
            // The two toggles flip their flag and re-sort immediately.
            Item(menu, (foldersFirst ? "✓  " : "    ") + "文件夹优先", () => { foldersFirst = !foldersFirst; ResortTabs(); });
            Item(menu, (naturalNames ? "✓  " : "    ") + "按数字自然排序（2 排在 10 前）",
                () => { naturalNames = !naturalNames; ResortTabs(); });
            menu.IsOpen = true;
        }


        private void CancelFolderSummary()
        {
            // Cancels, disposes and clears the source, so a second call does nothing.
            if (folderSummaryCancel != null)
            {
                folderSummaryCancel.Cancel();
                folderSummaryCancel.Dispose();
                folderSummaryCancel = null;
            }
        }
        private string FolderMetadata(Entry entry)
        {
            return "修改时间\n" + entry.Modified.ToString("yyyy-MM-dd HH:mm")
                + "\n\n位置\n" + entry.Path;
        }
        /// <summary>
        /// Placeholder text appears at once; counting starts only while the preview pane is shown.
        /// The version passed in lets the reader drop results once another selection changes
        /// previewVersion.
        /// </summary>
        private void ShowFolderSummary(Entry entry, int version)
        {
            C<Image>("PreviewImage").Source = (ImageSource)W.FindResource("FolderPreviewIcon");
            C<TextBlock>("PreviewDetails").Text = "包含（含子文件夹）\n正在统计…\n\n总大小\n正在计算…\n\n" + FolderMetadata(entry);
            if (!previewShown) return;
            folderSummaryCancel = new CancellationTokenSource();
            CancellationToken token = folderSummaryCancel.Token;
            folderSummaryTask = ReadFolderSummary(entry, version, token);
        }
        private void DisplayFolderTotals(Entry entry, FolderTotals totals, bool complete)
        {
            // A partial total gets a different size label. While counting continues, an extra line
            // says so.
            string sizeLabel = totals.Partial ? "已统计大小" : "总大小";
            C<TextBlock>("PreviewDetails").Text = "包含（含子文件夹）\n" + totals.Files.ToString("N0") + " 个文件，"
                + totals.Folders.ToString("N0") + " 个文件夹\n\n"
                + sizeLabel + "\n" + Files.SizeText(totals.Bytes) + "（" + totals.Bytes.ToString("N0") + " 字节）"
                + (complete ? "" : "\n正在继续统计…")
                + "\n\n" + FolderMetadata(entry);
            // Notes cover unreadable items and skipped links or placeholders; with neither, the
            // message text becomes empty.
            List<string> notes = new List<string>();
            if (totals.Unreadable > 0) notes.Add(totals.Unreadable.ToString("N0") + " 处内容无法读取，以上为已读取内容的统计。");
            if (totals.Links > 0) notes.Add("已跳过 " + totals.Links.ToString("N0") + " 个链接或云端占位项的内容。");
            C<TextBlock>("PreviewMessage").Text = String.Join("\n", notes);
        }
        /// <summary>
        /// The folder walk runs on the thread pool. Progress&lt;T&gt; posts each report to the
        /// synchronization context captured when it was constructed here, so partial is replaced
        /// there with the latest snapshot.
        /// </summary>
        private async Task ReadFolderSummary(Entry entry, int version, CancellationToken token)
        {
            string path = entry.Path;
            FolderTotals partial = null;
            Progress<FolderTotals> progress = new Progress<FolderTotals>(value => partial = value);
            Task<FolderTotals> reading = Task.Run(() =>
                Files.GetFolderTotals(path, token, FolderTotals.IntervalMs, progress));
            // Each pass waits for either the walk to finish or one interval to pass, then shows
            // the newest snapshot. Cancelling the token ends the delay early, and the check inside
            // the loop then returns.
            while (await Task.WhenAny(reading, Task.Delay(FolderTotals.IntervalMs, token)) != reading)
            {
                // Stops quietly once the preview moved to another item or the summary was
                // cancelled.
                if (version != previewVersion || token.IsCancellationRequested) return;
                FolderTotals snapshot = partial;
                if (snapshot != null) DisplayFolderTotals(entry, snapshot, false);
            }
            // Checked again before and after awaiting the result, since the selection can change
            // across the await.
            if (version != previewVersion || token.IsCancellationRequested) return;
            FolderTotals totals = await reading;
            if (version != previewVersion || token.IsCancellationRequested) return;
            DisplayFolderTotals(entry, totals, true);
        }

        private void ClearFileDropFeedback()
        {
            // Removes the adorner only when both layer and adorner exist; all three fields are
            // cleared so the next hover rebuilds the highlight.
            if (fileDropLayer != null && fileDropHighlight != null) fileDropLayer.Remove(fileDropHighlight);
            fileDropLayer = null;
            fileDropHighlight = null;
            fileDropElement = null;
        }

        private void ShowFileDropFeedback(UIElement element, string target, DragDropEffects effect)
        {
            // The highlight is rebuilt only when the hovered element changes, so repeated DragOver
            // events on one element don't stack adorners. Without an adorner layer, only the
            // status text updates.
            if (element != fileDropElement)
            {
                ClearFileDropFeedback();
                fileDropElement = element;
                fileDropLayer = AdornerLayer.GetAdornerLayer(element);
                if (fileDropLayer != null)
                {
                    fileDropHighlight = new FileDropHighlight(element, Brush("Accent"));
                    fileDropLayer.Add(fileDropHighlight);
                }
            }
            // The status text names the target folder and whether the drop would move or copy.
            C<TextBlock>("StatusText").Text = (effect == DragDropEffects.Move ? "移动到“" : "复制到“")
                + ShortName(target) + "” · Ctrl 复制 / Shift 移动";
        }

        private DataObject FileDragData(string[] paths)
        {
            // Carries the standard file-drop list for any drop target, plus a custom format
            // holding only the paths that are existing directories; that format is omitted when no
            // directories are dragged.
            DataObject data = new DataObject();
            System.Collections.Specialized.StringCollection collection = new System.Collections.Specialized.StringCollection();
            collection.AddRange(paths);
            data.SetFileDropList(collection);
            string[] folders = paths.Where(Directory.Exists).ToArray();
            if (folders.Length > 0) data.SetData(FolderPinDragFormat, folders);
            return data;
        }

        private static string[] IncomingFiles(IDataObject data)
        {
            // Returns an empty array when there is no file-drop data or it isn't a string array;
            // otherwise the paths go through FileDropRules.Normalize.
            return data.GetDataPresent(DataFormats.FileDrop)
                ? FileDropRules.Normalize(data.GetData(DataFormats.FileDrop) as string[] ?? new string[0])
                : new string[0];
        }

        private string FileDropTarget(ModernColumn col, DependencyObject source, out UIElement highlight)
        {
            ListBoxItem container = TreeAncestor<ListBoxItem>(source);
            FileRow row = container == null ? null : container.Content as FileRow;
            highlight = container == null ? col.List : container;
            // A folder row targets that folder and a file row yields null. Empty space targets the
            // column's own folder, with the whole list highlighted.
            if (row != null) return row.Item.Directory ? row.Item.Path : null;
            return col.Path;
        }

        private void BindFileDragDrop(BrowserTab tab, ModernColumn col)
        {
            // These locals persist across the three mouse handlers: the press point, the pressed
            // row, and whether the press landed on an already-selected row.
            Point start = new Point();
            FileRow pressed = null;
            bool heldSelection = false;
            col.List.PreviewMouseLeftButtonDown += (s, e) =>
            {
                pressed = null;
                heldSelection = false;
                // Presses are ignored while busy, during a drag or rebuild, and on double clicks,
                // so those reach the list unchanged.
                if (busy || draggingFiles || tab.Rebuilding || e.ClickCount > 1) return;
                ListBoxItem container = TreeAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
                pressed = container == null ? null : container.Content as FileRow;
                if (pressed == null) return;
                start = e.GetPosition(col.List);
                tab.ActiveColumn = col;
                // Handling a plain press on an already-selected row stops the ListBox from
                // collapsing a multi-selection, so all selected rows can be dragged together. If
                // no drag follows, the mouse-up handler narrows the selection to that row.
                if (container.IsSelected && Keyboard.Modifiers == ModifierKeys.None)
                {
                    heldSelection = true;
                    e.Handled = true;
                    col.List.Focus();
                }
            };
            col.List.PreviewMouseLeftButtonUp += (s, e) =>
            {
                FileRow row = pressed;
                pressed = null;
                // Runs only when the press was held back above; otherwise the ListBox has already
                // handled the click.
                if (row == null || !heldSelection) return;
                heldSelection = false;
                e.Handled = true;
                bool previous = suppress;
                suppress = true;
                col.List.SelectedItems.Clear();
                col.List.SelectedItems.Add(row);
                suppress = previous;
                Run(() => Select(tab, col, true));
            };
            col.List.PreviewMouseMove += (s, e) =>
            {
                // A drag starts only once the pointer has moved at least the system drag distance
                // on either axis.
                if (pressed == null || busy || draggingFiles || e.LeftButton != MouseButtonState.Pressed) return;
                Point point = e.GetPosition(col.List);
                if (Math.Abs(point.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(point.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                FileRow row = pressed;
                pressed = null;
                heldSelection = false;
                e.Handled = true;
                string[] paths = col.List.SelectedItems.Cast<FileRow>().Select(r => r.Item.Path).ToArray();
                // If the pressed row isn't part of the selection, only that row is dragged.
                if (!paths.Any(p => Same(p, row.Item.Path))) paths = new[] { row.Item.Path };
                paths = FileDropRules.Normalize(paths);
                // draggingFiles blocks new presses during the drag; the Drop handler sets
                // internalFileDrop when the drop lands on one of this browser's own views.
                draggingFiles = true;
                internalFileDrop = false;
                try
                {
                    // DoDragDrop returns only when the drop ends. A copy or move accepted
                    // somewhere outside this browser may have changed listed files, so the tabs
                    // are refreshed; internal drops refresh from the Drop handler.
                    DragDropEffects effect = DragDrop.DoDragDrop(col.List, FileDragData(paths),
                        DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
                    if (!internalFileDrop && (effect & (DragDropEffects.Copy | DragDropEffects.Move)) != 0)
                        Run(RefreshTransferTabs);
                }
                catch (Exception ex) { Error(ex); }
                finally
                {
                    draggingFiles = false;
                    ClearFileDropFeedback();
                    // After an external drop or a cancel, the status goes back to the active tab's
                    // location, or a home label when Current is null. An internal drop keeps the
                    // result text set by ExecuteFileDrop.
                    if (!internalFileDrop) C<TextBlock>("StatusText").Text = active == null ? "" : active.Current ?? "主页";
                }
            };
            col.List.AllowDrop = true;
            col.View.AllowDrop = true;
            // Used to limit auto-scrolling during a drag to once per 100 ms.
            DateTime lastScroll = DateTime.MinValue;
            col.View.DragOver += (s, e) =>
            {
                e.Handled = true;
                // Defaulting to None means any early return or caught exception refuses the drop.
                e.Effects = DragDropEffects.None;
                try
                {
                    // A column no longer in the tab can still receive events during a rebuild; it
                    // refuses the drop and clears feedback.
                    if (busy || tab.Rebuilding || !tab.Columns.Contains(col)) { ClearFileDropFeedback(); return; }
                    UIElement highlight;
                    string target = FileDropTarget(col, e.OriginalSource as DependencyObject, out highlight);
                    string[] paths = IncomingFiles(e.Data);
                    e.Effects = FileDropRules.Effect(paths, target, e.KeyStates, e.AllowedEffects);
                    if (e.Effects != DragDropEffects.None) ShowFileDropFeedback(highlight, target, e.Effects);
                    else { ClearFileDropFeedback(); C<TextBlock>("StatusText").Text = "请拖到其他文件夹或文件列表空白处"; }
                    if ((DateTime.UtcNow - lastScroll).TotalMilliseconds > 100)
                    {
                        Point p = e.GetPosition(col.List);
                        ScrollViewer vertical = FindDragScroll(col.List);
                        if (vertical != null)
                        {
                            // Hovering within 28 pixels of the list's top or bottom scrolls one
                            // line. Within 24 pixels of the tab's left or right edge, the view
                            // scrolls across columns.
                            if (p.Y < 28) vertical.LineUp();
                            else if (p.Y > col.List.ActualHeight - 28) vertical.LineDown();
                        }
                        Point h = e.GetPosition(tab.Scroll);
                        if (h.X < 24) tab.Scroll.LineLeft();
                        else if (h.X > tab.Scroll.ActualWidth - 24) tab.Scroll.LineRight();
                        lastScroll = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    // IO, argument and COM errors from reading the drag data or checking paths
                    // only clear the feedback and leave the effect None; any other exception
                    // propagates.
                    if (!(ex is IOException || ex is ArgumentException || ex is COMException)) throw;
                    ClearFileDropFeedback();
                }
            };
            col.View.DragLeave += (s, e) => ClearFileDropFeedback();
            col.View.Drop += (s, e) =>
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                ClearFileDropFeedback();
                // Feedback is cleared first, so a drop on a rebuilding or removed column still
                // leaves no highlight behind.
                if (busy || tab.Rebuilding || !tab.Columns.Contains(col)) return;
                Guard(() =>
                {
                    UIElement highlight;
                    string target = FileDropTarget(col, e.OriginalSource as DependencyObject, out highlight);
                    string[] paths = IncomingFiles(e.Data);
                    // Target and effect are worked out again from the drop's own data and key
                    // states instead of reusing what DragOver computed.
                    DragDropEffects effect = FileDropRules.Effect(paths, target, e.KeyStates, e.AllowedEffects);
                    if (effect == DragDropEffects.None) return;
                    if (draggingFiles) internalFileDrop = true;
                    // The source sees an effect only when the operation completed; tabs are
                    // refreshed either way.
                    if (ExecuteFileDrop(paths, target, effect))
                        e.Effects = effect;
                    Run(RefreshTransferTabs);
                });
            };
        }

        private static ScrollViewer FindDragScroll(DependencyObject parent)
        {
            // Depth-first: the element itself if it is a ScrollViewer, otherwise the first one
            // found among its descendants in child order, or null.
            ScrollViewer scroller = parent as ScrollViewer;
            if (scroller != null) return scroller;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                ScrollViewer found = FindDragScroll(VisualTreeHelper.GetChild(parent, i));
                if (found != null) return found;
            }
            return null;
        }
        private bool ExecuteFileDrop(string[] paths, string target, DragDropEffects effect)
        {
            // Link and other effects return false without touching any files.
            if (effect != DragDropEffects.Copy && effect != DragDropEffects.Move) return false;
            FileDropRules.Validate(paths, target);
            // For a move, items already inside the target are dropped from the list, since they
            // are already there.
            if (effect == DragDropEffects.Move)
                paths = paths.Where(p => !Same(Path.GetDirectoryName(p), target)).ToArray();
            // The autoName flag is set for a copy when any source's parent folder is the target,
            // where the copy would land on the source's own name.
            bool autoName = effect == DragDropEffects.Copy
                && paths.Any(p => Same(Path.GetDirectoryName(p), target));
            // Operate gets one code for a move and another for a copy, and reports whether
            // everything completed.
            bool complete = Operate(effect == DragDropEffects.Move ? 1u : 2u,
                paths, target, autoName);
            C<TextBlock>("StatusText").Text = complete
                ? (effect == DragDropEffects.Move ? "移动完成" : "复制完成") : "操作已取消或未全部完成";
            return complete;
        }
        private async Task RefreshTransferTabs()
        {
            // Every open tab is reloaded at its own location and selection after a copy or move; a
            // tab whose folder went away moves to the nearest folder that still exists.
            await RefreshAll();
        }
        private void SelectAllFiles()
        {
            // Nothing happens with no active tab, during a rebuild, or when the tab has no
            // columns.
            if (active == null || active.Rebuilding || active.Columns.Count == 0) return;
            ModernColumn col = active.ActiveColumn;
            // Falls back to the last column, the only one visible outside column mode, when the
            // active column is gone or hidden.
            if (col == null || !active.Columns.Contains(col) || col.View.Visibility != Visibility.Visible)
                col = active.Columns.Last();
            bool previous = suppress;
            suppress = true;
            try
            {
                col.List.Focus();
                active.ActiveColumn = col;
                // SelectAll runs under suppress, so the whole selection is handled by one Select
                // call afterwards instead of once per row.
                col.List.SelectAll();
            }
            finally { suppress = previous; }
            BrowserTab tab = active;
            Run(() => Select(tab, col, false));
        }

        /// <summary>
        /// Rubber-band selection for one tab. A press on empty list space anchors the box in
        /// content coordinates (pointer plus scroll offsets), so it stays attached to the rows as
        /// the list scrolls. Mouse moves and a 45 ms timer move the opposite corner, and the timer
        /// also scrolls while the pointer is outside the viewport. finish(true) keeps the result
        /// and selects it; finish(false) restores the earlier selection.
        /// </summary>
        private void BindFileSelection(BrowserTab tab)
        {
            ModernColumn column = null;
            ScrollViewer scroll = null;
            Point anchor = default(Point), origin = default(Point);
            bool started = false, additive = false, ending = false;
            // The selection from before the gesture; with Ctrl held, these rows stay selected.
            HashSet<FileRow> initial = new HashSet<FileRow>();
            // Caches each realized row's rectangle in content coordinates; a row scrolled out of
            // view keeps its last rectangle and so is still matched against the box.
            Dictionary<FileRow, Rect> bounds = new Dictionary<FileRow, Rect>();
            SelectionBox rectangle = null; AdornerLayer layer = null;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
            Action update = null;
            Action<bool> finish = null;
            finish = complete =>
            {
                // ending blocks re-entry: releasing capture below raises LostMouseCapture, whose
                // handler would otherwise call finish again.
                if (!started || ending) return;
                ending = true;
                timer.Stop();
                if (rectangle != null && layer != null) layer.Remove(rectangle);
                rectangle = null;
                layer = null;
                if (tab.Scroll.IsMouseCaptured) tab.Scroll.ReleaseMouseCapture();
                ModernColumn col = column;
                // A cancelled gesture restores the initial rows that are still in the list.
                if (!complete && col != null && tab.Columns.Contains(col))
                {
                    bool previous = suppress;
                    suppress = true;
                    try
                    {
                        col.List.SelectedItems.Clear();
                        foreach (FileRow row in initial) if (col.List.Items.Contains(row)) col.List.SelectedItems.Add(row);
                    }
                    finally { suppress = previous; }
                }
                started = false;
                ending = false;
                column = null;
                scroll = null;
                bounds.Clear();
                // Select runs only for a completed gesture on a column that still belongs to the
                // tab.
                if (complete && col != null && tab.Columns.Contains(col)) Run(() => Select(tab, col, true));
            };
            update = () =>
            {
                if (!started || ending || column == null || scroll == null) return;
                // Container positions relative to the list are viewport positions; adding the
                // scroll offset converts them to content coordinates for comparison with anchor
                // and origin.
                Vector offset = new Vector(scroll.HorizontalOffset, scroll.VerticalOffset);
                foreach (ListBoxItem container in RealizedSelectionItems(column.List))
                {
                    FileRow row = container.Content as FileRow;
                    if (row == null || !container.IsVisible) continue;
                    bounds[row] = new Rect(container.TranslatePoint(new Point(0, 0), column.List) + offset, container.RenderSize);
                }
                Rect selection = new Rect(anchor, origin);
                bool previous = suppress;
                suppress = true;
                try
                {
                    foreach (KeyValuePair<FileRow, Rect> item in bounds)
                    {
                        // With Ctrl, rows A and B selected beforehand and a box covering only C,
                        // all three end up selected. Without Ctrl, only rows touching the box stay
                        // selected.
                        bool selected = selection.IntersectsWith(item.Value) || (additive && initial.Contains(item.Key));
                        bool current = column.List.SelectedItems.Contains(item.Key);
                        if (selected && !current) column.List.SelectedItems.Add(item.Key);
                        else if (!selected && current) column.List.SelectedItems.Remove(item.Key);
                    }
                }
                finally { suppress = previous; }
                // The adorner draws in viewport coordinates, so the offset is subtracted back out.
                if (rectangle != null) rectangle.Update(new Rect(anchor - offset, origin - offset));
            };
            tab.Scroll.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Presses on rows, scrollbars, thumbs and double clicks are left to normal
                // handling.
                if (started || busy || tab.Rebuilding || e.ClickCount > 1 || e.OriginalSource is Thumb) return;
                DependencyObject source = e.OriginalSource as DependencyObject;
                if (TreeAncestor<ListBoxItem>(source) != null || TreeAncestor<ScrollBar>(source) != null) return;
                ListBox list = TreeAncestor<ListBox>(source);
                ModernColumn col = list == null ? null : tab.Columns.FirstOrDefault(c => c.List == list);
                if (col == null || col.View.Visibility != Visibility.Visible) return;
                ScrollViewer viewer = FindDragScroll(col.List);
                if (viewer == null) return;
                Point point = e.GetPosition(col.List);
                column = col;
                scroll = viewer;
                // Anchor and origin start at the same content point, so the box starts empty.
                anchor = origin = point + new Vector(viewer.HorizontalOffset, viewer.VerticalOffset);
                additive = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                initial = new HashSet<FileRow>(col.List.SelectedItems.OfType<FileRow>());
                bounds.Clear();
                // If capture fails, the gesture is abandoned before it starts and the selection is
                // left as it was.
                if (!tab.Scroll.CaptureMouse()) { column = null; scroll = null; return; }
                started = true;
                ending = false;
                e.Handled = true;
                tab.ActiveColumn = col;
                col.List.Focus();
                // Without Ctrl the selection clears as soon as the box starts.
                if (!additive)
                {
                    bool previous = suppress;
                    suppress = true;
                    try { col.List.SelectedItems.Clear(); }
                    finally { suppress = previous; }
                }
                layer = AdornerLayer.GetAdornerLayer(col.List);
                if (layer != null)
                {
                    rectangle = new SelectionBox(col.List, Brush("Accent"));
                    layer.Add(rectangle);
                }
                timer.Start();
                update();
            };
            tab.Scroll.PreviewMouseMove += (s, e) =>
            {
                if (!started || ending) return;
                // A move with the button already up ends the gesture as completed, in case the
                // release never arrived here.
                if (e.LeftButton != MouseButtonState.Pressed) { finish(true); return; }
                Point point = e.GetPosition(column.List);
                // The corner is clamped to the viewport before the offset is added; reaching
                // content further away relies on the timer's scrolling.
                origin = new Point(Math.Max(0, Math.Min(scroll.ViewportWidth, point.X)) + scroll.HorizontalOffset,
                    Math.Max(0, Math.Min(scroll.ViewportHeight, point.Y)) + scroll.VerticalOffset);
                e.Handled = true;
                update();
            };
            tab.Scroll.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (!started || e.ChangedButton != MouseButton.Left) return;
                e.Handled = true;
                finish(true);
            };
            tab.Scroll.PreviewKeyDown += (s, e) =>
            {
                if (!started || e.Key != Key.Escape) return;
                e.Handled = true;
                finish(false);
            };
            // Losing capture to something else keeps the selection made so far; unloading cancels
            // it.
            tab.Scroll.LostMouseCapture += (s, e) => { if (started) finish(true); };
            tab.Scroll.Unloaded += (s, e) => { if (started) finish(false); };
            timer.Tick += (s, e) =>
            {
                if (!started || ending) return;
                Point point = Mouse.GetPosition(column.List);
                // Scrolls one line per tick for each axis where the pointer is outside the
                // viewport.
                if (point.Y < 0) scroll.LineUp();
                else if (point.Y > scroll.ViewportHeight) scroll.LineDown();
                if (point.X < 0) scroll.LineLeft();
                else if (point.X > scroll.ViewportWidth) scroll.LineRight();
                // The corner is recomputed with the new offsets, so the selection grows as the
                // content scrolls under a still pointer.
                origin = new Point(Math.Max(0, Math.Min(scroll.ViewportWidth, point.X)) + scroll.HorizontalOffset,
                    Math.Max(0, Math.Min(scroll.ViewportHeight, point.Y)) + scroll.VerticalOffset);
                update();
            };
        }

        /// <summary>
        /// Draws the marquee over the list: an accent-colored outline with a 15% opacity fill. It
        /// ignores hit testing, so mouse events still reach the list, and it is clipped to the
        /// list's bounds.
        /// </summary>
        private sealed class SelectionBox : Adorner
        {
            private readonly Brush stroke, fill;
            private Rect area = Rect.Empty;

            internal SelectionBox(UIElement element, Brush accent) : base(element)
            {
                IsHitTestVisible = false;
                ClipToBounds = true;
                stroke = accent;
                // Opacity is set on a clone, leaving the accent brush itself unchanged.
                fill = accent.Clone();
                fill.Opacity = 0.15;
            }

            /// <summary>
            /// Stores the rectangle and requests a redraw; an empty rectangle draws nothing.
            /// </summary>
            internal void Update(Rect value)
            {
                area = value;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext drawing)
            {
                if (!area.IsEmpty) drawing.DrawRectangle(fill, new Pen(stroke, 1), area);
            }
        }
    }
}
