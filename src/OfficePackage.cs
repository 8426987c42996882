/*
 * Reads an Office Open XML package (a zip of XML parts) fully into memory and turns a Word, Excel
 * or PowerPoint file into a read-only WPF preview. Open copies the file into a byte array of at
 * most 64 MB. The constructor wraps that array in a read-only ZipArchive. Bytes, Xml and Relations
 * then pull single parts out under size limits and resolve relationship ids to in-package paths.
 * Word builds one FlowDocument up front, while Excel and PowerPoint build their sheet or slide
 * content inside selection handlers. Those handlers read the shared zip later, so the package has
 * to stay undisposed while the returned control is in use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ExplorerColumns
{
    /// <summary>
    /// Owns the in-memory copy of one package; every reader method below goes through the same zip,
    /// and Dispose releases both streams.
    /// </summary>
    sealed class OfficePackage : IDisposable
    {
        /// <summary>
        /// Holds the whole file; the array is passed with writable false, so neither the archive
        /// nor callers can change it.
        /// </summary>
        readonly MemoryStream memory;
        /// <summary>
        /// Opened in Read mode over memory; entries are decompressed on demand each time a part is
        /// requested.
        /// </summary>
        readonly ZipArchive zip;

        internal OfficePackage(byte[] bytes)
        {
            memory = new MemoryStream(bytes, false);
            zip = new ZipArchive(memory, ZipArchiveMode.Read);
        }

        /// <summary>
        /// Loads the file at path into a new package, throwing IOException when it is larger than
        /// 64 MB (67,108,864 bytes).
        /// </summary>
        internal static OfficePackage Open(string path)
        {
            // Sharing ReadWrite and Delete lets other programs keep the file open for editing, or
            // rename or delete it, while it is copied.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A quick rejection based on the reported length, before any bytes are read.
                if (stream.Length > 64 * 1024 * 1024)
                {
                    throw new IOException("内置 Office 阅读支持 64 MB 以内的文件，请使用默认应用打开此文件。");
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[64 * 1024];
                    int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // Checked again on every chunk because, with write sharing, the file can
                        // grow after Length was read; the copy stops as soon as 64 MB would be
                        // exceeded.
                        if (buffer.Length + count > 64 * 1024 * 1024)
                        {
                            throw new IOException("文件过大。");
                        }
                        buffer.Write(chunk, 0, count);
                    }
                    // The buffer is copied into an exact-size array, and the file handle is closed
                    // on return, so the package no longer depends on the file.
                    return new OfficePackage(buffer.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns the decompressed bytes of one part, or null when the archive has no entry with
        /// that exact name; a part larger than limit throws IOException instead.
        /// </summary>
        internal byte[] Bytes(string part, int limit)
        {
            ZipArchiveEntry entry = zip.GetEntry(part);
            if (entry == null)
            {
                return null;
            }
            // Rejects early on the size the archive entry declares.
            if (entry.Length > limit)
            {
                throw new IOException("文档内容超过阅读上限，请使用默认应用打开。");
            }
            using (Stream input = entry.Open())
            using (MemoryStream output = new MemoryStream())
            {
                byte[] chunk = new byte[16 * 1024];
                int count;
                while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // The declared size comes from the archive's own records, so the bytes
                    // actually produced are counted too and stop at limit regardless of what was
                    // declared.
                    if (output.Length + count > limit)
                    {
                        throw new IOException("文档内容超过阅读上限。");
                    }
                    output.Write(chunk, 0, count);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Parses a part as XML, returning null for a missing part; parts are capped at 8 MB of
        /// bytes and 8M characters.
        /// </summary>
        internal XDocument Xml(string part)
        {
            byte[] bytes = Bytes(part, 8 * 1024 * 1024);
            if (bytes == null)
            {
                return null;
            }
            // With DTD processing prohibited, a part containing a DOCTYPE raises XmlException, and
            // a null resolver means no external resource is ever fetched.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 8 * 1024 * 1024
            }))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// Maps relationship ids of a part to package-relative paths, returning an empty dictionary
        /// when the part has no .rels file; a repeated id keeps the last target.
        /// </summary>
        internal Dictionary<string, string> Relations(string part)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // For "word/document.xml" the folder is "word/" and the rels part becomes
            // "word/_rels/document.xml.rels"; a part without a slash uses "_rels/name.rels".
            string folder = part.Contains('/') ? part.Substring(0, part.LastIndexOf('/') + 1) : "";
            XDocument document = Xml(folder + "_rels/" + part.Substring(folder.Length) + ".rels");
            if (document == null)
            {
                return result;
            }
            foreach (XElement element in document.Root.Elements())
            {
                // External targets (such as links to the web) are left out, so only parts inside
                // the package can be looked up.
                if (Attr(element, "TargetMode") == "External")
                {
                    continue;
                }
                string id = Attr(element, "Id");
                string target = Attr(element, "Target");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(target))
                {
                    continue;
                }
                // Relative targets resolve against the part's own location: "media/image1.png"
                // from "word/document.xml" gives "word/media/image1.png", and
                // "/xl/worksheets/sheet1.xml" stays rooted at the package top.
                Uri resolved = new Uri(new Uri("https://local-package/" + part), target);
                // A target that is itself an absolute URI to another host resolves away from the
                // placeholder host and is dropped.
                if (resolved.Host == "local-package")
                {
                    // The leading slash is removed and percent-escapes decoded, so the result
                    // matches zip entry names like "word/media/image 1.png".
                    result[id] = Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/'));
                }
            }
            return result;
        }

        /// <summary>
        /// Matches by local name regardless of namespace prefix, taking the first match; returns ""
        /// rather than null for a null element or a missing attribute, so callers can compare
        /// strings directly.
        /// </summary>
        internal static string Attr(XElement e, string name)
        {
            XAttribute attribute = e == null ? null : e.Attributes().FirstOrDefault(x => x.Name.LocalName == name);
            return attribute == null ? "" : attribute.Value;
        }

        /// <summary>
        /// Searches all depths, not just direct children, and ignores namespaces.
        /// </summary>
        internal static IEnumerable<XElement> Desc(XContainer e, string name)
        {
            return e.Descendants().Where(x => x.Name.LocalName == name);
        }

        /// <summary>
        /// Joins every descendant "t" element at any depth, so rich text split over several runs
        /// comes back as one string.
        /// </summary>
        internal static string Text(XElement e)
        {
            return string.Join("", Desc(e, "t").Select(x => x.Value));
        }

        /// <summary>
        /// Loads a picture part as a WPF Image, capped at 20 MB, or returns null when the part is
        /// missing or its format cannot be decoded.
        /// </summary>
        internal Image Image(string part)
        {
            byte[] bytes = Bytes(part, 20 * 1024 * 1024);
            if (bytes == null)
            {
                return null;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Decoding straight to at most 900 pixels wide bounds the memory a very large
                    // picture can take; a narrower picture keeps its own width.
                    image.DecodePixelWidth = Math.Min(900, BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].PixelWidth);
                    // The probing decoder has already read from the stream, so it must be rewound
                    // before the bitmap reads it again.
                    stream.Position = 0;
                    image.StreamSource = stream;
                    image.EndInit();
                    // OnLoad decodes everything during EndInit, so the stream can be disposed
                    // right after. Freezing makes the bitmap unmodifiable.
                    image.Freeze();
                    // DownOnly shrinks large pictures to fit but never enlarges small ones; height
                    // is capped at 650.
                    return new Image { Source = image, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, MaxHeight = 650, Margin = new Thickness(0, 8, 0, 8) };
                }
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (FileFormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Shared page setup for Word and PowerPoint output; an infinite column width keeps the
        /// text in one column across the full width.
        /// </summary>
        static FlowDocument Document()
        {
            return new FlowDocument
            {
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 14,
                PagePadding = new Thickness(22),
                ColumnWidth = double.PositiveInfinity,
                Background = Brushes.White,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 32, 32))
            };
        }

        static FlowDocumentScrollViewer Viewer(FlowDocument doc)
        {
            return new FlowDocumentScrollViewer
            {
                Document = doc,
                IsToolBarVisible = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brushes.White,
                Foreground = Brushes.Black
            };
        }

        /// <summary>
        /// Converts one w:p element into a WPF paragraph, keeping heading style, center or right
        /// alignment, bold, italic, font size, tabs, breaks and embedded pictures.
        /// </summary>
        Paragraph WordParagraph(XElement element, Dictionary<string, string> relationships)
        {
            Paragraph paragraph = new Paragraph { Margin = new Thickness(0, 3, 0, 9) };
            // Only the first paragraph-style value counts; a style id containing "heading" in any
            // case, or equal to the literal shown, is drawn larger and semi-bold.
            string style = Desc(element, "pStyle").Select(x => Attr(x, "val")).FirstOrDefault() ?? "";
            if (style.IndexOf("heading", StringComparison.OrdinalIgnoreCase) >= 0 || style == "标题")
            {
                paragraph.FontSize = 21;
                paragraph.FontWeight = FontWeights.SemiBold;
            }
            // Any other or missing alignment leaves the default left alignment.
            string alignment = Desc(element, "jc").Select(x => Attr(x, "val")).FirstOrDefault();
            if (alignment == "center")
            {
                paragraph.TextAlignment = TextAlignment.Center;
            }
            else if (alignment == "right")
            {
                paragraph.TextAlignment = TextAlignment.Right;
            }

            // Runs are found at any depth, so runs nested inside hyperlinks or other wrappers are
            // included too.
            foreach (XElement run in Desc(element, "r"))
            {
                XElement properties = run.Elements().FirstOrDefault(x => x.Name.LocalName == "rPr");
                string text = "";
                foreach (XElement child in run.Elements())
                {
                    if (child.Name.LocalName == "t")
                    {
                        text += child.Value;
                    }
                    else if (child.Name.LocalName == "tab")
                    {
                        text += "\t";
                    }
                    else if (child.Name.LocalName == "br")
                    {
                        text += "\n";
                    }
                }
                if (text.Length > 0)
                {
                    Run inline = new Run(text);
                    if (properties != null)
                    {
                        // A bold or italic element counts as on unless its val is exactly "0"; an
                        // element with no val gives "" and so turns it on.
                        if (properties.Elements().Any(x => x.Name.LocalName == "b" && Attr(x, "val") != "0"))
                        {
                            inline.FontWeight = FontWeights.Bold;
                        }
                        if (properties.Elements().Any(x => x.Name.LocalName == "i" && Attr(x, "val") != "0"))
                        {
                            inline.FontStyle = FontStyles.Italic;
                        }
                        double size;
                        if (double.TryParse(Attr(properties.Elements().FirstOrDefault(x => x.Name.LocalName == "sz"), "val"), out size))
                        {
                            // sz is in half-points and WPF sizes are in 1/96-inch units, so sz 24
                            // (12 pt) becomes 16; results are clamped to 8–72, so sz 200 gives 72.
                            inline.FontSize = Math.Max(8, Math.Min(72, size * 2 / 3));
                        }
                    }
                    paragraph.Inlines.Add(inline);
                }
                // Pictures are appended after the run's text; an embed id missing from the
                // relationships is skipped.
                foreach (XElement blip in Desc(run, "blip"))
                {
                    string id = Attr(blip, "embed");
                    string target;
                    if (relationships.TryGetValue(id, out target))
                    {
                        Image image = Image(target);
                        if (image != null)
                        {
                            paragraph.Inlines.Add(new InlineUIContainer(image));
                        }
                    }
                }
            }
            return paragraph;
        }

        /// <summary>
        /// Renders word/document.xml as a scrollable flow document, throwing IOException when that
        /// part is absent.
        /// </summary>
        internal FrameworkElement Word()
        {
            XDocument document = Xml("word/document.xml");
            if (document == null)
            {
                throw new IOException("未找到 Word 文档正文。");
            }
            Dictionary<string, string> relationships = Relations("word/document.xml");
            FlowDocument flow = Document();
            // First() throws when the document has no body element.
            XElement body = Desc(document, "body").First();
            int count = 0;
            foreach (XElement child in body.Elements())
            {
                // Every direct body child counts toward the 2500 limit, including elements that
                // are neither paragraphs nor tables; the 2501st adds the notice and stops.
                if (++count > 2500)
                {
                    flow.Blocks.Add(new Paragraph(new Run("…正文较长，仅显示前 2500 个段落或表格。")));
                    break;
                }
                if (child.Name.LocalName == "p")
                {
                    flow.Blocks.Add(WordParagraph(child, relationships));
                }
                else if (child.Name.LocalName == "tbl")
                {
                    Table table = new Table { CellSpacing = 0, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 8, 0, 12) };
                    TableRowGroup group = new TableRowGroup();
                    table.RowGroups.Add(group);
                    // Tables keep at most 200 rows and 30 cells per row. Cells are laid out one
                    // per column with no spanning.
                    foreach (XElement row in child.Elements().Where(x => x.Name.LocalName == "tr").Take(200))
                    {
                        TableRow tableRow = new TableRow();
                        group.Rows.Add(tableRow);
                        foreach (XElement cell in row.Elements().Where(x => x.Name.LocalName == "tc").Take(30))
                        {
                            TableCell tableCell = new TableCell { Padding = new Thickness(6), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 1, 1) };
                            // Only a cell's direct paragraphs are taken, so a table nested inside
                            // a cell is not drawn.
                            foreach (XElement paragraph in cell.Elements().Where(x => x.Name.LocalName == "p"))
                            {
                                tableCell.Blocks.Add(WordParagraph(paragraph, relationships));
                            }
                            tableRow.Cells.Add(tableCell);
                        }
                    }
                    flow.Blocks.Add(table);
                }
            }
            return Viewer(flow);
        }

        /// <summary>
        /// Builds one tab per workbook sheet, up to 40, and fills each tab only when it is first
        /// selected. Throws IOException when xl/workbook.xml is missing.
        /// </summary>
        internal FrameworkElement Excel()
        {
            XDocument workbook = Xml("xl/workbook.xml");
            if (workbook == null)
            {
                throw new IOException("未找到 Excel 工作簿。");
            }
            Dictionary<string, string> relations = Relations("xl/workbook.xml");
            XDocument sharedDocument = Xml("xl/sharedStrings.xml");
            // The position in this list is the shared-string index that cells of type "s" refer
            // to.
            List<string> shared = sharedDocument == null ? new List<string>() : Desc(sharedDocument, "si").Select(Text).ToList();
            XDocument styles = Xml("xl/styles.xml");
            // Indexed by a cell's s attribute, each entry is the number-format id of that cell
            // style, with 0 when unparsable.
            List<int> formats = styles == null ? new List<int>() : Desc(styles, "cellXfs").Elements().Select(x => Int(Attr(x, "numFmtId"))).ToList();
            // Built-in number-format ids treated as dates or times.
            HashSet<int> dateFormats = new HashSet<int>(new[] { 14, 15, 16, 17, 18, 19, 20, 21, 22, 45, 46, 47 });
            if (styles != null)
            {
                foreach (XElement format in Desc(styles, "numFmt"))
                {
                    string code = Attr(format, "formatCode").ToLowerInvariant();
                    // A custom format whose lowercased code contains "yy" or "dd" is also treated
                    // as a date.
                    if (code.Contains("yy") || code.Contains("dd"))
                    {
                        dateFormats.Add(Int(Attr(format, "numFmtId")));
                    }
                }
            }
            // Workbooks using the 1904 date system store serials 1462 days smaller, and Sheet adds
            // those days back.
            bool date1904 = Desc(workbook, "workbookPr").Any(x => Attr(x, "date1904") == "1");
            TabControl tabs = new TabControl { Background = Brushes.White, Foreground = Brushes.Black, BorderBrush = Brushes.LightGray };
            foreach (XElement sheet in Desc(workbook, "sheet").Take(40))
            {
                string path;
                // Attr matches r:id by local name "id" and ignores sheetId, which has a different
                // local name; sheets whose id does not resolve get no tab.
                if (relations.TryGetValue(Attr(sheet, "id"), out path))
                {
                    TabItem item = new TabItem { Header = Attr(sheet, "name"), Tag = path, Foreground = Brushes.Black };
                    tabs.Items.Add(item);
                }
            }
            tabs.SelectionChanged += delegate (object sender, SelectionChangedEventArgs e)
            {
                // SelectionChanged bubbles up from controls inside the tabs, such as a sheet's
                // DataGrid, so only events raised by the tab control itself are handled.
                if (e.Source != tabs)
                {
                    return;
                }
                TabItem item = tabs.SelectedItem as TabItem;
                // Content that is already set means the sheet was built before, so each sheet is
                // parsed at most once.
                if (item == null || item.Content != null)
                {
                    return;
                }
                try
                {
                    item.Content = Sheet((string)item.Tag, shared, formats, dateFormats, date1904);
                }
                catch (Exception ex)
                {
                    // A failure is shown inside that tab only, leaving the other tabs usable.
                    item.Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(15) };
                }
            };
            if (tabs.Items.Count > 0)
            {
                // Selecting after the handler is attached makes the first sheet build immediately.
                tabs.SelectedIndex = 0;
            }
            return tabs;
        }

        /// <summary>
        /// Unparsable or empty text gives 0.
        /// </summary>
        static int Int(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// Turns the letter prefix of a cell address into a zero-based column: "B7" gives 1, and
        /// "AA10" gives 1*26+1=27, minus one, 26. Reading stops at the first non-letter; an empty
        /// address gives 0.
        /// </summary>
        static int Column(string address)
        {
            int value = 0;
            string uppercase = address.ToUpperInvariant();
            foreach (char c in uppercase)
            {
                if (c < 'A' || c > 'Z')
                {
                    break;
                }
                value = value * 26 + (c - 'A' + 1);
            }
            return Math.Max(0, value - 1);
        }

        /// <summary>
        /// The reverse of Column: 0 gives "A", 25 gives "Z", 26 gives "AA" (n becomes 27, the last
        /// letter is 'A', then n=1 gives the leading 'A').
        /// </summary>
        static string ColumnName(int n)
        {
            string result = "";
            n++;
            while (n > 0)
            {
                result = (char)('A' + (n - 1) % 26) + result;
                n = (n - 1) / 26;
            }
            return result;
        }

        /// <summary>
        /// Parses one worksheet into a string DataTable shown in a read-only DataGrid, with a
        /// row-number column followed by lettered columns.
        /// </summary>
        FrameworkElement Sheet(string path, List<string> shared, List<int> formats, HashSet<int> dates, bool date1904)
        {
            XDocument document = Xml(path);
            if (document == null)
            {
                throw new IOException("工作表内容不存在。");
            }
            // Only the first 2000 children of sheetData are kept.
            List<XElement> rows = Desc(document, "sheetData").Elements().Take(2000).ToList();
            // Width is the highest column address seen plus one, clamped to 1–60; cells with no r
            // attribute count as column A.
            int width = Math.Min(60, Math.Max(1, rows.SelectMany(r => r.Elements()).Select(c => Column(Attr(c, "r")) + 1).DefaultIfEmpty(1).Max()));
            DataTable table = new DataTable();
            table.Columns.Add("行", typeof(string));
            for (int i = 0; i < width; i++)
            {
                table.Columns.Add(ColumnName(i), typeof(string));
            }
            foreach (XElement row in rows)
            {
                object[] values = new object[width + 1];
                values[0] = Attr(row, "r");
                foreach (XElement cell in row.Elements().Where(x => x.Name.LocalName == "c"))
                {
                    int position = Column(Attr(cell, "r"));
                    // Cells beyond the 60th column are dropped.
                    if (position >= width)
                    {
                        continue;
                    }
                    string type = Attr(cell, "t");
                    string value = cell.Elements().Where(x => x.Name.LocalName == "v").Select(x => x.Value).FirstOrDefault() ?? "";
                    if (type == "s")
                    {
                        int index = Int(value);
                        // An index outside the shared list leaves the raw number as the text.
                        value = index >= 0 && index < shared.Count ? shared[index] : value;
                    }
                    else if (type == "inlineStr")
                    {
                        value = Text(cell);
                    }
                    else if (type == "b")
                    {
                        value = value == "1" ? "TRUE" : "FALSE";
                    }
                    else
                    {
                        int style = Int(Attr(cell, "s"));
                        double number;
                        // A plain number is shown as a date only when its style index maps to a
                        // date format and the value parses with invariant culture; a fractional .5
                        // contributes 12:00.
                        if (style < formats.Count && dates.Contains(formats[style]) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                        {
                            try
                            {
                                // Serials outside the range DateTime accepts throw
                                // ArgumentException, which is caught, so the raw number stays.
                                value = DateTime.FromOADate(number + (date1904 ? 1462 : 0)).ToString("yyyy-MM-dd HH:mm");
                            }
                            catch (ArgumentException)
                            {
                            }
                        }
                    }
                    // A formula is shown only when the cell has no value.
                    if (value.Length == 0)
                    {
                        XElement formula = cell.Elements().FirstOrDefault(x => x.Name.LocalName == "f");
                        if (formula != null)
                        {
                            value = "=" + formula.Value;
                        }
                    }
                    // A later cell with the same column overwrites an earlier one; columns with no
                    // cell stay null in the row.
                    values[position + 1] = value;
                }
                table.Rows.Add(values);
            }
            // Columns are generated from the DataTable names, and virtualization keeps up to 2000
            // by 61 cells from all being created at once.
            return new DataGrid
            {
                ItemsSource = table.DefaultView,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                AutoGenerateColumns = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = Brushes.Gainsboro,
                VerticalGridLinesBrush = Brushes.Gainsboro,
                RowBackground = Brushes.White,
                AlternatingRowBackground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                Background = Brushes.White,
                Foreground = Brushes.Black,
                MinColumnWidth = 65,
                ColumnWidth = new DataGridLength(110),
                FontSize = 12,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true
            };
        }

        /// <summary>
        /// Shows one slide at a time, chosen from a drop-down, rendering the slide's text and
        /// pictures. Throws IOException when ppt/presentation.xml is missing.
        /// </summary>
        internal FrameworkElement PowerPoint()
        {
            XDocument presentation = Xml("ppt/presentation.xml");
            if (presentation == null)
            {
                throw new IOException("未找到 PowerPoint 演示文稿。");
            }
            Dictionary<string, string> relations = Relations("ppt/presentation.xml");
            // Each slide entry's id attribute from the relationships namespace is resolved to a
            // slide part path; unresolved ids are dropped and at most 500 slides are kept.
            List<string> slides = Desc(presentation, "sldId").Select(s => s.Attributes().Where(a => a.Name.LocalName == "id" && a.Name.NamespaceName.Contains("relationships")).Select(a => a.Value).FirstOrDefault() ?? "").Where(id => relations.ContainsKey(id)).Select(id => relations[id]).Take(500).ToList();
            DockPanel frame = new DockPanel();
            DockPanel bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            ComboBox choice = new ComboBox { MinWidth = 150, Foreground = Brushes.Black, Background = Brushes.White };
            for (int i = 0; i < slides.Count; i++)
            {
                choice.Items.Add("幻灯片 " + (i + 1));
            }
            bar.Children.Add(choice);
            DockPanel.SetDock(bar, Dock.Top);
            frame.Children.Add(bar);
            ContentControl host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            // Added last, so the DockPanel gives the host all the space left below the bar.
            frame.Children.Add(host);
            // Unlike the Excel tabs, the slide is parsed again on every selection change.
            choice.SelectionChanged += delegate
            {
                int index = choice.SelectedIndex;
                if (index < 0)
                {
                    return;
                }
                try
                {
                    XDocument slide = Xml(slides[index]);
                    Dictionary<string, string> slideRelations = Relations(slides[index]);
                    FlowDocument doc = Document();
                    // Only direct children of the shape tree are visited, so shapes inside groups
                    // are not rendered.
                    foreach (XElement shape in Desc(slide, "spTree").Elements())
                    {
                        if (shape.Name.LocalName == "sp" || shape.Name.LocalName == "graphicFrame")
                        {
                            // Each paragraph at any depth, including those inside table frames,
                            // becomes one 18-size block; empty paragraphs are skipped.
                            foreach (XElement paragraph in Desc(shape, "p"))
                            {
                                string text = Text(paragraph);
                                if (text.Length > 0)
                                {
                                    doc.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0, 3, 0, 14), FontSize = 18 });
                                }
                            }
                        }
                        else if (shape.Name.LocalName == "pic")
                        {
                            foreach (XElement blip in Desc(shape, "blip"))
                            {
                                string target;
                                // Picture ids resolve through the slide's own relationships, not
                                // the presentation's.
                                if (slideRelations.TryGetValue(Attr(blip, "embed"), out target))
                                {
                                    Image image = Image(target);
                                    if (image != null)
                                    {
                                        doc.Blocks.Add(new BlockUIContainer(image));
                                    }
                                }
                            }
                        }
                    }
                    host.Content = Viewer(doc);
                }
                catch (Exception ex)
                {
                    // Any failure, including a missing slide part, replaces the view with its
                    // message.
                    host.Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap };
                }
            };
            if (slides.Count > 0)
            {
                // Setting the index after the handler is attached renders the first slide at once.
                choice.SelectedIndex = 0;
            }
            return frame;
        }

        /// <summary>
        /// The archive is disposed before the memory stream it reads from.
        /// </summary>
        public void Dispose()
        {
            zip.Dispose();
            memory.Dispose();
        }
    }
}
