/*
 * Controls a tabbed, column-style file browser window whose named XAML controls are looked up with
 * C<T> and wired once in the constructor, after branding, places, pinned places and place icons
 * are loaded and before settings, theme and sidebar are applied. Button handlers run through
 * Guard, so any exception ends in Error, which writes the status bar and shows a dialog, or
 * rethrows in test mode. One BrowserTab in tabs is active at a time; Switch puts its page into
 * PageHost, and Back/Forward stacks of Location snapshots carry its history. Appearance and the
 * last folder persist as text files under the local application data ColumnFiles folder.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using FormClipboard = System.Windows.Forms.Clipboard;
using FormDataFormats = System.Windows.Forms.DataFormats;
using FormDragDropEffects = System.Windows.Forms.DragDropEffects;
using FormDataObject = System.Windows.Forms.DataObject;
using FormMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using FormLabel = System.Windows.Forms.Label;
using FormButton = System.Windows.Forms.Button;
using FormMessageBox = System.Windows.Forms.MessageBox;
using NativeOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;

namespace ExplorerColumns {
  internal sealed partial class ModernController {
    private const string PinDragFormat = "ColumnFiles.PinnedFolder";
    private const string FolderPinDragFormat = "ColumnFiles.FolderPins";
    internal readonly Window W;
    private readonly List<BrowserTab> tabs = new List<BrowserTab>();
    private BrowserTab active;
    /// <summary>
    /// suppress stops the SearchBox handler from copying text into the tab's Query while Switch
    /// sets it; busy blocks closing the window or a tab; closing silences Error once shutdown has
    /// begun.
    /// </summary>
    private bool hidden, previewShown=true, descending, suppress, busy, closing;
    /// <summary>
    /// In test mode settings are neither read nor written, Start opens the home page instead of the
    /// last folder, and Error rethrows instead of showing a dialog.
    /// </summary>
    private bool testing;
    private string theme = "system";
    private readonly Dictionary<string,ImageSource> icons=new Dictionary<string,ImageSource>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folder holding appearance.txt and last-folder.txt; SaveSettings creates it when missing.
    /// </summary>
    private readonly String settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ColumnFiles");
    private int sortMode;
    private int previewVersion;
    private OfficePackage officePackage;
    private NativePreviewHost nativePreview;
    private bool documentMode;
    internal string DocumentStatus;
    private string pinnedSettingsPath;
    private readonly List<KeyValuePair<string,string>> places=new List<KeyValuePair<string,string>>();
    private readonly Dictionary<string,string> placeGlyphs=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string,string> placeIconChoices=
      new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string,ImageSource> placeIconImages=new Dictionary<string,ImageSource>();
    private BrowserTab addressTab;
    private string addressLocation;
    private string iconSettingsFile,iconAssetsFolder;
    private int defaultViewMode;
    private bool foldersFirst=true,naturalNames=true;
    private CancellationTokenSource folderSummaryCancel;
    /// <summary>
    /// Begins as an already-completed task, so it can be awaited before any summary has run.
    /// </summary>
    private Task folderSummaryTask=Task.FromResult(0);
    /// <summary>
    /// Lets at most two holders in at once; both initial and maximum counts are 2.
    /// </summary>
    private readonly SemaphoreSlim folderSummarySlots=new SemaphoreSlim(2,2);
    private bool draggingFiles;
    private bool internalFileDrop;
    private FileDropHighlight fileDropHighlight;
    private System.Windows.Documents.AdornerLayer fileDropLayer;
    private UIElement fileDropElement;
    /// <summary>
    /// Windows natural-order comparison, which compares digit runs as numbers, so "file2" sorts
    /// before "file10".
    /// </summary>
    [DllImport("shlwapi.dll",CharSet=CharSet.Unicode)] private static extern int StrCmpLogicalW(string a,string b);
    /// <summary>
    /// Settings load after Wire and before ApplyTheme(theme), because they may replace the default
    /// "system" theme; BuildSidebar comes last so the pinned and icon data loaded earlier exist
    /// when its buttons are made.
    /// </summary>
    internal ModernController(Window window,bool test){W=window;testing=test;LoadBranding();BuildPlaces();LoadPinnedPlaces();LoadPlaceIcons();Wire();LoadSettings();ApplyTheme(theme);BuildSidebar();}
    /// <summary>
    /// Returns null when the name is missing or the element has another type; callers dereference
    /// the result directly, so a wrong name throws at that call.
    /// </summary>
    private T C<T>(string name) where T:class {return W.FindName(name) as T;}
    private System.Windows.Media.Brush Brush(string key){return (System.Windows.Media.Brush)W.FindResource(key);}
    /// <summary>
    /// A resource reference follows later changes to the keyed resource, so a theme switch
    /// recolours the element, unlike Brush, which reads the value once.
    /// </summary>
    private void Color(FrameworkElement element,DependencyProperty prop,string key){element.SetResourceReference(prop,key);}
    private System.Windows.Controls.TextBlock Label(string text,double size,string color){var x=new System.Windows.Controls.TextBlock{Text=text,FontSize=size,VerticalAlignment=VerticalAlignment.Center};Color(x,System.Windows.Controls.TextBlock.ForegroundProperty,color);return x;}
    /// <summary>
    /// The click handler goes through Guard, so a failing action reports its error instead of
    /// escaping the event.
    /// </summary>
    private System.Windows.Controls.Button Button(string title,Action action){var x=new System.Windows.Controls.Button{Content=title};x.Click+=delegate{Guard(action);};return x;}
    private void Click(string name,Action action){C<System.Windows.Controls.Button>(name).Click+=delegate{Guard(action);};}
    private void Guard(Action action){try{action();}catch(Exception e){Error(e);}}
    /// <summary>
    /// Does nothing once closing is set, so teardown errors stay silent; otherwise the message goes
    /// to the status bar before the dialog or the test-mode rethrow.
    /// </summary>
    private void Error(Exception e){if(closing)return;C<System.Windows.Controls.TextBlock>("StatusText").Text=e.Message;if(testing)throw new InvalidOperationException("Verification error",e);MessageBox.Show(W,e.Message,"无法完成操作",MessageBoxButton.OK,MessageBoxImage.Asterisk);}
    /// <summary>
    /// Prefers the "工作" subfolder of the user profile and falls back to the profile itself when
    /// that folder does not exist.
    /// </summary>
    private string HomePath(){string value=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"工作");return Directory.Exists(value)?value:Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);}
    /// <summary>
    /// A missing or unreadable file, or a saved folder that no longer exists, falls back to
    /// HomePath.
    /// </summary>
    private string LastFolder(){try{string value=File.ReadAllText(Path.Combine(settings,"last-folder.txt"),Encoding.UTF8).Trim();if(Directory.Exists(value))return value;}catch{}return HomePath();}
    /// <summary>
    /// The first line is taken as the theme only if it is "system", "light" or "dark"; any second
    /// line other than "hidden" shows the preview; all lines then go to LoadBrowserPreferences. Any
    /// read error keeps the defaults.
    /// </summary>
    private void LoadSettings(){if(testing)return;try{string[] values=File.ReadAllLines(Path.Combine(settings,"appearance.txt"));if(values.Length>0&&new[]{"system","light","dark"}.Contains(values[0]))theme=values[0];if(values.Length>1)previewShown=values[1]!="hidden";LoadBrowserPreferences(values);}catch{}}
    /// <summary>
    /// The last folder is written only when the active tab has a path, so closing on the home page
    /// keeps the previously saved folder. Write errors are ignored.
    /// </summary>
    private void SaveSettings(){if(testing)return;try{Directory.CreateDirectory(settings);File.WriteAllLines(Path.Combine(settings,"appearance.txt"),BrowserPreferences());if(active!=null&&!String.IsNullOrEmpty(active.Current))File.WriteAllText(Path.Combine(settings,"last-folder.txt"),active.Current,Encoding.UTF8);}catch{}}
    /// <summary>
    /// An explicit path wins; otherwise test mode opens the home page (null) and normal runs reopen
    /// the last folder.
    /// </summary>
    internal async Task Start(string path){await Navigate(String.IsNullOrEmpty(path)?(testing?null:LastFolder()):path);}
    private void Wire(){
      // Keeps the tab scroller 39 px narrower than its host, never below 0; a 500 px host gives a
      // 461 px limit.
      C<System.Windows.Controls.Grid>("TabBarHost").SizeChanged+=delegate{C<System.Windows.Controls.ScrollViewer>("TabScroll").MaxWidth=Math.Max(0,C<System.Windows.Controls.Grid>("TabBarHost").ActualWidth-39);};
      Click("MinButton",delegate{W.WindowState=WindowState.Minimized;});Click("MaxButton",delegate{W.WindowState=W.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;});Click("CloseButton",delegate{W.Close();});
      // Swaps the maximise/restore glyph and adds a 7 px layout margin only while maximised.
      W.StateChanged+=delegate{C<System.Windows.Controls.Button>("MaxButton").Content=W.WindowState==WindowState.Maximized?"\uE923":"\uE922";C<System.Windows.Controls.Grid>("LayoutRoot").Margin=W.WindowState==WindowState.Maximized?new Thickness(7):new Thickness(0);};
      Click("NewTabButton",delegate{Run(delegate{return NewTab(null);});});Click("BackButton",delegate{Run(delegate{return MoveHistory(false);});});Click("ForwardButton",delegate{Run(delegate{return MoveHistory(true);});});Click("UpButton",Up);Click("RefreshButton",delegate{Run(Refresh);});
      Click("NewFolderButton",NewFolder);Click("CopyButton",delegate{Copy(false);});Click("CutButton",delegate{Copy(true);});Click("PasteButton",Paste);Click("RenameButton",Rename);Click("DeleteButton",Delete);Click("SortButton",SortMenu);Click("ViewButton",ViewMenu);Click("MoreButton",MoreMenu);Click("SettingsButton",SettingsMenu);Click("PreviewToggle",delegate{TogglePreview(!previewShown);});Click("PreviewClose",delegate{TogglePreview(false);});
      WireAddress();
      // The hint shows only while the box is empty; the query is stored and filtered only when no
      // programmatic update is in progress.
      C<System.Windows.Controls.TextBox>("SearchBox").TextChanged+=delegate{C<System.Windows.Controls.TextBlock>("SearchHint").Visibility=C<System.Windows.Controls.TextBox>("SearchBox").Text.Length==0?Visibility.Visible:Visibility.Collapsed;if(!suppress&&active!=null){active.Query=C<System.Windows.Controls.TextBox>("SearchBox").Text;Filter(active);}};
      W.PreviewKeyDown+=Keys;
      // Reapplying the "system" theme on every activation picks up an operating-system theme
      // change made while the window was in the background.
      W.Activated+=delegate{if(theme=="system")ApplyTheme(theme);UpdateActions();};
      // A busy window refuses to close. Settings are saved before closing is set; afterwards the
      // preview version is bumped, summaries are cancelled, the document is cleared, and every tab
      // is marked closed and cleared.
      W.Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e){if(busy){e.Cancel=true;return;}SaveSettings();closing=true;previewVersion++;CancelFolderSummary();ClearDocument();foreach(BrowserTab t in tabs){t.Closed=true;t.Clear(0);}};
    }
    private void BuildPlaces(){
      places.Add(new KeyValuePair<string, string>("工作", HomePath()));
      places.Add(new KeyValuePair<string, string>("桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
      // Defaults to the profile's Downloads folder; the registry value, when present, replaces it
      // after environment-variable expansion, and any failure, including a missing key, keeps the
      // default.
      string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
      try {
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders"))
          downloads = Environment.ExpandEnvironmentVariables((string)key.GetValue(
              "{374DE290-123F-4565-9164-39C4925E467B}", downloads));
      } catch {}
      places.Add(new KeyValuePair<string, string>("下载", downloads));
      places.Add(new KeyValuePair<string, string>("文档", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
      places.Add(new KeyValuePair<string, string>("图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
      places.Add(new KeyValuePair<string, string>("音乐", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)));
      places.Add(new KeyValuePair<string, string>("视频", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)));
    }
    /// <summary>
    /// A null path builds the home button: it gets Tag "home", which UpdateSidebar matches, and the
    /// glyph icon. Other paths use PlaceIcon and ignore the glyph.
    /// </summary>
    private System.Windows.Controls.Button NavButton(string title,string glyph,string path){
      var button=Button("",delegate{Run(delegate{return Go(active,path,true);});});
      button.Tag=path ?? "home";button.ToolTip=path ?? "主页";
      button.Margin=new Thickness(3,2,3,2);button.Padding=new Thickness(12,10,8,10);
      button.HorizontalContentAlignment=HorizontalAlignment.Stretch;
      var content=new Grid();content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(29)});content.ColumnDefinitions.Add(new ColumnDefinition());
      if(path!=null)content.Children.Add(new Image{Source=PlaceIcon(path),Width=24,Height=24,HorizontalAlignment=HorizontalAlignment.Left});
      else{var icon=Label(glyph,17,"Accent");icon.FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets");content.Children.Add(icon);} 
      var text=Label(title,12,"TextBrush");text.TextTrimming=TextTrimming.CharacterEllipsis;
      Grid.SetColumn(text,1);content.Children.Add(text);button.Content=content;
      return button;
    }
    private void BuildSidebar(){
      var panel=C<System.Windows.Controls.StackPanel>("Sidebar");panel.Children.Clear();
      panel.Children.Add(NavButton("主页", "\uE80F", null));
      BuildPinnedSection(panel);
      var heading=Label("此电脑",11,"Secondary");heading.Margin=new Thickness(16,24,0,8);panel.Children.Add(heading);
      // A ready drive with a volume label shows as label plus drive name without the trailing
      // backslash, for example "Data (D:)"; an unready drive or an access error keeps the bare
      // name "D:\".
      foreach(DriveInfo drive in DriveInfo.GetDrives()){string label=drive.Name;try{if(drive.IsReady&&!String.IsNullOrEmpty(drive.VolumeLabel))label=drive.VolumeLabel+" ("+drive.Name.TrimEnd('\\')+")";}catch{}
        var button=NavButton(label,"\uEDA2",drive.Name);button.ContextMenu=DriveIconMenu(button,drive.Name);panel.Children.Add(button);}
    }
    /// <summary>
    /// The home button is highlighted while the active tab has no path; other buttons match when
    /// Same finds their tag equal to the current folder.
    /// </summary>
    private void UpdateSidebar(){foreach(var child in NavigationButtons(C<System.Windows.Controls.StackPanel>("Sidebar"))){string path=(string)child.Tag;bool current=active!=null&&(active.Current==null?path=="home":Same(path,active.Current));Color(child,System.Windows.Controls.Control.BackgroundProperty,current?"Selection":"AppBg");}}
    /// <summary>
    /// Ignores trailing backslashes and case, so "C:\Work\" equals "c:\work"; either side null
    /// gives false.
    /// </summary>
    private static bool Same(string a,string b){return a!=null&&b!=null&&String.Equals(a.TrimEnd('\\'),b.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// For a root such as "C:\" the trimmed name "C:" has no file name part, so the full path is
    /// returned.
    /// </summary>
    private static string ShortName(string p){if(p==null)return "主页";string value=Path.GetFileName(p.TrimEnd('\\'));return String.IsNullOrEmpty(value)?p:value;}
    /// <summary>
    /// HideAddress runs first, and the search text is set under suppress, so the tab's stored query
    /// is neither overwritten nor refiltered during the swap.
    /// </summary>
    private void Switch(BrowserTab t){HideAddress();active=t;C<System.Windows.Controls.ContentControl>("PageHost").Content=t.Page;suppress=true;C<System.Windows.Controls.TextBox>("SearchBox").Text=t.Query;suppress=false;UpdateChrome();Run(delegate{return Preview(Selected());});}
    /// <summary>
    /// Closing the only tab opens a fresh home tab. When the active tab closes, the tab now at its
    /// index becomes active, clamped to the end: closing index 2 of 3 selects index 1.
    /// </summary>
    private void CloseTab(BrowserTab t){if(busy)return;int index=tabs.IndexOf(t);if(index<0)return;t.Closed=true;t.Version++;t.Clear(0);tabs.Remove(t);if(tabs.Count==0){Run(delegate{return NewTab(null);});return;}if(active==t)Switch(tabs[Math.Min(index,tabs.Count-1)]);else DrawTabs();}

    private void DrawTabs(){
      var strip=C<System.Windows.Controls.StackPanel>("TabStrip");strip.Children.Clear();
      // Only the active tab gets the Surface background; a middle click on the border closes the
      // tab, and the active tab scrolls into view once loaded.
      foreach(BrowserTab tab in tabs){var border=new System.Windows.Controls.Border{CornerRadius=new CornerRadius(7,7,0,0),Margin=new Thickness(0,0,3,0),Width=180,Height=37};Color(border,System.Windows.Controls.Border.BackgroundProperty,tab==active?"Surface":"AppBg");
        var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(28)});
        var open=Button("",delegate{Switch(tab);});open.HorizontalContentAlignment=HorizontalAlignment.Left;var body=new StackPanel{Orientation=Orientation.Horizontal};
        var glyph=Label(tab.Current==null?"\uE80F":"\uE8B7",14,"Accent");glyph.FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets");glyph.Margin=new Thickness(0,0,9,0);body.Children.Add(glyph);
        var text=Label(ShortName(tab.Current),12,"TextBrush");text.MaxWidth=106;text.TextTrimming=TextTrimming.CharacterEllipsis;body.Children.Add(text);open.Content=body;open.ToolTip=tab.Current??"主页";grid.Children.Add(open);
        var close=Button("\uE8BB",delegate{CloseTab(tab);});close.FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets");close.FontSize=9;close.Padding=new Thickness(0);close.ToolTip="关闭标签页";Grid.SetColumn(close,1);grid.Children.Add(close);border.Child=grid;border.MouseDown+=delegate(object s,System.Windows.Input.MouseButtonEventArgs e){if(e.ChangedButton==System.Windows.Input.MouseButton.Middle){CloseTab(tab);e.Handled=true;}};border.Loaded+=delegate{if(tab==active)border.BringIntoView();};strip.Children.Add(border);}    
     }
    /// <summary>
    /// Records the root, the folder and the path of the row selected in the active column, which is
    /// null when there is no column or no selection.
    /// </summary>
    private Location Snapshot(BrowserTab t){FileRow row=t.ActiveColumn==null?null:t.ActiveColumn.List.SelectedItem as FileRow;return new Location{Root=t.Root,Current=t.Current,Selection=row==null?null:row.Item.Path};}
    /// <summary>
    /// Any new navigation clears the forward history.
    /// </summary>
    private void Remember(BrowserTab t){t.Back.Push(Snapshot(t));t.Forward.Clear();}
    /// <summary>
    /// The current spot is pushed onto the opposite stack before the target is popped, so back and
    /// forward stay mirror images; an empty source stack does nothing.
    /// </summary>
    private async Task History(bool forward){if(active==null)return;Stack<Location> source=forward?active.Forward:active.Back,target=forward?active.Back:active.Forward;if(source.Count==0)return;target.Push(Snapshot(active));await Restore(active,source.Pop());}
    /// <summary>
    /// Nothing happens on the home page or at a drive root, where GetParent returns null.
    /// </summary>
    private void Up(){if(active==null||active.Current==null)return;DirectoryInfo parent=Directory.GetParent(active.Current);if(parent!=null)Run(delegate{return Go(active,parent.FullName,true);});}
  }
}
