/*
 * Implements rubber-band selection over a tab's column lists, plus a self-test of select-all on a
 * generated folder. The nested class listens to preview mouse and key events on the tab's scroll
 * viewer. Mouse down arms a drag and captures the mouse. Moves and a 45 ms timer feed
 * UpdateSelection. Mouse up, Escape, lost capture, unload or a tab that is no longer valid route
 * to EndSelection, which commits or restores. Each selection change sets controller.suppress and
 * then puts back its earlier value.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Documents; using System.Windows.Input;
namespace ExplorerColumns{sealed partial class ModernController{
/// <summary>
/// Box selection over a tab's columns, also from the empty area right of the last column: it starts
/// past the drag threshold, Ctrl or Shift add to the selection, and the list scrolls near its edges.
/// </summary>
private sealed class RectangleSelection{
readonly ModernController controller;readonly BrowserTab tab;
ModernColumn column;ScrollViewer scroll;AdornerLayer layer;SelectionRectangle rectangle;
readonly System.Windows.Threading.DispatcherTimer timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(45)};
/// <summary>
/// bounds keeps every row rectangle measured during the drag, in content coordinates (Y plus scroll
/// offset), so rows that scrolled out of view still count when the box covers them.
/// </summary>
HashSet<FileRow>initial=new HashSet<FileRow>();readonly Dictionary<FileRow,Rect>bounds=new Dictionary<FileRow,Rect>();
/// <summary>
/// anchor is in the list's content coordinates; origin is in tab.Scroll coordinates and is used
/// only for the drag-threshold test.
/// </summary>
Point anchor,origin;bool started,ending,additive;
readonly Action<bool>finish;readonly Action update;
internal RectangleSelection(ModernController controller,BrowserTab tab){this.controller=controller;this.tab=tab;finish=EndSelection;update=UpdateSelection;
tab.Scroll.PreviewMouseLeftButtonDown+=OnMouseDown;tab.Scroll.PreviewMouseMove+=OnMouseMove;tab.Scroll.PreviewMouseLeftButtonUp+=OnMouseUp;tab.Scroll.PreviewKeyDown+=OnKeyDown;
tab.Scroll.LostMouseCapture+=OnLostCapture;tab.Scroll.Unloaded+=OnUnloaded;timer.Tick+=OnTick;}
/// <summary>
/// ending blocks re-entry, because ReleaseMouseCapture raises LostMouseCapture, which would
/// otherwise call finish(true) again.
/// </summary>
public void EndSelection(bool cancel){if(column==null||ending)return;ending=true;timer.Stop();ModernColumn selectedColumn=column;column=null;if(layer!=null&&rectangle!=null)layer.Remove(rectangle);rectangle=null;layer=null;if(tab.Scroll.IsMouseCaptured)tab.Scroll.ReleaseMouseCapture();
// On cancel only rows still in the list get back their selection from before the drag.
if(cancel){bool was=controller.suppress;controller.suppress=true;try{selectedColumn.List.SelectedItems.Clear();foreach(FileRow r in initial)if(selectedColumn.List.Items.Contains(r))selectedColumn.List.SelectedItems.Add(r);}finally{controller.suppress=was;}}
bounds.Clear();initial.Clear();started=false;ending=false;
// Commits through controller.Select only while the tab is still active and still holds the column.
if(!tab.Closed&&tab==controller.active&&tab.Columns.Contains(selectedColumn)){if(cancel){controller.UpdateActions();return;}controller.Run(()=>controller.Select(tab,selectedColumn,false));}}
/// <summary>
/// Cancels the drag once the tab or column is no longer usable.
/// </summary>
public void UpdateSelection(){if(column==null)return;if(tab!=controller.active||tab.Closed||tab.Rebuilding||!tab.Columns.Contains(column)||column.Cancel.IsCancellationRequested){finish(true);return;}
// Nothing changes until the pointer moves the system drag distance on either axis. If no adorner
// layer exists, selection still works without a drawn box.
Point pos=Mouse.GetPosition(tab.Scroll);if(!started){if(Math.Abs(pos.X-origin.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(pos.Y-origin.Y)<SystemParameters.MinimumVerticalDragDistance)return;started=true;layer=AdornerLayer.GetAdornerLayer(tab.Scroll);if(layer!=null){rectangle=new SelectionRectangle(tab.Scroll,controller.Brush("Accent"));layer.Add(rectangle);}}
// For example, with an anchor at list Y 100 and offset 0, after scrolling to 200 with the mouse at
// Y 50, current Y is 250, so the area spans 100 to 250 in content coordinates.
double offset=scroll==null?0d:scroll.VerticalOffset;Point current=Mouse.GetPosition(column.List);current.Y+=offset;Rect area=new Rect(anchor,current);
foreach(ListBoxItem item in RealizedSelectionItems(column.List)){FileRow row=item.Content as FileRow;if(row!=null){Point p=item.TranslatePoint(default(Point),column.List);p.Y+=offset;bounds[row]=new Rect(p,item.RenderSize);}}
// Where(r=>additive) yields either all initial rows or none, so only a Ctrl or Shift drag keeps
// the earlier selection.
HashSet<FileRow>chosen=new HashSet<FileRow>(initial.Where(r=>additive));foreach(KeyValuePair<FileRow,Rect>pair in bounds)if(area.IntersectsWith(pair.Value))chosen.Add(pair.Key);
// Removes unchosen rows and adds missing ones rather than clearing, so rows that stay selected are
// left untouched.
bool suppressed=controller.suppress;controller.suppress=true;try{foreach(FileRow r in column.List.SelectedItems.Cast<FileRow>().ToArray())if(!chosen.Contains(r))column.List.SelectedItems.Remove(r);foreach(FileRow r in chosen)if(!column.List.SelectedItems.Contains(r))column.List.SelectedItems.Add(r);}finally{controller.suppress=suppressed;}
// Subtracting the offset turns the area back into viewport coordinates before it is mapped onto
// the adorned scroll viewer.
if(rectangle!=null){Point topLeft=column.List.TranslatePoint(new Point(area.Left,area.Top-offset),tab.Scroll);rectangle.Bounds=new Rect(topLeft,area.Size);rectangle.InvalidateVisual();}controller.UpdateActions();}
public void OnMouseDown(object sender,MouseButtonEventArgs e){if(controller.busy||controller.draggingFiles||tab.Rebuilding||tab!=controller.active||tab.Columns.Count==0||e.ClickCount!=1)return;
// Presses on items, scroll bars, thumbs or buttons keep their normal behavior.
DependencyObject source=e.OriginalSource as DependencyObject;if(TreeAncestor<ListBoxItem>(source)!=null||TreeAncestor<ScrollBar>(source)!=null||TreeAncestor<Thumb>(source)!=null||TreeAncestor<ButtonBase>(source)!=null)return;
// A press outside every list targets the last column, which gives the empty area to its right.
ListBox list=TreeAncestor<ListBox>(source);ModernColumn target=list==null?tab.Columns.Last():tab.Columns.FirstOrDefault(c=>c.List==list);if(target==null||target.View.Visibility!=Visibility.Visible)return;
// The press must fall within the list's height. Outside a list, it must also lie right of the last
// list's width.
Point point=e.GetPosition(target.List);if(point.Y<0d||point.Y>target.List.ActualHeight||point.X<0d)return;if(list==null&&point.X<target.List.ActualWidth)return;
e.Handled=true;column=target;scroll=FindDragScroll(column.List);tab.ActiveColumn=column;initial=new HashSet<FileRow>(column.List.SelectedItems.Cast<FileRow>());bounds.Clear();additive=(Keyboard.Modifiers&(ModifierKeys.Control|ModifierKeys.Shift))!=0;origin=e.GetPosition(tab.Scroll);anchor=point;anchor.Y+=scroll==null?0d:scroll.VerticalOffset;started=false;
bool was=controller.suppress;controller.suppress=true;try{column.List.Focus();if(!additive)column.List.SelectedItems.Clear();}finally{controller.suppress=was;}
// Without mouse capture the drag cannot be tracked, so it is cancelled at once.
if(!tab.Scroll.CaptureMouse()){finish(true);return;}timer.Start();controller.UpdateActions();}
/// <summary>
/// A move with the button already released commits what is selected.
/// </summary>
public void OnMouseMove(object sender,MouseEventArgs e){if(column==null)return;e.Handled=true;if(e.LeftButton!=MouseButtonState.Pressed){finish(false);return;}update();}
public void OnMouseUp(object sender,MouseButtonEventArgs e){if(column==null)return;e.Handled=true;update();finish(false);}
public void OnKeyDown(object sender,KeyEventArgs e){if(column!=null&&e.Key==Key.Escape){e.Handled=true;finish(true);}}
public void OnLostCapture(object sender,MouseEventArgs e){if(!ending&&column!=null)finish(true);}
public void OnUnloaded(object sender,RoutedEventArgs e){finish(true);}
public void OnTick(object sender,EventArgs e){if(column==null)return;if(Mouse.LeftButton!=MouseButtonState.Pressed){finish(false);return;}
// Within 24 px of the top or bottom edge, or beyond it, each tick scrolls 20 px. UpdateLayout
// realizes newly shown items so update can measure them.
if(started&&scroll!=null){Point p=Mouse.GetPosition(column.List);if(p.Y<24d)scroll.ScrollToVerticalOffset(scroll.VerticalOffset-20d);else if(p.Y>column.List.ActualHeight-24d)scroll.ScrollToVerticalOffset(scroll.VerticalOffset+20d);column.List.UpdateLayout();}update();}
}
internal async Task VerifySelection(string output){
// 120 files plus one subfolder make the 121 entries the checks expect.
Directory.CreateDirectory(output);string source=Path.Combine(output,"fixture-"+Guid.NewGuid().ToString("N")),manual=Path.Combine(source,"01_文件夹");Directory.CreateDirectory(source);Directory.CreateDirectory(manual);for(int i=0;i<120;i++)File.WriteAllText(Path.Combine(source,"文件"+i.ToString("D3")+".txt"),"selection fixture");var log=new List<string>();
// The log is rewritten after each pass, so the file shows progress up to the first failure.
Action<bool,string>pass=(ok,name)=>{if(!ok)throw new Exception("FAIL: "+name);log.Add("PASS: "+name);File.WriteAllLines(Path.Combine(output,"selection-result.txt"),log);};await Start(source);
foreach(int view in new[]{0,1,2,3}){SetViewMode(view);W.UpdateLayout();SelectAllFiles();await Task.Delay(70);pass(Selection().Length==121,"all items including unrealized rows selected in view "+view);pass(Same(active.Current,source)&&active.Columns.Count==1,"bulk selection does not open folders in view "+view);
// The filter leaves 文件000 to 文件009, so exactly ten rows are expected.
C<TextBox>("SearchBox").Text="文件00";SelectAllFiles();await Task.Delay(70);pass(Selection().Length==10&&Selection().All(e=>e.Name.StartsWith("文件00")),"select all respects filtered items in view "+view);
C<TextBox>("SearchBox").Text="01_文件夹";SelectAllFiles();await Task.Delay(70);pass(Selection().Length==1&&Same(active.Current,source)&&active.Columns.Count==1,"single filtered folder is selected without navigation in view "+view);C<TextBox>("SearchBox").Text="";}
// Selects the first folder with events suppressed, then runs Select directly to check that it
// expands a second column.
SetViewMode(0);ModernColumn parent=active.Columns[0];suppress=true;parent.List.SelectedItems.Clear();parent.List.SelectedItem=parent.All.First(r=>r.Item.Directory);suppress=false;await Select(active,parent,true);pass(active.Columns.Count==2,"ordinary folder selection still expands next column");
// Select-all from the parent must leave one column and the original folder. The empty subfolder
// must yield zero.
active.ActiveColumn=parent;SelectAllFiles();await Task.Delay(70);pass(Selection().Length==121&&active.Columns.Count==1&&Same(active.Current,source),"select all in parent column stays scoped to parent");await Go(active,manual,false);SelectAllFiles();await Task.Delay(70);pass(Selection().Length==0&&Same(active.Current,manual),"empty folder handles select all");
// Confirms that no fixture file or folder was removed, then closes the window.
pass(Directory.GetFiles(source).Length==120&&Directory.Exists(manual),"selection operations preserve every fixture");W.Close();}
}}
