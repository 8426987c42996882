/*
 * Builds the columns of a column-browser tab and drives the shared preview pane. AddColumn lays
 * out a column's grid (title, file list, footer, draggable divider) and wires its events. It then
 * reads the folder on the thread pool, sorts the rows and starts thumbnail loading. Select reacts
 * to list selections: a plain single folder click drops the columns to the right and appends one
 * for that folder, while other selections only trim stale columns and preview. Preview resets the
 * pane and fills it by entry kind, with previewVersion discarding results from superseded calls.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;
namespace ExplorerColumns{internal sealed partial class ModernController{
async Task<ModernColumn> AddColumn(BrowserTab t,string path){
var col=new ModernColumn{Path=path};
// Height is the scroll viewer's height minus 18, but never below 160; an ActualHeight of 100 gives
// 82, so 160 is used.
col.View.Width=col.ColumnWidth;col.View.Height=Math.Max(160,t.Scroll.ActualHeight-18);
// Grid column 0 holds the list and column 1 the 4-pixel divider; the rows are a 38-pixel title,
// the list filling the rest and a 28-pixel footer.
col.View.ColumnDefinitions.Add(new ColumnDefinition());col.View.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(4)});
col.View.RowDefinitions.Add(new RowDefinition{Height=new GridLength(38)});col.View.RowDefinitions.Add(new RowDefinition());col.View.RowDefinitions.Add(new RowDefinition{Height=new GridLength(28)});
var title=Label(ShortName(path),12,"TextBrush");title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(13,0,7,0);title.TextTrimming=TextTrimming.CharacterEllipsis;title.ToolTip=path;
col.View.Children.Add(title);
Grid.SetRow(col.List,1);col.List.ItemTemplate=(DataTemplate)W.FindResource("FileRowTemplate");col.View.Children.Add(col.List);
Grid.SetRow(col.Footer,2);Color(col.Footer,TextBlock.ForegroundProperty,"Secondary");col.Footer.Text="正在读取…";col.View.Children.Add(col.Footer);
var div=new Thumb{Cursor=Cursors.SizeWE};
// The transparent root border makes the whole 4-pixel strip hit-testable, while the visible part
// is a centred 1-pixel line using the "Line" resource.
var tpl=new ControlTemplate(typeof(Thumb));var root=new FrameworkElementFactory(typeof(Border));root.SetValue(Border.BackgroundProperty,Brushes.Transparent);
var line=new FrameworkElementFactory(typeof(Border));line.SetValue(FrameworkElement.WidthProperty,1.0);line.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);line.SetResourceReference(Border.BackgroundProperty,"Line");
root.AppendChild(line);tpl.VisualTree=root;div.Template=tpl;
Grid.SetColumn(div,1);Grid.SetRowSpan(div,3);
// Divider drags keep the column width between 120 and 600 and lay the columns out again.
div.DragDelta+=(s,e)=>{col.ColumnWidth=Math.Max(120,Math.Min(600,col.ColumnWidth+e.HorizontalChange));ApplyViewLayout(t);};
col.View.Children.Add(div);col.Title=title;col.Divider=div;
ConfigureColumnView(t,col);
// The column is shown at once with its reading message, before any entries have been loaded.
t.Columns.Add(col);t.Strip.Children.Add(col.View);ApplyViewLayout(t);
// A click opens the selected folder's column; changes made in code under suppress (sorting,
// filtering, restoring a selection) run Select themselves or not at all.
col.List.SelectionChanged+=async(s,e)=>{if(!suppress)await Select(t,col,true);};
col.List.MouseDoubleClick+=OpenSelected;BindNativeMenu(t,col);
BindFileDragDrop(t,col);
// Only the last column becomes active on focus; it previews its selected row, or the empty pane
// when nothing is selected.
col.List.GotKeyboardFocus+=async(s,e)=>{if(t.Columns[t.Columns.Count-1]==col){t.ActiveColumn=col;UpdateActions();await Preview(col.List.SelectedItem is FileRow fr?fr.Item:null);}};
// The token is captured before awaiting so the check after the read sees this column's
// cancellation.
var token=col.Cancel.Token;
List<Entry> entries;
try{entries=await Task.Run(()=>Files.Read(path,hidden,token),token);}
catch(OperationCanceledException){return col;}
catch(Exception ex){col.Footer.Text="无法读取此位置";col.Footer.ToolTip=ex.Message;if(active==t)C<TextBlock>("StatusText").Text=ex.Message;return col;}
// The column may have been cancelled or its tab closed while Files.Read ran on the pool; the
// partly built column is returned without rows.
if(token.IsCancellationRequested||t.Closed)return col;
// Rows are built from the entries and sorted before the footer shows the item count.
col.All=entries.Select(Row).ToList();Sort(col);col.Footer.Text=$"{col.All.Count} 个项目";
// Thumbnails load without being awaited, so AddColumn returns as soon as the rows are in place.
Run(async()=>await LoadThumbs(col));
return col;}

/// <summary>
/// Takes at most the first 100 non-folder image files of 40 MiB or less, decoding each at 64 pixels
/// wide on the pool; OnLoad caching lets the stream close, and Freeze lets the bitmap cross to the
/// UI thread.
/// </summary>
async Task LoadThumbs(ModernColumn col){foreach(var row in col.All.Where(r=>!r.Item.Directory&&imageExtensions.Contains(Path.GetExtension(r.Item.Path).ToLowerInvariant())&&r.Item.Size<=40*1024*1024).Take(100)){if(col.Cancel.IsCancellationRequested||closing)return;try{var img=await Task.Run(()=>{using var fs=new FileStream(row.Item.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);var bi=new BitmapImage();bi.BeginInit();bi.CacheOption=BitmapCacheOption.OnLoad;bi.DecodePixelWidth=64;bi.StreamSource=fs;bi.EndInit();bi.Freeze();return bi;});
// Cancellation is checked again after the decode; the listed exception types skip just that file.
if(col.Cancel.IsCancellationRequested||closing)return;row.Icon=img;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Runtime.InteropServices.COMException or ArgumentException){}}}
/// <summary>
/// A column no longer in the tab gives index -1 and is ignored.
/// </summary>
async Task Select(BrowserTab t,ModernColumn col,bool navigateFolder=false){if(busy||t.Rebuilding)return;t.ActiveColumn=col;var selected=col.List.SelectedItems.Cast<FileRow>().ToList();var i=t.Columns.IndexOf(col);if(i<0)return;
// Outside column mode a selection only previews, and only when exactly one row is selected.
if(t.ViewMode!=0){UpdateActions();await Preview(selected.Count==1?selected[0].Item:null) ;return;}
// Ctrl or Shift means a multi-selection, so no navigation; if the next column already shows this
// folder, it is only previewed.
if(navigateFolder&&selected.Count==1&&selected[0].Item.Directory&&(Keyboard.Modifiers&(ModifierKeys.Control|ModifierKeys.Shift))==0){var row=selected[0];if(t.Columns.Count>i+1&&Same(t.Columns[i+1].Path,row.Item.Path)){await Preview(row.Item);UpdateActions();return;}
// The version bump lets a later navigation win: if Version changed while AddColumn ran, this call
// stops. suppress is set around clearing the search box so handlers that check it ignore that
// change.
Remember(t);var version=++t.Version;t.Clear(i+1);t.Current=row.Item.Path;t.Query="";suppress=true;C<TextBox>("SearchBox").Text="";suppress=false;UpdateChrome();await Preview(row.Item);await AddColumn(t,row.Item.Path);if(t.Version!=version||t.Closed)return;UpdateChrome();
if(t.ViewMode==0)t.Scroll.ScrollToRightEnd();else t.Scroll.ScrollToLeftEnd();return;}
// Selecting in an earlier column without navigating still drops the columns to its right.
if(t.Columns.Count>i+1){Remember(t);t.Version++;t.Clear(i+1);}
t.Current=col.Path;UpdateChrome();await Preview(selected.Count==1?selected[0].Item:null);}

/// <summary>
/// Each call takes a new previewVersion; after every await, results are applied only if no newer
/// Preview has started.
/// </summary>
async Task Preview(Entry e){var version=++previewVersion;CancelFolderSummary();ClearDocument();
C<System.Windows.Controls.Image>("PreviewImage").Source=null;C<StackPanel>("PreviewEmpty").Visibility=e==null?Visibility.Visible:Visibility.Collapsed;C<Border>("PreviewArt").Visibility=Visibility.Visible;C<TextBox>("TextPreview").Visibility=Visibility.Collapsed;C<TextBox>("TextPreview").Clear();
C<TextBlock>("PreviewName").Text=e==null?"":e.Name;C<TextBlock>("PreviewKind").Text=e==null?"":(e.Directory?"文件夹":Path.GetExtension(e.Path).TrimStart('.').ToUpperInvariant()+" 文件");
C<TextBlock>("PreviewDetails").Text=e==null?"":(e.Directory?"":$"大小    {Files.SizeText(e.Size)}\n")+$"修改时间\n{e.Modified:yyyy-MM-dd HH:mm}\n\n位置\n{e.Path}";
C<TextBlock>("PreviewMessage").Text=e==null?"单击文件夹展开下一栏\n双击文件使用默认应用打开":string.Empty;if(e==null)return;
if(e.Directory){ShowFolderSummary(e,version);return;}
C<System.Windows.Controls.Image>("PreviewImage").Source=Icon(e);
var ext=Path.GetExtension(e.Path).ToLowerInvariant();
// Document preview runs first; when it reports true, nothing else is shown.
if(await DocumentPreview(e,version))return;
try{if(imageExtensions.Contains(ext)&&e.Size<=40*1024*1024){
var img=await Task.Run(()=>{using var fs=new FileStream(e.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);var bi=new BitmapImage();bi.BeginInit();bi.CacheOption=BitmapCacheOption.OnLoad;bi.DecodePixelWidth=1100;bi.StreamSource=fs;bi.EndInit();bi.Freeze();return bi;});
if(version!=previewVersion)return;C<System.Windows.Controls.Image>("PreviewImage").Source=img;}
else if(textExtensions.Contains(ext)){
// One spare character detects overflow: reading 32769 characters keeps the first 32768 and appends
// the truncation note. The reader honours a byte-order mark and otherwise decodes UTF-8.
var text=await Task.Run(()=>{using var fs=new FileStream(e.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var reader=new StreamReader(fs,Encoding.UTF8,true);var b=new char[32769];var n=reader.ReadBlock(b,0,b.Length);return new string(b,0,Math.Min(n,32768))+(n>32768?"\n\n…仅预览前 32768 个字符":"");});
if(version!=previewVersion)return;C<Border>("PreviewArt").Visibility=Visibility.Collapsed;C<TextBox>("TextPreview").Text=text;C<TextBox>("TextPreview").Visibility=Visibility.Visible;}
else C<TextBlock>("PreviewMessage").Text="双击文件，使用默认应用打开。";}catch(Exception ex){if(version==previewVersion)C<TextBlock>("PreviewMessage").Text="暂时无法预览："+ex.Message;}}
}}
