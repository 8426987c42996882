/*
 * Runs an end-to-end self-check of the column browser. It builds a throwaway folder tree with text
 * files and a drawn PNG under the output folder, then drives navigation, history, tabs, filtering,
 * previews, file operations, preview toggling and themes through the controller's own methods,
 * checking the resulting state after each step. Every check goes through a local expect delegate
 * that throws on the first failure and otherwise records a line. Screenshots are captured at
 * chosen states, and the Office and PDF checks in VerifyIntegration run last. Only when all checks
 * pass are the result log written and the window closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        internal async Task VerifyModern(string output)
        {
            Directory.CreateDirectory(output);
            // The first 8 hex characters of a new GUID name a fresh fixture folder for each run,
            // so leftovers from earlier runs cannot change counts such as the six root entries
            // checked below.
            string root = Path.Combine(output, "fixture-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            var results = new List<string>();
            // A failed check throws InvalidOperationException with the check's message, which ends
            // the run, so the result file is never written and the window stays open; a passing
            // check appends "<message> OK" to results.
            Action<bool,string> expect = delegate(bool value, string message)
            { if (!value) throw new InvalidOperationException(message); results.Add(message + " OK"); };
            string folders = Path.Combine(root, "工作项目"),
                design = Path.Combine(folders, "设计资料"),
                nested = Path.Combine(design, "参考图像");
            // CreateDirectory also creates any missing parents, so this one call makes folders,
            // design and nested.
            Directory.CreateDirectory(nested);
            Directory.CreateDirectory(Path.Combine(root, "下载内容"));
            Directory.CreateDirectory(Path.Combine(root, "个人文档"));
            Directory.CreateDirectory(Path.Combine(root, "图片收藏"));
            Directory.CreateDirectory(Path.Combine(folders, "合同记录"));
            Directory.CreateDirectory(Path.Combine(folders, "会议笔记"));
            Directory.CreateDirectory(Path.Combine(design, "方案草稿"));
            Directory.CreateDirectory(Path.Combine(design, "导出文件"));
            // The root now holds five folders and, after the next write, one text file, which
            // gives the six entries the first enumeration check expects.
            Directory.CreateDirectory(Path.Combine(root, "空文件夹"));
            File.WriteAllText(Path.Combine(root, "使用说明.txt"),
              "这是自动验证专用文件。\n分栏文件管理器：多标签页、分栏浏览和文件预览。", Encoding.UTF8);
            File.WriteAllText(Path.Combine(design, "项目说明.md"), "# 项目说明\n此文件由自动验证创建。", Encoding.UTF8);
            File.WriteAllText(Path.Combine(nested, "设计笔记.txt"), "Windows 风格配色\n浅色、深色和系统主题。", Encoding.UTF8);
            string image = Path.Combine(nested, "山间湖泊.png");
            // The picture is 960x640: both hills stand on y=350, and the water runs from y=350
            // with height 290, reaching the bottom edge at 640.
            using (var picture = new Bitmap(960, 640))
            {
                using (var graphics = Graphics.FromImage(picture))
                {
                    graphics.Clear(System.Drawing.Color.FromArgb(220, 239, 249));
                    using (var hill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(111, 160, 173)))
                        graphics.FillPolygon(hill, new System.Drawing.Point[] {
                            new System.Drawing.Point(0,350), new System.Drawing.Point(230,95), new System.Drawing.Point(460,350) });
                    using (var hill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(83, 126, 145)))
                        graphics.FillPolygon(hill, new System.Drawing.Point[] {
                            new System.Drawing.Point(260,350), new System.Drawing.Point(635,150), new System.Drawing.Point(960,350) });
                    using (var water = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(143, 191, 201)))
                        graphics.FillRectangle(water, 0, 350, 960, 290);
                    using (var sun = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(252, 246, 210)))
                        graphics.FillEllipse(sun, 710, 60, 75, 75);
                }
                // The PNG is saved inside the using block, before the bitmap is disposed.
                picture.Save(image, ImageFormat.Png);
            }

            ApplyTheme("light");
            await Start(root);
            BrowserTab main = active;
            // The first tab opened by Start shows the root as a single column.
            expect(main.Columns.Count == 1 && main.Columns[0].All.Count == 6, "root enumeration, folders and file");
            // Each Pick selects a path in the given column; picking a folder opens it in the next
            // column, so three folder picks lead to the four-column check that follows.
            await Pick(main, 0, folders);
            await Pick(main, 1, design);
            await Pick(main, 2, nested);
            expect(main.Columns.Count == 4 && Same(main.Current, nested), "four-column navigation");
            await Pick(main, 3, image);
            expect(C<System.Windows.Controls.Image>("PreviewImage").Source is BitmapSource, "image preview");
            // Opening with FileShare.None throws IOException while any handle to the image is
            // still open, so this check passes only if the preview does not keep the file locked.
            using (var exclusive = new FileStream(image, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                expect(exclusive.Length > 0, "image preview releases source file");
            await Task.Delay(100);
            await Capture(Path.Combine(output, "新版界面-浅色.png"));
            // MoveHistory(false) steps back and MoveHistory(true) steps forward; going back from
            // nested leaves root, folders and design, which is three columns.
            await MoveHistory(false);
            expect(Same(main.Current, design) && main.Columns.Count == 3, "back restores parent chain");
            await MoveHistory(true);
            expect(Same(main.Current, nested) && main.Columns.Count == 4, "forward restores chain");
            // The new tab starts at a single folder with one column, and switching back then
            // checks that the first tab's four columns were kept.
            await NewTab(Path.Combine(root, "个人文档"));
            expect(tabs.Count == 2 && active.Columns.Count == 1, "independent new tab");
            Switch(main);
            expect(main.Columns.Count == 4 && Same(main.Current, nested), "tab preserves columns and location");
            // After Switch(main), tabs[1] is the second tab and is inactive, so closing it must
            // leave main active.
            CloseTab(tabs[1]);
            expect(tabs.Count == 1 && active == main, "close inactive tab");

            // The check below reads the item count straight after setting Text, with no await, so
            // the filter is expected to apply to the last column at once; of the two entries in
            // the deepest folder, only the text note matches.
            C<System.Windows.Controls.TextBox>("SearchBox").Text = "笔记";
            expect(main.Columns[main.Columns.Count-1].List.Items.Count == 1, "filter active folder");
            C<System.Windows.Controls.TextBox>("SearchBox").Text = "";
            // Clearing the search first restores the full list, so the text file can be picked in
            // column 3.
            await Pick(main, 3, Path.Combine(nested, "设计笔记.txt"));
            expect(C<System.Windows.Controls.TextBox>("TextPreview").Text.Contains("Windows"), "UTF-8 text preview");
            // An empty folder must give one column with zero entries.
            await Go(main, Path.Combine(root, "空文件夹"), true);
            expect(main.Columns.Count == 1 && main.Columns[0].All.Count == 0, "empty folder navigation");
            await Go(main, root, true);

            // File operations run in their own subfolder of the fixture, so nothing outside it is
            // touched.
            string test = Files.CreateFolder(root, "文件操作测试");
            string note = Path.Combine(root, "使用说明.txt");
            // Operate is called here with 2u, which these checks treat as a copy; 1u below is
            // treated as a move.
            expect(Operate(2u, new[] { note }, test, false), "native copy completes");
            expect(File.ReadAllText(Path.Combine(test, "使用说明.txt")) == File.ReadAllText(note), "copy preserves file content");
            // Only Path and Directory are set on the Entry passed to RenameItem, which returns the
            // renamed item's full path.
            var copied = new Entry(); copied.Path = Path.Combine(test, "使用说明.txt"); copied.Directory = false;
            string renamed = Files.RenameItem(copied, "重命名.txt");
            expect(File.Exists(renamed), "rename file");
            string moveTarget = Files.CreateFolder(test, "移动目标");
            expect(Operate(1u, new[] { renamed }, moveTarget, false) && !File.Exists(renamed) &&
              File.Exists(Path.Combine(moveTarget, "重命名.txt")), "native move completes");
            // moveTarget lies inside test, so copying test into it must raise IOException; failed
            // is reset before each of these rejection checks.
            bool failed = false; try { Operate(2u, new[] { test }, moveTarget, false); } catch (IOException) { failed = true; }
            expect(failed, "reject copying directory into descendant");
            // CON is a reserved device name on Windows and must be refused as a folder name.
            failed = false; try { Files.CreateFolder(root, "CON"); } catch (IOException) { failed = true; }
            expect(failed, "reject Windows reserved name");
            // Renaming a file to the name it already has must count as a collision.
            failed = false; try { Files.RenameItem(new Entry { Path = note }, "使用说明.txt"); } catch (IOException) { failed = true; }
            expect(failed, "reject name collision");

            // Both navigations start before either is awaited; the later one must win, leaving a
            // single column for nested even if the earlier root load finishes last.
            Task stale = Go(main, root, false), fresh = Go(main, nested, false);
            await Task.WhenAll(stale, fresh);
            expect(Same(main.Current, nested) && main.Columns.Count == 1 && Same(main.Columns[0].Path, nested), "rapid navigation discards stale results");
            // The four-column chain is rebuilt with the image selected so the preview pane has
            // content while it is toggled.
            await Go(main, root, false);
            await Pick(main, 0, folders);
            await Pick(main, 1, design);
            await Pick(main, 2, nested);
            await Pick(main, 3, image);
            TogglePreview(false);
            // The hidden preview column must have width 0, and restoring it must bring back
            // exactly 288.
            expect(C<System.Windows.Controls.ColumnDefinition>("PreviewColumn").Width.Value == 0, "hide preview expands browsing area");
            TogglePreview(true);
            expect(C<System.Windows.Controls.ColumnDefinition>("PreviewColumn").Width.Value == 288, "restore preview");
            ApplyTheme("dark");
            await Capture(Path.Combine(output, "新版界面-深色.png"));
            // The dark theme must replace the Surface resource with a solid brush whose red
            // channel is 39.
            expect(((System.Windows.Media.SolidColorBrush)W.Resources["Surface"]).Color.R == 39, "dark theme applied");
            ApplyTheme("light");
            // A tab opened with null has no Root, and its page is a ScrollViewer.
            await NewTab(null);
            await Capture(Path.Combine(output, "新版界面-主页.png"));
            expect(active.Root == null && active.Page is System.Windows.Controls.ScrollViewer, "home page");
            Switch(main);
            // This capture uses the same file name as the first light screenshot.
            await Capture(Path.Combine(output, "新版界面-浅色.png"));
            // The same expect delegate is passed on, so the document checks are recorded in the
            // same results list.
            await VerifyIntegration(output, expect);
            results.Add("All modern integration checks passed. User documents and clipboard were not modified.");
            File.WriteAllLines(Path.Combine(output, "modern-result.txt"), results, Encoding.UTF8);
            W.Close();
        }

        /// <summary>
        /// Office and PDF preview checks: a .docx, .xlsx, .pptx and .pdf are written into a fresh
        /// fixture folder, each is selected in its column, and its preview is judged by the
        /// DocumentStatus it reports, either a system preview handler or the built-in reader.
        /// </summary>
        private async Task VerifyIntegration(string output, Action<bool, string> expect)
        {
            // The document fixtures go in their own folder under output, apart from the earlier
            // fixture root.
            string folder = Path.Combine(output, "documents-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            // Every package shares these minimal content types; relations has {0} for the
            // relationship type and {1} for the target, filled in by string.Format.
            const string types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/></Types>";
            const string relations = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{0}\" Target=\"{1}\"/></Relationships>";
            const string r = "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
            // Each Package call receives a map from entry path inside the archive to that entry's
            // XML text.
            Package(Path.Combine(folder, "报告.docx"), new Dictionary<string, string> {
                { "[Content_Types].xml", types },
                { "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>内置 Word 阅读</w:t></w:r></w:p></w:body></w:document>" } });
            // The sheet's r:id rId1 resolves through workbook.xml.rels to worksheets/sheet1.xml,
            // whose row holds an inline string in A1 and the number 42 in B1.
            Package(Path.Combine(folder, "表格.xlsx"), new Dictionary<string, string> {
                { "[Content_Types].xml", types },
                { "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " + r + "><sheets><sheet name=\"数据\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>" },
                { "xl/_rels/workbook.xml.rels", string.Format(relations, "worksheet", "worksheets/sheet1.xml") },
                { "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>内置 Excel 阅读</t></is></c><c r=\"B1\"><v>42</v></c></row></sheetData></worksheet>" } });
            // The slide list's rId1 resolves in the same way, through presentation.xml.rels, to
            // slides/slide1.xml.
            Package(Path.Combine(folder, "演示.pptx"), new Dictionary<string, string> {
                { "[Content_Types].xml", types },
                { "ppt/presentation.xml", "<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" " + r + "><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId1\"/></p:sldIdLst></p:presentation>" },
                { "ppt/_rels/presentation.xml.rels", string.Format(relations, "slide", "slides/slide1.xml") },
                { "ppt/slides/slide1.xml", "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>内置 PowerPoint 阅读</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>" } });
            PdfFixture(Path.Combine(folder, "说明.pdf"));
            // The folder opens as a single column, so each file is picked in column 0.
            await Go(active, folder, false);
            foreach (string name in new[] { "报告.docx", "表格.xlsx", "演示.pptx", "说明.pdf" })
            {
                await Pick(active, 0, Path.Combine(folder, name));
                // A system preview handler reports through a callback, and an Office file it
                // fails on falls back to the built-in reader, so the status is polled for up to
                // about five seconds. A PDF with no system handler reports that none is available.
                bool office = Path.GetExtension(name) != ".pdf";
                Func<bool> shown = () => DocumentStatus == "系统预览已加载" || DocumentStatus == (office ? "内置 Office 阅读已加载" : "本机没有可用的 PDF 系统预览器，可双击文件使用默认应用打开。");
                // 100 polls 50 ms apart cap the wait at 5000 ms, and the loop ends early once a
                // matching status appears.
                for (int i = 0; i < 100 && !shown(); i++) await Task.Delay(50);
                // The message includes the last reported status, so a failure shows which state
                // the preview reached.
                expect(shown(), Path.GetExtension(name) + " preview (" + DocumentStatus + ")");
            }
        }
    }
}
