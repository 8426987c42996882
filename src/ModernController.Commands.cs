/*
 * Implements the browser's commands and keeps the toolbar, breadcrumbs, preview pane, menus and
 * theme in step with the active tab. Most commands read the current selection from the active
 * column, act through the clipboard, a prompt dialog or a shell file operation, then call Run with
 * Refresh, Restore or Preview to redraw. The shared `suppress` flag is set around programmatic
 * selection and text changes, and the `busy` flag stays set while a shell operation runs so
 * UpdateActions can disable the commands that change files. Folder and file-type icons are cached
 * in `icons` for reuse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorerColumns {
    internal sealed partial class ModernController {

        /// <summary>
        /// Walks up the visual tree from the given element itself and returns the first element of
        /// type T, or null once it passes the root.
        /// </summary>
        private static T Ancestor<T>(DependencyObject child) where T:DependencyObject { while (child!=null) { if (child is T) return (T)child; child=VisualTreeHelper.GetParent(child);} return null; }
        /// <summary>
        /// Caches one icon per key: every folder shares the "&lt;folder&gt;" entry and files share
        /// an entry per extension, so the first file fetched for an extension supplies the icon for
        /// all the others. The bitmap is frozen so the cached instance is immutable and can be
        /// shared.
        /// </summary>
        private ImageSource Icon(Entry e) {
            string key = e.Directory?"<folder>":Path.GetExtension(e.Path);
            ImageSource value;
            if (icons.TryGetValue(key,out value)) return value;
            System.Drawing.Icon icon = WindowsAppearance.FileIcon(e); var bmp=Imaging.CreateBitmapSourceFromHIcon(icon.Handle,Int32Rect.Empty,BitmapSizeOptions.FromWidthAndHeight(32,32)); bmp.Freeze();
            value=bmp; icons[key]=value; return value;
        }

        /// <summary>
        /// Filters only the last column, matching the tab's query anywhere in the name regardless
        /// of case. `suppress` is set while the filter changes the list's items. The footer then
        /// shows the visible count over the total, for example 3 of 10 rows matching gives "3 /
        /// 10".
        /// </summary>
        private void Filter(BrowserTab t) {
            if (t.Columns.Count==0) return; var col=t.Columns.Last(); suppress=true;
            var view=CollectionViewSource.GetDefaultView(col.List.ItemsSource);
            if (view!=null) view.Filter=o=>((FileRow)o).Name.IndexOf(t.Query,StringComparison.CurrentCultureIgnoreCase)>=0;
            suppress=false; col.Footer.Text=col.List.Items.Count+" / "+col.All.Count+" 个项目"; UpdateActions();
        }
        /// <summary>
        /// Returns an empty array when there is no active tab or column, so callers can test Length
        /// without checking for null.
        /// </summary>
        private Entry[] Selection() { return active==null || active.ActiveColumn==null ? new Entry[0] : active.ActiveColumn.List.SelectedItems.Cast<FileRow>().Select(r=>r.Item).ToArray(); }
        /// <summary>
        /// Returns the entry only when exactly one row is selected; with none or several it returns
        /// null.
        /// </summary>
        private Entry Selected() { var s=Selection(); return s.Length==1?s[0]:null; }
        /// <summary>
        /// A null Current means the home page. The search box is filled while `suppress` is set, so
        /// loading a tab's saved query is kept apart from user typing.
        /// </summary>
        private void UpdateChrome() {
            if (active==null) return; ApplyViewLayout(active); UpdateViewButton(); DrawTabs(); UpdateSidebar(); BuildCrumbs(); UpdateActions(); C<TextBlock>("StatusText").Text=active.Current==null?"主页 · 快速访问常用文件夹":active.Current; suppress=true;
            C<TextBox>("SearchBox").Text=active.Query; suppress=false;
        }
        /// <summary>
        /// Copy, cut and delete need at least one selected item, rename needs exactly one, and
        /// paste, new folder and search need a real folder. Every command is disabled while busy,
        /// except search. Up also needs the current folder to have a parent.
        /// </summary>
        private void UpdateActions() {
            if (active==null) return; int n=Selection().Length; bool loc=active.Current!=null && !busy;
            foreach (string id in new[]{"CopyButton","CutButton","DeleteButton"}) C<Button>(id).IsEnabled=n>0 && !busy;
            C<Button>("RenameButton").IsEnabled=n==1 && !busy; C<Button>("NewFolderButton").IsEnabled=loc; C<Button>("PasteButton").IsEnabled=loc;
            C<Button>("BackButton").IsEnabled=active.Back.Count>0 && !busy; C<Button>("ForwardButton").IsEnabled=active.Forward.Count>0 && !busy; C<Button>("UpButton").IsEnabled=loc && active.Current!=null && Directory.GetParent(active.Current)!=null;
            C<TextBox>("SearchBox").IsEnabled=loc;
            C<TextBlock>("SelectionStatus").Text=n==0?"":(n+" 个已选择");
        }
        private void BuildCrumbs() {
            // Closes the address editor if it was opened for another tab or another folder.
            if (!ReferenceEquals(addressTab, active) || !string.Equals(addressLocation,active.Current,StringComparison.OrdinalIgnoreCase)) HideAddress();
            var box=C<StackPanel>("Breadcrumbs"); box.Children.Clear();
            if (active.Current==null) { box.Children.Add(Button("⌂  主页",EditAddress)); C<Border>("AddressBorder").ToolTip="输入文件夹路径 (Ctrl+L / Alt+D)"; return; }
            // Builds one crumb path per level, for example C:\Users\Public\Music gives C:\,
            // C:\Users, C:\Users\Public and C:\Users\Public\Music.
            string root=Path.GetPathRoot(active.Current); var parts=new List<string>{ root }; string pathSoFar=root; string rest = active.Current.Substring(root.Length);
            foreach (string name in rest.Split(new[]{'\\'},StringSplitOptions.RemoveEmptyEntries)) { pathSoFar=Path.Combine(pathSoFar,name); parts.Add(pathSoFar); }
            // Clicking the crumb for the current folder starts address editing; any other crumb
            // navigates to that folder. Each crumb is followed by a "›" label.
            foreach (string p in parts) { var b=Button(ShortName(p),()=>{ if (Same(p,active.Current)) EditAddress(); else Run(()=>Go(active,p,true)); }); b.Padding=new Thickness(8,5,8,5); b.ToolTip=p; box.Children.Add(b); box.Children.Add(Label("›",14,"Secondary")); }
            // Scrolls to the end so the deepest crumb stays in view on long paths.
            C<ScrollViewer>("BreadcrumbScroll").ScrollToRightEnd();
            C<Border>("AddressBorder").ToolTip=active.Current + "\nCtrl+L 编辑地址";
        }
        private UIElement HomePage() {
            var panel = new StackPanel { Margin=new Thickness(30,28,30,25) };
            var title=Label("主页",26,"TextBrush"); title.FontWeight=FontWeights.SemiBold; panel.Children.Add(title);
            var sub=Label("从常用位置开始，沿着分栏轻松浏览文件。",12,"Secondary"); sub.Margin=new Thickness(0,9,0,30); panel.Children.Add(sub);
            panel.Children.Add(BuildHomePinnedSection()); panel.Children.Add(BuildHomeDrivesSection());
            return new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled };
        }
        /// <summary>
        /// MinWidth is cleared along with Width when hiding, because a MinWidth of 220 would keep
        /// the column from shrinking to zero. Grid column 1 holds the 4-pixel splitter.
        /// </summary>
        private void TogglePreview(bool show) {
            previewShown=show;
            var grid=C<Grid>("Workspace"); var column=C<ColumnDefinition>("PreviewColumn"); column.MinWidth=show?220:0; column.Width=new GridLength(show?288:0); grid.ColumnDefinitions[1].Width=new GridLength(show?4:0);
            C<Border>("PreviewPanel").Visibility=show?Visibility.Visible:Visibility.Collapsed; C<GridSplitter>("PreviewSplitter").Visibility=show?Visibility.Visible:Visibility.Collapsed;
            Color(C<Button>("PreviewToggle"), Control.BackgroundProperty, show?"Selection":"Surface");
            // Hiding increments `previewVersion`, cancels the folder summary and clears the loaded
            // document; showing previews the current single selection, or null when there isn't
            // one.
            if (!show) { previewVersion++; CancelFolderSummary(); ClearDocument(); }
            else if (active!=null) Run(()=>Preview(Selected()));
        }

        /// <summary>
        /// The menu takes the window's resources so the theme brush keys resolve inside it.
        /// </summary>
        private ContextMenu Menu(FrameworkElement target) { return new ContextMenu { Resources=W.Resources, PlacementTarget=target }; }
        /// <summary>
        /// Click actions run through Guard rather than being called directly.
        /// </summary>
        private void Item(ContextMenu menu,string name,Action action,bool enabled=true) { var m=new MenuItem{Header=name,IsEnabled=enabled}; m.Click+=(s,e)=>Guard(action); menu.Items.Add(m); }
        private ContextMenu FileMenu(BrowserTab tab, ModernColumn col) {
            var menu=Menu(col.List);
            // Items are rebuilt on each opening so their enabled states match the selection at
            // that moment. ActiveColumn is set first because Selection reads from it. `n==1` is
            // tested before `Selected().Directory`, so Selected is never null when dereferenced.
            menu.Opened += (s,e)=>{ tab.ActiveColumn=col; menu.Items.Clear(); int n=Selection().Length; Item(menu,"打开",OpenSelected,n==1); Item(menu,"在新标签页中打开",()=>{ var x=Selected(); if (x!=null && x.Directory) Run(()=>NewTab(x.Path)); },n==1 && Selected().Directory);
                menu.Items.Add(new Separator()); Item(menu,"剪切    Ctrl+X",()=>Copy(true),n>0); Item(menu,"复制    Ctrl+C",()=>Copy(false),n>0); Item(menu,"粘贴到此文件夹",()=>PasteInto(col.Path),true); Item(menu,"重命名    F2",Rename,n==1); Item(menu,"移到回收站",Delete,n>0);
                menu.Items.Add(new Separator()); Item(menu,"复制完整路径",CopyPath,true); };
            return menu;
        }
        private void MoreMenu() {
            var menu=Menu(C<Button>("MoreButton"));
            // The label and the action both test PinIndex, so the item pins the folder when it is
            // not pinned and unpins it when it is.
            Item(menu, active.Current!=null && PinIndex(active.Current)>=0 ? "取消固定当前文件夹":"固定当前文件夹", ()=>{ if (PinIndex(active.Current)>=0) UnpinFolder(active.Current); else PinFolders(new[]{active.Current}); }, active.Current!=null);
            // Toggles `hidden` and refreshes so the listing is reloaded with the new setting.
            menu.Items.Add(new Separator()); Item(menu, (hidden?"✓  ":"")+"显示隐藏项目", ()=>{hidden=!hidden;Run(Refresh);}, true);
            Item(menu,"复制当前文件夹路径",()=>{if(active.Current!=null)Clipboard.SetText(active.Current);},active.Current!=null);
            // The path is quoted so explorer.exe receives a path containing spaces as a single
            // argument.
            Item(menu,"在 Windows 资源管理器中打开",()=>{if(active.Current!=null)Process.Start(new ProcessStartInfo("explorer.exe","\""+active.Current+"\""){UseShellExecute=true});},active.Current!=null);
            menu.IsOpen=true;
        }
        private void SettingsMenu() {
            var menu=Menu(C<Button>("SettingsButton"));
            var header=new MenuItem{Header="外观主题",IsEnabled=false}; menu.Items.Add(header);
            // Each pair is split on '|' into a theme value and its label; `value` is a
            // per-iteration local, so each item's closure keeps its own value.
            foreach (string pair in new[]{"system|跟随 Windows","light|浅色","dark|深色"}) { var part=pair.Split('|'); string value=part[0]; Item(menu,(theme==value?"✓  ":"    ")+part[1],()=>{ ApplyTheme(value); SaveSettings(); },true); }
            menu.Items.Add(new Separator()); Item(menu,"图标库…",()=>ShowIconLibrary(null),true);
            Item(menu,"快捷键",()=>MessageBox.Show(W,"Ctrl+T  新建标签页\nCtrl+W  关闭标签页\nCtrl+Tab  切换标签页\nCtrl+L / Alt+D  编辑地址\nCtrl+F  筛选当前文件夹\nAlt+左 / 右  后退 / 前进\nAlt+上  上级文件夹\nF5  刷新    F2  重命名\nCtrl+C / X / V  复制 / 剪切 / 粘贴\nCtrl+Shift+N  新建文件夹\nDelete  移到回收站","快捷键"),true);
            menu.IsOpen=true;
        }
        private void ApplyTheme(string value) {
            theme=value; bool dark=(value=="dark");
            // For "system", a missing key, a missing value (default 1) or a registry error leaves
            // `dark` false, so the light palette is used.
            if (value=="system") {
                // Check if dark mode is enabled in personalize settings
                try { using (var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) { dark = key!=null && Convert.ToInt32(key.GetValue("AppsUseLightTheme",1))==0; } } catch { }
            }
            // The key and colour arrays are paired by index and must stay the same length, nine
            // entries each.
            string[] keys = { "AppBg","Surface","Inset","Hover","Selection","TextBrush","Secondary","Line","Accent" };
            string[] colors = dark ? new[]{ "#202020","#272727","#2D2D2D","#383838","#344B60","#F2F2F2","#B6B6B6","#3B3B3B","#60CDFF" } : new[]{ "#F3F3F3","#FFFFFF","#FAFAFA","#EAEAEA","#E5F1FB","#202020","#6B6B6B","#E7E7E7","#0067C0" };
            for (int i=0; i<keys.Length; i++) W.Resources[keys[i]]=new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
        }

        /// <summary>
        /// In view mode 0 a selected folder is opened by selecting it within its column; other
        /// modes navigate the tab to it. Files are opened through the shell. The tab and column are
        /// captured before Run so later changes to `active` do not affect the call.
        /// </summary>
        private void OpenSelected() { Entry e=Selected(); if (e==null) return; if (e.Directory) { if (active.ViewMode!=0) Run(()=>Go(active,e.Path,true)); else { var tab=active;var col=tab.ActiveColumn; Run(()=>Select(tab,col,true)); } } else Process.Start(new ProcessStartInfo(e.Path){UseShellExecute=true}); }
        /// <summary>
        /// With no single selection, the current folder's path is copied instead.
        /// </summary>
        private void CopyPath() { var e=Selected(); var p=e==null?active.Current:e.Path; if (p!=null) Clipboard.SetText(p); }
        private void Copy(bool cut) {
            string[] paths=Selection().Select(e=>e.Path).ToArray(); if (paths.Length==0) return;
            // Preferred DropEffect uses the Windows drop-effect values: 2 marks a move (cut) and 5
            // is copy plus link. Passing true keeps the data on the clipboard after the
            // application exits.
            var data=new DataObject(); var list=new System.Collections.Specialized.StringCollection(); list.AddRange(paths); data.SetFileDropList(list); data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut?2:5))); Clipboard.SetDataObject(data,true);
            C<TextBlock>("StatusText").Text=(cut?"已剪切 ":"已复制 ")+paths.Length+" 个项目，选择目标文件夹后粘贴。";
        }
        private void Paste() { if (active!=null && active.Current!=null) PasteInto(active.Current); }
        private void PasteInto(string target) {
            // A move is detected by bit 2 in the first four bytes: 2 gives 2&2 = 2, a move, while
            // 5 gives 5&2 = 0, a copy.
            if (busy || !Clipboard.ContainsFileDropList()) return; string[] paths=Clipboard.GetFileDropList().Cast<string>().ToArray(); bool move=false; var data=Clipboard.GetDataObject(); var effect=data.GetData("Preferred DropEffect") as MemoryStream; if (effect!=null) { var b=effect.ToArray(); move=b.Length>=4 && (BitConverter.ToInt32(b,0)&2)!=0; }
            // The clipboard is cleared only after a move succeeds and none of the sources still
            // exists. The view is refreshed in every case.
            bool ok=Operate(move?1u:2u,paths,target); if (move && ok && paths.All(p=>!File.Exists(p) && !Directory.Exists(p))) Clipboard.Clear(); Run(Refresh);
        }
        /// <summary>
        /// The operation codes are the shell's move (1), copy (2) and delete (3). Flag 0x40 allows
        /// undo, so deletions go to the Recycle Bin, and 0x0008 makes the shell rename on a name
        /// collision.
        /// </summary>
        private bool Operate(uint operation,string[] paths,string target,bool renameOnCollision=false) {
            if (paths.Length==0) return false; if (paths.Any(p=>p.Length>=248) || target!=null && target.Length>=248) throw new IOException("此版本暂不支持超过 247 个字符的文件路径。");
            // Blocks copying or moving a folder into itself or a subfolder. A target of C:\A\B
            // gives "C:\A\B\", which starts with "C:\A\", so a source of C:\A is refused. The
            // trailing backslash stops C:\AB from matching C:\A.
            if (operation==1 || operation==2) { string parent=Path.GetFullPath(target).TrimEnd('\\')+"\\"; foreach (string p in paths) if (Directory.Exists(p) && (Same(p,target) || parent.StartsWith(Path.GetFullPath(p).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))) throw new IOException("不能把文件夹复制或移动到它自身及其子文件夹。"); }
            CancelFolderSummary(); ClearDocument(); busy=true; UpdateActions();
            // The source and target lists are null-separated and end with a double null. A nonzero
            // code aborted by the user returns false without throwing.
            try { var op=new Native.FileOp{hwnd=new WindowInteropHelper(W).Handle,operation=operation,from=string.Join("\0",paths)+"\0\0",to=target==null?null:target+"\0\0",flags=(ushort)(0x40|(renameOnCollision?0x0008:0)),title="文件管理器"}; int code=Native.SHFileOperation(ref op); if (code!=0 && !op.aborted) throw new IOException("Windows 未能完成文件操作，错误代码："+code); return code==0 && !op.aborted; }
            finally { busy=false; UpdateActions(); }
        }
        /// <summary>
        /// Returns the edited text, or null when the dialog is cancelled or closed.
        /// </summary>
        private string Prompt(string title,string initial) {
            var dialog=new Window { Title=title, Owner=W, Width=410, Height=185, ResizeMode=ResizeMode.NoResize, WindowStartupLocation=WindowStartupLocation.CenterOwner, Background=Brush("Surface"), Foreground=Brush("TextBrush"), FontFamily=W.FontFamily, FontSize=12 };
            dialog.Resources=W.Resources;
            var panel=new StackPanel{Margin=new Thickness(22)}; panel.Children.Add(Label(title,14,"TextBrush")); var edit=new TextBox{Text=initial,Margin=new Thickness(0,12,0,16)}; panel.Children.Add(edit);
            var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; var cancel=Button("取消",()=>dialog.DialogResult=false); cancel.IsCancel=true; var ok=Button("确定",()=>dialog.DialogResult=true); ok.IsDefault=true; ok.Margin=new Thickness(10,0,0,0); Color(ok,Control.BackgroundProperty,"Selection"); buttons.Children.Add(cancel); buttons.Children.Add(ok); panel.Children.Add(buttons); dialog.Content=panel;
            dialog.Loaded += (s,e)=>{edit.Focus();edit.SelectAll();}; return dialog.ShowDialog()==true ? edit.Text : null;
        }
        /// <summary>
        /// After the refresh, the created folder is selected by the path that CreateFolder returns.
        /// </summary>
        private void NewFolder() { if (active==null || active.Current==null || busy) return; string name=Prompt("新建文件夹","新建文件夹"); if (name==null) return; string path=Files.CreateFolder(active.Current,name); Run(async()=>{await Refresh();SelectPath(path);}); }
        /// <summary>
        /// If the tab's current or root folder is the renamed folder or lies inside it, that
        /// location is reset to the renamed item's parent; renaming C:\A\Old while viewing
        /// C:\A\Old\Sub restores C:\A. The renamed item is then selected.
        /// </summary>
        private void Rename() { Entry e=Selected(); if (e==null || busy) return; string name=Prompt("重命名",e.Name); if (name==null || name==e.Name) return; ClearDocument(); string result=Files.RenameItem(e,name); var tab=active; var loc=Snapshot(tab); if (e.Directory && (Same(loc.Current,e.Path) || loc.Current.StartsWith(e.Path.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))) loc.Current=Path.GetDirectoryName(result); if (e.Directory && (Same(loc.Root,e.Path) || loc.Root.StartsWith(e.Path.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))) loc.Root=Path.GetDirectoryName(result); loc.Selection=result; Run(()=>Restore(tab,loc)); }
        /// <summary>
        /// Does nothing unless the user confirms with OK. Delete uses operation 3 with no target,
        /// then refreshes.
        /// </summary>
        private void Delete() { var selected=Selection(); if (selected.Length==0 || busy) return; if (MessageBox.Show(W,"将选中的 "+selected.Length+" 个项目移到回收站？\nWindows 会提示无法回收的项目。","移到回收站",MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK) return; Operate(3,selected.Select(e=>e.Path).ToArray(),null); Run(Refresh); }
        /// <summary>
        /// Searches columns from left to right and selects only the first row whose path matches,
        /// with `suppress` set during the change. The new selection is then scrolled into view and
        /// previewed.
        /// </summary>
        private void SelectPath(string path) { if (active==null) return; foreach (ModernColumn col in active.Columns) { var row=col.All.FirstOrDefault(r=>Same(r.Item.Path,path)); if (row!=null) { suppress=true; col.List.SelectedItem=row; active.ActiveColumn=col; suppress=false; col.List.ScrollIntoView(row); UpdateActions(); Run(()=>Preview(row.Item)); return; } } }
    }
}
