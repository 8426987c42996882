/*
 * Shows a document preview for the selected entry, plus two helpers: one selects an item in a
 * column, the other saves a PNG snapshot of the window. DocumentPreview first tries a registered
 * shell preview handler. If there is none, or the handler fails for an Office file, it falls back
 * to LoadOffice, which parses the file with OfficePackage and shows read-only WPF content. Each
 * async step compares its version with previewVersion (and checks closing) so that results from an
 * older selection are dropped. The active resources are kept in nativePreview and officePackage.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using File = System.IO.File;
using Path = System.IO.Path;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinImaging = System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
namespace ExplorerColumns {
    internal sealed partial class ModernController {
        /// <summary>
        /// Single throws unless exactly one entry matches the path. suppress is raised only while
        /// the list selection is replaced, and Select is then called directly with true.
        /// </summary>
        private async Task Pick(BrowserTab tab, int index, string path) { var col = tab.Columns[index]; var item = col.All.Single(x => Same(x.Item.Path, path)); suppress = true; col.List.SelectedItems.Clear(); col.List.SelectedItem = item; suppress = false; await Select(tab, col, true); }
        /// <summary>
        /// The 120 ms delay and UpdateLayout let pending layout settle so the Actual sizes are
        /// current. Ceiling rounds up, so a width of 800.4 gives 801 pixels, and 96 DPI maps one
        /// unit to one pixel. File.Create overwrites any existing file.
        /// </summary>
        private async Task Capture(string path) { await Task.Delay(120); W.UpdateLayout(); var root = C<Grid>("LayoutRoot"); var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32); bitmap.Render(root); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (var stream=File.Create(path)) encoder.Save(stream); }

        // Native Office/PDF preview through the Windows shell's preview handler.
        private async Task<bool> DocumentPreview(Entry entry, int version)
        { string ext=Path.GetExtension(entry.Path).ToLowerInvariant(); var handlers=NativePreviewHost.Handlers(ext); bool office=officeExtensions.Contains(ext); string[] legacy={".doc",".xls",".ppt"}; bool oldOffice=legacy.Contains(ext); if(ext!=".pdf" && !office && !oldOffice && handlers.Count==0)return false; if(!previewShown)return true; var host=C<Grid>("DocumentPreview");
            // By this point the method has returned false only when the extension is not PDF or
            // Office and no handler exists, and returned true without building UI when the pane is
            // hidden. Row 0 takes the remaining space for the viewer and the Auto row 1 holds the
            // note.
            host.Children.Clear(); host.RowDefinitions.Clear(); host.RowDefinitions.Add(new RowDefinition()); host.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
            var viewer=new ContentControl{ HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch, VerticalContentAlignment=VerticalAlignment.Stretch }; host.Children.Add(viewer);
            var note=Label("正在加载预览…",12,"Secondary"); note.TextWrapping=TextWrapping.Wrap; note.Margin=new Thickness(20,12,20,12); System.Windows.Controls.Grid.SetRow(note,1); host.Children.Add(note);
            C<ScrollViewer>("DetailsPreview").Visibility=System.Windows.Visibility.Collapsed; host.Visibility=System.Windows.Visibility.Visible; documentMode=true; SetDocumentLayout(true);
            // The callback reports the load result later. It ignores stale or closing calls. On an
            // error for an Office file, it queues a switch to the built-in reader, disposing the
            // native host first.
            if(handlers.Count>0)
            { Action<string> failure=error=> { if(version!=previewVersion || closing)return; DocumentStatus = error==null?"系统预览已加载":error; DocumentNote(note,error==null?"":error+" 可双击文件使用默认应用打开。",error!=null); if(error!=null && office)W.Dispatcher.BeginInvoke(new Action(()=>Run(async()=> { if(version!=previewVersion)return; if(nativePreview!=null){nativePreview.Dispose();nativePreview=null;} await LoadOffice(entry.Path,ext,viewer,note,version); }))); };
                // Only the first registered handler is used, and the method returns before the
                // handler has finished loading.
                nativePreview=new NativePreviewHost(entry.Path,handlers[0],failure); viewer.Content=nativePreview; return true; }
            // Without a handler, Office files use the built-in reader. Otherwise the note shows a
            // legacy-format or PDF message.
            if(office){await LoadOffice(entry.Path,ext,viewer,note,version); return true;} note.Text=oldOffice?"此旧版 Office 格式需要可用的系统预览器。可双击文件打开，或另存为 DOCX / XLSX / PPTX 后直接阅读。":"本机没有可用的 PDF 系统预览器，可双击文件使用默认应用打开。"; DocumentStatus=note.Text; return true; }
        /// <summary>
        /// The package opens on the thread pool. A stale result is disposed immediately.
        /// Spreadsheet and slide extensions pick their viewers, and any other extension is shown as
        /// Word.
        /// </summary>
        private async Task LoadOffice(string path,string ext,ContentControl host,TextBlock note,int version)
        { OfficePackage package=null; try{ package=await Task.Run(()=>OfficePackage.Open(path)); if(version!=previewVersion||closing){package.Dispose();return;} officePackage=package; if(new[]{".xlsx",".xlsm",".xltx"}.Contains(ext)){host.Content=package.Excel();note.Text="只读阅读 · 可切换工作表 · 每表最多 2000 行、60 列；公式显示保存的结果。";} else if(new[]{".pptx",".pptm",".ppsx"}.Contains(ext)){host.Content=package.PowerPoint();note.Text="只读阅读 · 可切换幻灯片 · 显示文字和图片，复杂排版以原应用为准。";} else {host.Content=package.Word(); note.Text="只读阅读 · 支持正文、表格和图片；复杂排版以原应用为准。";}
                // The note text stays available as automation help text after the note is hidden.
                // On failure, officePackage is cleared only if it still refers to this package.
                AutomationProperties.SetHelpText(host,note.Text); note.Visibility=System.Windows.Visibility.Collapsed; DocumentStatus="内置 Office 阅读已加载"; }
            catch(Exception ex){ if(version!=previewVersion)return; DocumentNote(note,"无法阅读此文件："+ex.Message+" 可双击文件使用默认应用打开。",true); DocumentStatus=note.Text; if(package!=null){package.Dispose();if(officePackage==package)officePackage=null;} } }
    }
}
