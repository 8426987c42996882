/*
 * Handles keyboard shortcuts, the native shell context menu on column lists, the document-preview
 * layout and teardown, and the pinned-folder list shown in the sidebar. Every pin edit copies
 * `places`, changes the copy and hands it to CommitPlaces. CommitPlaces saves the copy when a
 * settings path is set, replaces the live list, rebuilds the sidebar and refreshes the home page
 * of tabs that have no folder open. LoadPinnedPlaces sets that settings path, so it must run
 * before commits can persist anything. Keyboard and menu handlers return early while `busy` is set
 * and route their work through Guard and Run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ExplorerColumns {
    internal sealed partial class ModernController {
        void Keys(object sender, KeyEventArgs e) {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+D and the Alt+arrow shortcuts only match after this substitution.
            if(busy)return; bool ctrl=(Keyboard.Modifiers&ModifierKeys.Control)!=0, shift=(Keyboard.Modifiers&ModifierKeys.Shift)!=0, alt=(Keyboard.Modifiers&ModifierKeys.Alt)!=0; Key key=e.Key==Key.System?e.SystemKey:e.Key; Action action=null;
            // Ctrl+Tab steps forward and Ctrl+Shift+Tab backward by adding Count-1 modulo Count;
            // with 4 tabs and the first active, Shift gives (0+3)%4=3, the last tab.
            if(ctrl&&key==Key.T)action=()=>Run(()=>NewTab(null)); else if(ctrl&&key==Key.W)action=()=>CloseTab(active); else if(ctrl&&key==Key.Tab)action=()=>{int i=tabs.IndexOf(active);Switch(tabs[(i+(shift?tabs.Count-1:1))%tabs.Count]);}; else if((ctrl&&key==Key.L)||(alt&&key==Key.D))action=EditAddress; else if(ctrl&&key==Key.F)action=()=>{C<TextBox>("SearchBox").Focus();C<TextBox>("SearchBox").SelectAll();};
            else if(alt&&key==Key.Left)action=()=>Run(()=>MoveHistory(false)); else if(alt&&key==Key.Right)action=()=>Run(()=>MoveHistory(true)); else if(alt&&key==Key.Up)action=Up; else if(key==Key.F5)action=()=>Run(Refresh); else if(!(Keyboard.FocusedElement is TextBox)&&!C<Grid>("DocumentPreview").IsKeyboardFocusWithin){
                if(ctrl&&key==Key.A)action=SelectAllFiles; else if(ctrl&&key==Key.C)action=()=>Copy(false); else if(ctrl&&key==Key.X)action=()=>Copy(true); else if(ctrl&&key==Key.V)action=Paste;
                else if(ctrl&&shift&&key==Key.N)action=NewFolder; else if(key==Key.F2)action=Rename; else if(key==Key.Delete)action=Delete; else if(key==Key.Return)action=OpenSelected; else if(key==Key.Right&&active!=null&&active.ViewMode==0&&Selected()!=null&&Selected().Directory)action=OpenSelected; }
            // Handled is set only when a shortcut matched, so unmatched keys still reach the
            // focused control.
            if(action!=null){e.Handled=true;Guard(action);}
        }
        /// <summary>
        /// Enabled gives the document preview flush margins and no heading, and splits the
        /// workspace 3:2 with a 220 minimum for the file column; disabled restores the margins, a
        /// 1-star file column and a fixed 288 preview width.
        /// </summary>
        private void SetDocumentLayout(bool enabled)
        {
            C<DockPanel>("PreviewLayout").Margin = enabled ? new Thickness(0) : new Thickness(20, 12, 20, 16);
            C<Grid>("PreviewHeading").Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            var columns = C<Grid>("Workspace").ColumnDefinitions; columns[0].MinWidth = enabled ? 220 : 0; columns[0].Width = new GridLength(enabled ? 3 : 1, GridUnitType.Star);
            // The preview column is resized only while the preview is shown, so a hidden preview
            // is not reopened by this call.
            if (previewShown) C<ColumnDefinition>("PreviewColumn").Width = enabled ? new GridLength(2, GridUnitType.Star) : new GridLength(288);
        }
        private static void DocumentNote(TextBlock note, string message, bool visible)
        {
            note.Text = message; note.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Tears down any document preview and returns to the details panel: the native preview is
        /// disposed before the host's children are removed, then the office package is released.
        /// </summary>
        private void ClearDocument()
        {
            if (nativePreview != null) { nativePreview.Dispose(); nativePreview = null; }
            C<Grid>("DocumentPreview").Children.Clear(); if (officePackage != null) { officePackage.Dispose(); officePackage = null; }
            C<Grid>("DocumentPreview").Visibility = Visibility.Collapsed; C<ScrollViewer>("DetailsPreview").Visibility = Visibility.Visible;
            // The layout is restored only if document mode was on, then the mode flag and status
            // are reset together.
            if (documentMode) SetDocumentLayout(false); documentMode = false; DocumentStatus = null;
        }
        /// <summary>
        /// Shows the shell's context menu for the column's selection, or for the folder background
        /// when nothing is selected; clicks on a tab other than the active one are ignored.
        /// </summary>
        void NativeContext(BrowserTab tab, ModernColumn col, System.Windows.Point location)
        {
            if (busy || tab != active) return; tab.ActiveColumn = col; var selected = Selection();
            System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(W).Handle);
            bool shown = false, custom = false;
            // The menu receives the main window handle, the column folder, the selected paths,
            // whether Shift is held and whether the clipboard holds a file drop list;
            // TryCustomCommand intercepts app verbs before the shell runs them.
            using (ShellMenu menu = new ShellMenu(source.Handle, col.Path, selected.Select(x => x.Path).ToArray(), (Keyboard.Modifiers & ModifierKeys.Shift) != 0, Clipboard.ContainsFileDropList()))
                shown = menu.Show(source, (int)location.X, (int)location.Y, path => TryCustomCommand(path, col, x => custom = x, out _));
            // A refresh follows only when Show returned true and no custom verb ran, because the
            // custom verbs refresh on their own.
            if (shown && !custom) Run(Refresh);
        }
        /// <summary>
        /// Runs the app's own verbs that ShellMenu adds to a folder-background menu, in that
        /// column's folder, and the shell's "rename" on that column's selection (the menu is
        /// queried with CMF_CANRENAME, so the host renames), and reports them as custom so the
        /// shell runs nothing and no second refresh follows; any other verb is left to the shell.
        /// </summary>
        bool TryCustomCommand(string verb, ModernColumn column, Action<bool> reportCustom, out string folder)
        {
            // `folder` is set first and reset to null for verbs this method does not handle.
            folder = column.Path;
            if (verb == "app.refresh") Run(Refresh);
            else if (verb == "app.paste") PasteInto(folder);
            else if (verb == "rename") Rename();
            else if (verb == "app.newfolder")
            {
                string name = Prompt("新建文件夹", "新建文件夹");
                // The new folder is selected only after the awaited refresh, so its item exists in
                // the list; a cancelled prompt creates nothing.
                if (name != null) { string path = Files.CreateFolder(folder, name); Run(async () => { await Refresh(); SelectPath(path); }); }
            }
            else { folder = null; return false; }
            reportCustom(true);
            return true;
        }
        /// <summary>
        /// Replaces the WPF context menu on a column list with the native shell menu for mouse and
        /// keyboard.
        /// </summary>
        void BindNativeMenu(BrowserTab tab, ModernColumn col)
        {
            col.List.ContextMenu = null;
            // Right-clicking an unselected item makes it the only selection, clicking a selected
            // item keeps a multi-selection, and clicking empty space clears it; `suppress` is
            // raised while the selection changes.
            col.List.PreviewMouseRightButtonDown += (sender, e) => { ListBoxItem item = Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject); suppress = true; if (item == null) col.List.SelectedItems.Clear(); else if (!item.IsSelected) { col.List.SelectedItems.Clear(); item.IsSelected = true; } suppress = false; tab.ActiveColumn = col; UpdateActions(); Run(() => Preview(Selected())); e.Handled = true; };
            // The menu opens on button release at the pointer's screen position.
            col.List.PreviewMouseRightButtonUp += (sender, e) => { e.Handled = true; System.Windows.Point screen = col.List.PointToScreen(e.GetPosition(col.List)); Guard(() => NativeContext(tab, col, screen)); };
            // The Apps key or Shift+F10 anchors the menu 20,20 inside the selected item's
            // container, or inside the list itself when no container exists.
            col.List.PreviewKeyDown += (sender, e) => { if (e.Key == Key.Apps || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)) { e.Handled = true; FrameworkElement anchor = col.List.ItemContainerGenerator.ContainerFromItem(col.List.SelectedItem) as FrameworkElement; System.Windows.Point screen = (anchor ?? col.List).PointToScreen(new System.Windows.Point(20, 20)); Guard(() => NativeContext(tab, col, screen)); } };
        }
        /// <summary>
        /// Writes each dictionary key as a zip entry whose content is the value, encoded as UTF-8
        /// without a byte-order mark.
        /// </summary>
        private static void Package(string path, Dictionary<string, string> parts)
        {
            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (KeyValuePair<string, string> part in parts)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                        writer.Write(part.Value);
        }
        /// <summary>
        /// Writes a minimal one-page PDF with five objects, recording each object's byte offset to
        /// build the cross-reference table.
        /// </summary>
        private static void PdfFixture(string path)
        {
            string[] objects = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", "" };
            string content = "BT /F1 25 Tf 55 745 Td (Embedded PDF preview) Tj /F1 14 Tf 0 -50 Td (This is a local verification document.) Tj 0 -30 Td (No user files were changed.) Tj ET";
            // /Length must be the stream's byte count; the content is ASCII, so the byte count
            // equals the character count.
            objects[4] = "<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream";
            using (FileStream file = File.Create(path))
            {
                List<long> offsets = new List<long>();
                Action<string> write = s => { byte[] bytes = Encoding.ASCII.GetBytes(s); file.Write(bytes, 0, bytes.Length); };
                write("%PDF-1.4\n");
                // Each offset is taken before its object is written, and object numbers are
                // 1-based to match the references inside the objects.
                for (int i = 0; i < objects.Length; i++) { offsets.Add(file.Position); write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n"); }
                long xref = file.Position;
                // "0 6" covers the free entry for object 0 plus the five objects, listed in the
                // same order as `offsets`.
                write("xref\n0 6\n0000000000 65535 f \n");
                foreach (long offset in offsets) write(offset.ToString("0000000000") + " 00000 n \n");
                // startxref points back to the byte position where the xref table begins.
                write("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");
            }
        }
        private static bool HasFolderDrop(IDataObject data)
        {
            return data.GetDataPresent(FolderPinDragFormat) || data.GetDataPresent(DataFormats.FileDrop);
        }
        private static string[] FolderDropPaths(IDataObject data)
        {
            // The pin drag format wins over a plain file drop; any payload that is not a string
            // array yields an empty array.
            object payload = data.GetDataPresent(FolderPinDragFormat) ? data.GetData(FolderPinDragFormat) : data.GetData(DataFormats.FileDrop);
            return payload as string[] ?? new string[0];
        }
        private void LoadPinnedPlaces()
        {
            // Glyphs are assigned by list position, and positions past the end share the last
            // glyph; with 9 places, the 7th to 9th all get the last one.
            string[] glyphs = { "\uE8B7", "\uE7F4", "\uE896", "\uE8A5", "\uEB9F", "\uE8D6", "\uE714" };
            // Glyphs are keyed by path and assigned from the list as it stands before the saved
            // file is read.
            for (int i = 0; i < this.places.Count; i++)
                this.placeGlyphs[this.places[i].Value] = glyphs[Math.Min(i, glyphs.Length - 1)];
            // In testing mode pinnedSettingsPath stays null, so CommitPlaces changes the list
            // without saving it.
            if (this.testing)
                return;
            this.pinnedSettingsPath = Path.Combine(this.settings, "pinned-folders.xml");
            if (!File.Exists(this.pinnedSettingsPath))
                return;
            // If loading fails, the current list is kept and the error is shown in the status bar.
            try
            {
                List<KeyValuePair<string, string>> loaded = PinnedStore.Load(this.pinnedSettingsPath);
                this.places.Clear();
                this.places.AddRange(loaded);
            }
            catch (Exception exception)
            {
                C<TextBlock>("StatusText").Text = "固定访问配置未能读取，暂用默认列表：" + exception.Message;
            }
        }
        private void CommitPlaces(List<KeyValuePair<string, string>> changed)
        {
            // Saving happens before the live list changes, so if Save throws, `places` and the
            // sidebar keep their old state.
            if (this.pinnedSettingsPath != null)
                PinnedStore.Save(this.pinnedSettingsPath, changed);
            this.places.Clear();
            this.places.AddRange(changed);
            BuildSidebar();
            UpdateSidebar();
            // Refresh empty-state cards in every tab; open directories stay untouched.
            foreach (BrowserTab tab in this.tabs.Where(t => t.Current == null))
            {
                tab.Page = HomePage();
                if (tab == active)
                    C<ContentControl>("PageHost").Content = tab.Page;
            }
        }
        private int PinIndex(string path)
        {
            // Returns -1 when the path is not pinned; paths are compared with Same rather than by
            // plain string equality.
            return this.places.FindIndex(p => Same(p.Value, path));
        }
        private void PinFolders(IEnumerable<string> paths)
        {
            List<KeyValuePair<string, string>> changed = this.places.ToList();
            int created = 0;
            foreach (string input in paths)
            {
                string path = PinnedStore.Normalize(input);
                // One missing folder throws and aborts the whole batch, so nothing is committed,
                // not even for the paths before it.
                if (!Directory.Exists(path))
                    throw new DirectoryNotFoundException("文件夹不存在或暂时无法访问：\n" + path);
                // Paths already pinned, including repeats within the same input, are skipped
                // because `changed` grows as the loop runs.
                if (changed.Any(x => Same(x.Value, path)))
                    continue;
                string display = ShortName(path);
                if (display.Length > 60)
                    display = display.Substring(0, 60);
                changed.Add(new KeyValuePair<string, string>(display, path));
                created++;
            }
            // When nothing new was added, the status bar reports that and the list is not
            // committed.
            if (created == 0) { C<TextBlock>("StatusText").Text = "此文件夹已经在快速访问中。"; return; }
            CommitPlaces(changed);
            C<TextBlock>("StatusText").Text = "已添加 " + created + " 个固定文件夹。";
        }
        private void UnpinFolder(string path)
        {
            int index = PinIndex(path);
            if (index < 0)
                return;
            List<KeyValuePair<string, string>> changed = this.places.ToList();
            changed.RemoveAt(index);
            CommitPlaces(changed);
            C<TextBlock>("StatusText").Text = "已取消固定，文件夹和其中的文件保持不变。";
        }
        private void RenamePin(string path, string name)
        {
            int index = PinIndex(path);
            if (index < 0)
                return;
            List<KeyValuePair<string, string>> changed = this.places.ToList();
            changed[index] = new KeyValuePair<string, string>(PinnedStore.DisplayName(name), changed[index].Value);
            CommitPlaces(changed);
            C<TextBlock>("StatusText").Text = "已修改显示名称。";
        }
        private void MovePin(string path, int offset)
        {
            // Moves by `offset` positions; a move past either end is ignored, for example index 2
            // with offset -1 goes to index 1.
            int index = PinIndex(path), target = index + offset;
            if (index < 0 || target < 0 || target >= this.places.Count)
                return;
            List<KeyValuePair<string, string>> changed = this.places.ToList();
            KeyValuePair<string, string> item = changed[index];
            changed.RemoveAt(index);
            changed.Insert(target, item);
            CommitPlaces(changed);
        }
        /// <summary>
        /// Moves `source` to just before `target`, or to the end when `target` is null.
        /// </summary>
        private void MovePinBefore(string source, string target)
        {
            int index = PinIndex(source), targetIndex = target == null ? this.places.Count : PinIndex(target);
            if (index < 0 || targetIndex < 0 || Same(source, target))
                return;
            List<KeyValuePair<string, string>> changed = this.places.ToList();
            KeyValuePair<string, string> item = changed[index];
            changed.RemoveAt(index);
            // Removing the item first shifts every later index down by one. Moving index 1 before
            // index 4 in a list of 5 inserts at 3, just ahead of the former item 4; a null target
            // gives 5-1=4, which appends.
            if (index < targetIndex) targetIndex--;
            changed.Insert(targetIndex, item);
            CommitPlaces(changed);
        }
        private void ChoosePinnedFolder()
        {
            // The dialog starts in the active tab's folder, or in the home path when no folder is
            // open, and the window handle is wrapped to own the WinForms dialog.
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择要添加到快速访问的文件夹", ShowNewFolderButton = false, SelectedPath = active != null && active.Current != null ? active.Current : HomePath() })
                if (dialog.ShowDialog(new PinnedDialogOwner(new System.Windows.Interop.WindowInteropHelper(this.W).Handle)) == System.Windows.Forms.DialogResult.OK)
                    PinFolders(new[] { dialog.SelectedPath });
        }
        private void AddPinMenu(FrameworkElement target)
        {
            ContextMenu menu = Menu(target);
            // "Pin current folder" is enabled only when a folder is open and not already pinned.
            Item(menu, "固定当前文件夹", () => PinFolders(new[] { active.Current }), active != null && active.Current != null && PinIndex(active.Current) < 0);
            Item(menu, "选择文件夹…", ChoosePinnedFolder, true);
            // Typed paths lose surrounding whitespace and quotes, and environment variables are
            // expanded before pinning.
            Item(menu, "输入文件夹路径…", () => { string value = Prompt("添加固定文件夹", active != null ? active.Current ?? "" : ""); if (value != null) PinFolders(new[] { Environment.ExpandEnvironmentVariables(value.Trim().Trim('"')) }); }, true);
            menu.IsOpen = true;
        }
        private ContextMenu CreatePinMenu(FrameworkElement target, KeyValuePair<string, string> entry)
        {
            ContextMenu menu = Menu(target);
            // The items are rebuilt each time the menu opens, so the move items' enabled state
            // follows the entry's current index; the index is looked up by path because `entry` is
            // captured when the menu is created.
            Action populate = delegate ()
            {
                menu.Items.Clear();
                int index = PinIndex(entry.Value);
                Item(menu, "在新标签页中打开", () => Run(() => NewTab(entry.Value)), true);
                menu.Items.Add(new Separator());
                Item(menu, "更改图标…", () => ShowIconLibrary(entry.Value), true);
                Item(menu, "修改显示名称…", () => { string value = Prompt("修改显示名称", entry.Key); if (value != null) RenamePin(entry.Value, value); }, true);
                Item(menu, "上移", () => MovePin(entry.Value, -1), index > 0);
                Item(menu, "下移", () => MovePin(entry.Value, 1), index >= 0 && index < this.places.Count - 1);
                menu.Items.Add(new Separator());
                // Unpinning the shortcut never deletes or changes the folder itself.
                Item(menu, "取消固定（保留文件夹）", () => UnpinFolder(entry.Value), true);
            };
            menu.Opened += delegate { populate(); }; populate(); return menu;
        }
    }
}
