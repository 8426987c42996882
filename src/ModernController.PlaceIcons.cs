/*
 * Builds the icons used for places and drives, lets the user pick, import or reset an icon for a
 * place, and draws the home page's drive cards. LibraryIcon turns an icon key into a frozen image,
 * either drawn from vector shapes or loaded from a PNG in the asset folder, and caches each result
 * in placeIconImages. ShowIconLibrary offers built-in and imported icons; ImportPlaceIcon adds a
 * new PNG to the folder; SetPlaceIcon saves the chosen key per normalized path in
 * placeIconChoices. RefreshPlaceIcons then rebuilds the sidebar and any home pages so they pick up
 * the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        /// <summary>
        /// Returns null for an unknown key, an unreadable custom file or a missing asset folder.
        /// Null is never cached, so a failed custom load is tried again on the next call.
        /// Successful results are frozen and cached, so the sidebar, the home page and the dialog
        /// share one instance per key.
        /// </summary>
        private ImageSource LibraryIcon(string key)
        {
            ImageSource cached;
            if (placeIconImages.TryGetValue(key, out cached)) return cached;
            if (key.StartsWith("custom:", StringComparison.Ordinal))
            {
                // Skips the seven characters of the "custom:" prefix.
                string id = key.Substring(7);
                // Only a 32-digit GUID in "N" form is accepted, so the name joined with the asset
                // folder is always a bare file name of the shape ImportPlaceIcon writes.
                if (id.Length != 32 || !Guid.TryParseExact(id, "N", out _) ||
                    iconAssetsFolder == null) return null;
                try
                {
                    using (FileStream file = File.OpenRead(Path.Combine(iconAssetsFolder, id + ".png")))
                    {
                        // OnLoad reads the whole image before the stream is disposed, so the
                        // bitmap stays valid after the using block. Only the first frame is used.
                        BitmapSource frame = BitmapDecoder.Create(file, BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad).Frames[0];
                        frame.Freeze();
                        placeIconImages[key] = frame;
                        return frame;
                    }
                }
                catch { return null; }
            }
            // Keys not in iconKeys have no drawing and yield null, which SetPlaceIcon treats as an
            // unavailable icon.
            if (!iconKeys.Contains(key)) return null;
            // The transparent 256×224 rectangle fixes the bounds of every drawn icon, so icons
            // with smaller shapes still scale to the same size and position.
            DrawingGroup drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, 256, 224))));
            Action<string, string> add = (fill, path) => IconShape(drawing, fill, path);
            if (key == "drive" || key == "disc" || key == "network")
            {
                // Drive-type icons reuse the DriveCardIcon resource scaled four times in each
                // axis. The disc and network variants then draw extra shapes over it.
                DrawingGroup card = new DrawingGroup {
                    Transform = new ScaleTransform(4, 4) };
                card.Children.Add(((DrawingImage)W.FindResource("DriveCardIcon")).Drawing);
                drawing.Children.Add(card);
                if (key == "disc")
                {
                    drawing.Children.Add(new GeometryDrawing(new LinearGradientBrush(
                        Colors.White, Colors.LightSteelBlue, 45),
                        new Pen(Brushes.SlateGray, 2),
                        new EllipseGeometry(new Point(181, 156), 58, 58)));
                    drawing.Children.Add(new GeometryDrawing(Brushes.SlateGray, null,
                        new EllipseGeometry(new Point(181, 156), 13, 13)));
                    drawing.Children.Add(new GeometryDrawing(Brushes.White, null,
                        new EllipseGeometry(new Point(181, 156), 6, 6)));
                }
                if (key == "network") IconShape(drawing, "#0078D4",
                    "M117,148 H137 V176 H213 V189 H43 V176 H117 Z " +
                    "M31,184 H65 V214 H31 Z M111,184 H145 V214 H111 Z M196,184 H230 V214 H196 Z");
            }
            else if (key == "desktop")
            {
                add("#596A7D", "M25,20 H231 Q243,20 243,32 V157 Q243,169 231,169 H25 Q13,169 13,157 V32 Q13,20 25,20 Z " +
                    "M114,169 H142 V195 H183 V209 H73 V195 H114 Z");
                drawing.Children.Add(new GeometryDrawing(new LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(81, 206, 255), System.Windows.Media.Color.FromRgb(0, 84, 196), 45),
                    null, new RectangleGeometry(new Rect(24, 31, 208, 126), 3, 3)));
                add("#DBF6FF", "M130,62 L167,57 V88 H130 Z M173,56 L211,51 V88 H173 Z " +
                    "M130,94 H167 V124 L130,119 Z M173,94 H211 V131 L173,125 Z");
            }
            else
            {
                // Any folder key other than blue, green or purple keeps the default yellow pair,
                // including every key handled by the switch below.
                string top = "#F2B51D", bottom = "#FFDA65";
                if (key == "blue") { top = "#0078D4"; bottom = "#62C6FA"; }
                if (key == "green") { top = "#24965F"; bottom = "#76D6A0"; }
                if (key == "purple") { top = "#8054C7"; bottom = "#BF9BEF"; }
                // The back of the folder with its tab, a light sheet, and then the gradient front
                // panel are layered in that order, so the sheet peeks out between the two.
                add(top, "M18,46 Q18,30 34,30 H96 Q104,30 110,36 L128,52 H222 Q238,52 238,68 V177 Q238,195 220,195 H36 Q18,195 18,177 Z");
                add("#FFF1BE", "M29,78 H224 V111 H29 Z");
                drawing.Children.Add(new GeometryDrawing(new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString(bottom),
                    (Color)ColorConverter.ConvertFromString(top), 90),
                    null, Geometry.Parse("M16,95 Q16,82 30,82 H92 Q101,82 109,89 L123,100 H226 Q242,100 242,114 V181 Q242,199 224,199 H34 Q16,199 16,181 Z")));
                // Keys without a case here, such as the color keys, get a plain folder with no
                // badge.
                switch (key)
                {
                    case "work":
                        add("#176DB4", "M149,117 V108 Q149,101 158,101 H185 Q194,101 194,108 V117 H211 Q220,117 220,126 V176 Q220,186 210,186 H135 Q126,186 126,176 V126 Q126,117 135,117 Z M161,117 H182 V112 H161 Z");
                        add("#BDE6FF", "M128,142 H218 V149 H178 V157 H166 V149 H128 Z");
                        break;
                    case "downloads":
                        add("#1689C8", "M160,103 H186 V148 H208 L173,181 L138,148 H160 Z M136,184 H210 V195 H136 Z");
                        break;
                    case "documents":
                        add("#F8FCFF", "M137,95 H190 L213,119 V194 H137 Z");
                        add("#519CD4", "M190,95 V119 H213 Z M149,137 H201 V143 H149 Z M149,153 H201 V159 H149 Z M149,169 H188 V175 H149 Z");
                        break;
                    case "pictures":
                        add("#FAFDFF", "M123,104 H223 V190 H123 Z");
                        add("#52AFEC", "M131,112 H215 V181 H131 Z");
                        add("#348668", "M131,179 L154,146 L176,164 L192,143 L215,174 V181 H131 Z");
                        drawing.Children.Add(new GeometryDrawing(Brushes.LightYellow, null,
                            new EllipseGeometry(new Point(193, 128), 9, 9)));
                        break;
                    case "music":
                        add("#9855C8", "M161,103 L210,93 V166 Q210,185 191,185 Q174,185 174,173 Q174,159 195,158 V120 L176,124 V180 Q176,198 158,198 Q140,198 140,186 Q140,172 161,171 Z");
                        break;
                    case "videos":
                        add("#7752BA", "M125,112 Q125,102 135,102 H214 Q224,102 224,112 V185 Q224,195 214,195 H135 Q125,195 125,185 Z");
                        add("#FFFFFF", "M164,125 L195,148 L164,172 Z M131,112 H139 V121 H131 Z M210,112 H218 V121 H210 Z M131,179 H139 V188 H131 Z M210,179 H218 V188 H210 Z");
                        break;
                    case "archive":
                        add("#AD752C", "M122,109 H222 V128 H122 Z M129,133 H215 V194 H129 Z");
                        add("#FFF0CF", "M153,145 H191 V157 H153 Z");
                        break;
                    case "cloud":
                        add("#2E9CDB", "M144,183 Q113,183 113,160 Q113,141 133,137 Q137,108 162,108 Q186,108 192,132 Q221,129 225,153 Q232,183 201,183 Z");
                        break;
                    case "star":
                        add("#F7A600", "M176,99 L191,133 L228,137 L200,163 L207,200 L175,181 L141,200 L148,162 L122,137 L159,132 Z");
                        break;
                }
            }
            DrawingImage image = new DrawingImage(drawing);
            image.Freeze();
            placeIconImages[key] = image;
            return image;
        }
        /// <summary>
        /// Tabs whose Current is null are showing the home page. Each gets a new one so its drive
        /// cards show updated icons, but only the active tab's page is put into PageHost right
        /// away.
        /// </summary>
        private void RefreshPlaceIcons()
        {
            BuildSidebar();
            UpdateSidebar();
            foreach (BrowserTab tab in tabs.Where(t => t.Current == null))
            {
                tab.Page = HomePage();
                if (tab == active) C<ContentControl>("PageHost").Content = tab.Page;
            }
        }
        /// <summary>
        /// A null key removes the override, so the place goes back to its default icon. A non-null
        /// key must render through LibraryIcon first, or an IOException is thrown and nothing
        /// changes.
        /// </summary>
        private void SetPlaceIcon(string path, string key)
        {
            path = PinnedStore.Normalize(path);
            if (key != null && LibraryIcon(key) == null)
                throw new IOException("此图标不可用，请重新选择。");
            // Works on a case-insensitive copy and saves it before swapping it in. If
            // PlaceIconStore.Save throws, placeIconChoices keeps its previous contents.
            Dictionary<string, string> choices = new Dictionary<string, string>(
                placeIconChoices, StringComparer.OrdinalIgnoreCase);
            if (key == null) choices.Remove(path); else choices[path] = key;
            if (iconSettingsFile != null) PlaceIconStore.Save(iconSettingsFile, choices);
            placeIconChoices = choices;
            RefreshPlaceIcons();
        }
        /// <summary>
        /// Returns a "custom:&lt;guid&gt;" key that LibraryIcon accepts, after storing a PNG of at
        /// most 256 pixels on its longer side under that GUID.
        /// </summary>
        private string ImportPlaceIcon(string source)
        {
            if (iconAssetsFolder == null) throw new IOException("未设置图标库位置。");
            // Rejects files over 8 MB, that is 8,388,608 bytes, before decoding.
            if (new FileInfo(source).Length > 8 * 1024 * 1024)
                throw new IOException("请选择小于 8 MB 的图标。");
            BitmapSource image;
            using (FileStream file = File.OpenRead(source))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(file,
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // For files with several frames, such as .ico files, the widest frame is kept.
                image = decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
                // The product is taken as long so that very large dimensions cannot overflow int.
                // For example, 4000×4000 is exactly 16,000,000 and passes, while 4001×4000 is
                // rejected.
                if ((long)image.PixelWidth * image.PixelHeight > 16000000L)
                    throw new IOException("图片尺寸过大，请选择较小的图标。");
                image.Freeze();
            }
            // For example, 1024×512 gives 256/1024 = 0.25 and is stored as 256×128. A 128×128
            // image gives min(1, 2) = 1 and is left unscaled.
            double scale = Math.Min(1, 256.0 / Math.Max(image.PixelWidth, image.PixelHeight));
            if (scale < 1) image = new TransformedBitmap(image,
                new System.Windows.Media.ScaleTransform(scale, scale));
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            Directory.CreateDirectory(iconAssetsFolder);
            string id = Guid.NewGuid().ToString("N");
            using (FileStream output = File.Create(Path.Combine(iconAssetsFolder, id + ".png")))
                encoder.Save(output);
            return "custom:" + id;
        }
        /// <summary>
        /// The context menu on drive cards has a single entry, which opens the icon library with
        /// that drive preselected.
        /// </summary>
        private ContextMenu DriveIconMenu(FrameworkElement owner, string path)
        {
            ContextMenu menu = Menu(owner);
            Item(menu, "更改图标…", delegate { ShowIconLibrary(path); },
                true);
            return menu;
        }
        /// <summary>
        /// Shows a modal dialog. The combo box picks the target place, the cards pick an icon, and
        /// "Apply" passes both to SetPlaceIcon. The dialog does nothing when there are no places
        /// and no drives.
        /// </summary>
        private void ShowIconLibrary(string path)
        {
            List<KeyValuePair<string, string>> targets = places.ToList();
            // Drives already in places, as judged by Same, are not listed twice. Others get a
            // label built from the drive name without its trailing backslash, such as "C:".
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                if (!targets.Any(p => Same(p.Value, drive.Name)))
                    targets.Add(new KeyValuePair<string, string>(
                        "驱动器 (" + drive.Name.TrimEnd('\\') + ")", drive.Name));
            if (targets.Count == 0) return;
            Window dialog = new Window { Title = "图标库", Owner = W, Width = 680, Height = 590,
                MinWidth = 580, MinHeight = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, FontFamily = W.FontFamily, FontSize = 12,
                Background = Brush("Surface"), Foreground = Brush("TextBrush"), Icon = W.Icon };
            // Copies every resource of W into the dialog so resource-based brushes and styles
            // resolve there too.
            foreach (object key in W.Resources.Keys) dialog.Resources[key] = W.Resources[key];
            DockPanel root = new DockPanel { Margin = new Thickness(24) };
            dialog.Content = root;
            StackPanel header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            TextBlock title = Label("选择一个图标", 22, "TextBrush");
            title.FontWeight = FontWeights.SemiBold; header.Children.Add(title);
            TextBlock hint = Label("侧栏和首页同步使用，图标仅影响本软件。", 12, "Secondary");
            hint.Margin = new Thickness(0, 8, 0, 16); header.Children.Add(hint);
            ComboBox targetBox = new ComboBox { ItemsSource = targets, DisplayMemberPath = "Key",
                SelectedValuePath = "Value", Height = 34 };
            header.Children.Add(targetBox);
            // Null in selected means "use the default icon". Reset sets it back to null, and Apply
            // then removes the stored override.
            string selected = null;
            WrapPanel cards = new WrapPanel();
            // Declared before being assigned so the button and card handlers can call draw. It is
            // assigned below before the dialog is shown.
            Action draw = null;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            Button reset = Button("恢复默认", delegate { selected = null; draw(); });
            reset.Margin = new Thickness(0, 0, 12, 0); buttons.Children.Add(reset);
            Button importButton = Button("导入图标…", delegate {
                Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog {
                    Title = "导入图标", Filter = "图标和图片|*.ico;*.png;*.jpg;*.jpeg",
                    CheckFileExists = true, Multiselect = false };
                if (openDialog.ShowDialog(dialog) == true)
                {
                    // An imported icon becomes the pending selection at once. It is only stored
                    // for the place when Apply is clicked.
                    selected = ImportPlaceIcon(openDialog.FileName); draw();
                }
            });
            importButton.Margin = new Thickness(0, 0, 12, 0); buttons.Children.Add(importButton);
            Button cancel = Button("取消", delegate { dialog.Close(); });
            cancel.IsCancel = true; cancel.Margin = new Thickness(0, 0, 12, 0);
            buttons.Children.Add(cancel);
            Button ok = Button("应用", delegate { SetPlaceIcon(
                (string)targetBox.SelectedValue, selected); dialog.Close(); });
            Color(ok, Control.BackgroundProperty, "Selection"); ok.IsDefault = true;
            buttons.Children.Add(ok);
            // Rebuilds every card on each call, so a click simply sets selected and redraws to
            // move the highlight.
            draw = delegate {
                cards.Children.Clear();
                List<KeyValuePair<string, string>> choices =
                    new List<KeyValuePair<string, string>>();
                for (int i = 0; i < iconKeys.Length; i++)
                    choices.Add(new KeyValuePair<string, string>(iconNames[i], iconKeys[i]));
                // Imported icons follow the built-in ones, ordered by file path. A PNG whose name
                // is not a valid GUID gets no image from LibraryIcon and is skipped below.
                if (iconAssetsFolder != null && Directory.Exists(iconAssetsFolder))
                    foreach (string each in Directory.GetFiles(iconAssetsFolder, "*.png")
                        .OrderBy(f => f))
                        choices.Add(new KeyValuePair<string, string>(
                            "自定义图标", "custom:" + Path.GetFileNameWithoutExtension(each)));
                // With no pending choice, the card for the target's default icon is highlighted.
                string effective = selected ?? DefaultPlaceIcon((string)targetBox.SelectedValue);
                foreach (KeyValuePair<string, string> entry in choices)
                {
                    ImageSource image = LibraryIcon(entry.Value);
                    if (image == null) continue;
                    string key = entry.Value;
                    Button card = Button("", delegate { selected = key; draw(); });
                    card.Width = 94; card.Height = 94; card.Margin = new Thickness(0, 0, 8, 8);
                    card.ToolTip = entry.Key;
                    AutomationProperties.SetName(card, entry.Key);
                    Color(card, Control.BackgroundProperty,
                        key == effective ? "Selection" : "Inset");
                    StackPanel content = new StackPanel();
                    content.Children.Add(new System.Windows.Controls.Image {
                        Source = image, Width = 44, Height = 44,
                        Margin = new Thickness(0, 0, 0, 8) });
                    TextBlock name = Label(entry.Key, 11, "TextBrush");
                    name.HorizontalAlignment = HorizontalAlignment.Center;
                    content.Children.Add(name); card.Content = content;
                    cards.Children.Add(card);
                }
            };
            // Added last so the DockPanel gives the scroll area the space left between the header
            // and the buttons.
            root.Children.Add(new ScrollViewer { Content = cards,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            // Switching targets loads that place's saved key, or null when none is stored, so
            // pending picks for the previous target are dropped.
            targetBox.SelectionChanged += delegate
            {
                string target = targetBox.SelectedValue as string;
                if (target == null) return;
                placeIconChoices.TryGetValue(PinnedStore.Normalize(target), out selected);
                draw();
            };
            // Setting the index raises SelectionChanged, which does the first draw. When path is
            // not among the targets, FindIndex returns -1 and the first target is chosen.
            targetBox.SelectedIndex = Math.Max(0, targets.FindIndex(
                p => Same(p.Value, path)));
            dialog.ShowDialog();
        }
        /// <summary>
        /// Builds the "devices and drives" block of the home page with one card per drive.
        /// </summary>
        private UIElement BuildHomeDrivesSection()
        {
            StackPanel section = new StackPanel();
            TextBlock title = Label("设备和驱动器", 16, "TextBrush"); title.FontWeight = FontWeights.SemiBold;
            section.Children.Add(title);
            // The negative right margin cancels the 16-pixel right margin on each card, so the
            // last column lines up with the edge.
            WrapPanel cards = new WrapPanel { Margin = new Thickness(0, 16, -16, 0) };
            foreach (DriveInfo drive in DriveInfo.GetDrives()) cards.Children.Add(BuildDriveCard(drive));
            cards.SizeChanged += (sender, e) => {
                // Uses one column per 340 pixels, from one to three. For example, 1036 wide gives
                // 3 columns of 1036/3 − 16 ≈ 329.3. A width of 300 gives 0, which is raised to 1,
                // so the width is 284.
                int columns = Math.Max(1, Math.Min(3, (int)(cards.ActualWidth / 340)));
                double width = Math.Max(0, cards.ActualWidth / columns - 16);
                foreach (FrameworkElement card in cards.Children) card.Width = width;
            };
            section.Children.Add(cards);
            return section;
        }
        /// <summary>
        /// Any exception while reading the drive leaves it marked not ready, keeping whatever type
        /// text was set before the failure. Clicking the card opens the drive's root in the tab
        /// that is active at click time.
        /// </summary>
        private System.Windows.Controls.Button BuildDriveCard(DriveInfo drive)
        {
            string path = drive.Name, letter = path.TrimEnd('\\');
            string type = "本地磁盘";
            string description = "本地驱动器";
            bool ready = false;
            long total = 0, free = 0;
            try
            {
                switch (drive.DriveType)
                {
                    case DriveType.Removable: type = "可移动磁盘"; description = "可移动存储"; break;
                    case DriveType.CDRom: type = "光驱"; description = "光盘驱动器"; break;
                    case DriveType.Network: type = "网络驱动器"; description = "网络位置"; break;
                }
                ready = drive.IsReady;
                if (ready)
                {
                    total = drive.TotalSize; free = drive.AvailableFreeSpace;
                    // A non-blank volume label replaces the generic type text in the displayed
                    // name.
                    if (!string.IsNullOrWhiteSpace(drive.VolumeLabel)) type = drive.VolumeLabel;
                }
            }
            catch { ready = false; }
            string displayName = type + " (" + letter + ")";
            Button card = Button("", delegate { Run(() => Go(active, path, true)); });
            card.ContextMenu = DriveIconMenu(card, path);
            card.Name = "HomeDriveCard";
            // Tag holds the drive's root path, for example "C:\".
            card.Tag = path;
            card.Style = (Style)W.FindResource("DriveCardButton");
            card.Height = 174; card.Margin = new Thickness(0, 0, 16, 16);
            card.Padding = new Thickness(22, 20, 22, 20);
            card.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            card.ToolTip = displayName + "\n" + path;
            AutomationProperties.SetName(card, displayName);
            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid header = new System.Windows.Controls.Grid();
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(68) });
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            System.Windows.Controls.Image icon = new System.Windows.Controls.Image {
                Source = PlaceIcon(path), Width = 50, Height = 50,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            header.Children.Add(icon);
            System.Windows.Controls.StackPanel names = new System.Windows.Controls.StackPanel {
                VerticalAlignment = System.Windows.VerticalAlignment.Center };
            TextBlock name = Label(displayName, 16, "TextBrush");
            name.FontWeight = FontWeights.SemiBold; name.TextTrimming = TextTrimming.CharacterEllipsis;
            names.Children.Add(name);
            TextBlock kind = Label(description, 12, "Secondary");
            kind.Margin = new Thickness(0, 5, 0, 0); names.Children.Add(kind);
            System.Windows.Controls.Grid.SetColumn(names, 1); header.Children.Add(names);
            grid.Children.Add(header);
            System.Windows.Controls.StackPanel footer = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.Grid.SetRow(footer, 2);
            System.Windows.Controls.Grid footerEdges = new System.Windows.Controls.Grid();
            footerEdges.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            footerEdges.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition {
                Width = System.Windows.GridLength.Auto });
            TextBlock freeText = Label(ready ? Files.SizeText(free) + " 可用" : "未就绪",
                14, ready ? "TextBrush" : "Secondary");
            freeText.FontWeight = ready ? FontWeights.Medium : FontWeights.Normal;
            footerEdges.Children.Add(freeText);
            if (ready)
            {
                TextBlock totalText = Label("共 " + Files.SizeText(total), 12, "Secondary");
                System.Windows.Controls.Grid.SetColumn(totalText, 1);
                footerEdges.Children.Add(totalText);
            }
            footer.Children.Add(footerEdges);
            if (ready)
            {
                // The used fraction is clamped to 0–1, and the divisor is at least 1, so a zero
                // total gives 0. For example, 500 GB total with 40 GB free gives 0.92, and the bar
                // turns red at 0.9 or more.
                double used = Math.Max(0, Math.Min(1, (double)(total - free) / Math.Max(1, total)));
                Border track = new Border { Height = 6, CornerRadius = new System.Windows.CornerRadius(3),
                    Margin = new Thickness(0, 12, 0, 0) };
                Color(track, Border.BackgroundProperty, "Line");
                Border value = new Border { CornerRadius = new System.Windows.CornerRadius(3),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                if (used >= 0.9)
                    value.Background = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(196, 43, 28));
                else Color(value, Border.BackgroundProperty, "Accent");
                // The filled bar's width can only be computed once the track has an actual width,
                // so it is set, and kept up to date, on each size change.
                track.SizeChanged += (sender, e) => value.Width = track.ActualWidth * used;
                track.Child = value; footer.Children.Add(track);
            }
            else
            {
                TextBlock hint = Label("连接设备或插入介质后查看容量", 12, "Secondary");
                hint.Margin = new Thickness(0, 8, 0, 0); hint.TextTrimming = TextTrimming.CharacterEllipsis;
                footer.Children.Add(hint);
            }
            grid.Children.Add(footer);
            card.Content = grid;
            return card;
        }
    }
}
