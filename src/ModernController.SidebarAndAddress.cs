/*
 * Builds the quick-access part of the window and the address bar. Pinned folders in `places`
 * appear twice: as sidebar navigation buttons that can be reordered by dragging or can take
 * dropped folders, and as cards on the home page. The address bar switches between breadcrumbs and
 * an editable text box. Typed text is resolved to an existing directory, or to null for the home
 * page. Place icons come from per-path choices loaded from settings, with fallbacks picked by path
 * type. Small helpers walk the element tree, load the embedded branding, and turn objects into
 * JSON text.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using WinForms = System.Windows.Forms;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        /// <summary>
        /// Adds a header with a "+" button, then a StackPanel that holds one navigation button per
        /// pinned entry, in the order of `places`. The list and each button both accept pin drags,
        /// which reorder pins, and folder drops, which pin new folders.
        /// </summary>
        void BuildPinnedSection(Panel sidebar)
        {
            Grid head = new Grid
            {
                Margin = new Thickness(16, 14, 8, 4)
            };
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            TextBlock hint = Label("快速访问", 11, "Secondary");
            hint.ToolTip = "右键管理固定项，拖动调整顺序";
            head.Children.Add(hint);
            // The variable is declared before it is assigned so the click delegate can capture it;
            // the delegate reads it only at click time, after Button has returned.
            Button addButton = null;
            addButton = Button("+", delegate { AddPinMenu(addButton); });
            addButton.FontSize = 18;
            addButton.Padding = new Thickness(0);
            addButton.Height = 27;
            addButton.ToolTip = "添加固定文件夹";
            Grid.SetColumn(addButton, 1);
            head.Children.Add(addButton);
            sidebar.Children.Add(head);
            // The transparent background makes empty parts of the panel hit-testable, so drags
            // over blank space still raise DragOver and Drop; MinHeight keeps a drop area even
            // when the list is short.
            StackPanel list = new StackPanel { MinHeight = 42, AllowDrop = true,
                Background = Brushes.Transparent };
            sidebar.Children.Add(list);
            list.DragOver += delegate(object sender, DragEventArgs e)
            {
                // Pin buttons mark their drag events handled, so the list only decides the effect
                // for drags over its own empty space.
                if (e.Handled) return;
                // A pin being dragged is reported as a move and a dropped folder as a copy;
                // anything else is refused.
                e.Effects = e.Data.GetDataPresent(PinDragFormat) ? DragDropEffects.Move :
                    HasFolderDrop(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            list.Drop += delegate(object sender, DragEventArgs e)
            {
                if (e.Handled) return;
                e.Handled = true;
                e.Effects = e.Data.GetDataPresent(PinDragFormat) ? DragDropEffects.Move : DragDropEffects.Copy;
                Guard(delegate
                {
                    if (e.Data.GetDataPresent(PinDragFormat))
                    {
                        // Dropping a pin on blank list space passes null instead of another pin's
                        // path as the target.
                        MovePinBefore((string)e.Data.GetData(PinDragFormat), null);
                    }
                    else if (HasFolderDrop(e.Data))
                    {
                        // Dropped items that are not existing directories are discarded; if none
                        // remain, the IOException is raised inside Guard and nothing is pinned.
                        string[] paths = FolderDropPaths(e.Data).Where(Directory.Exists).ToArray();
                        if (paths.Length == 0) throw new IOException("请拖入文件夹。固定访问不会移动或复制文件。");
                        PinFolders(paths);
                    }
                });
            };
            // With no pins, a hint label fills the list and invites the user to add or drop
            // folders.
            if (places.Count == 0)
            {
                TextBlock empty = Label("点击 + 添加文件夹\n也可以将文件夹拖到这里", 11, "Secondary");
                empty.TextWrapping = TextWrapping.Wrap;
                empty.LineHeight = 20;
                empty.Margin = new Thickness(15, 10, 10, 10);
                list.Children.Add(empty);
            }
            foreach (KeyValuePair<string, string> entry in places)
            {
                string glyph;
                // Paths without a registered glyph get the same glyph that DefaultPlaceIcon maps
                // to "work".
                if (!placeGlyphs.TryGetValue(entry.Value, out glyph)) glyph = "\uE8B7";
                Button button = NavButton(entry.Key, glyph, entry.Value);
                button.ToolTip = entry.Key + "\n" + entry.Value + "\n右键管理 · 拖动调整顺序";
                button.ContextMenu = CreatePinMenu(button, entry);
                // Preserve ordinary click navigation and use a threshold before DoDragDrop.
                Point start = new Point();
                // `start` and `pressed` are declared inside the loop, so each button's handlers
                // share their own pair and never see another button's press.
                bool pressed = false;
                button.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
                {
                    start = e.GetPosition(button);
                    pressed = true;
                };
                button.PreviewMouseLeftButtonUp += delegate { pressed = false; };
                button.PreviewMouseMove += delegate(object sender, MouseEventArgs e)
                {
                    // A drag starts only while the left button is still down and the pointer has
                    // moved at least the system drag distance on one axis; with 4-pixel
                    // thresholds, a move of (3, 3) stays a click and (5, 0) starts a drag.
                    if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
                    Point point = e.GetPosition(button);
                    if (Math.Abs(point.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                        Math.Abs(point.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                    // Clearing `pressed` before the blocking DoDragDrop call stops later mouse
                    // moves from starting a second drag for the same press.
                    pressed = false;
                    e.Handled = true;
                    // The payload is the pin's path under PinDragFormat, which both drop handlers
                    // read back as a string.
                    DragDrop.DoDragDrop(button, new DataObject(PinDragFormat, entry.Value),
                        DragDropEffects.Move);
                };
                button.AllowDrop = true;
                button.DragOver += delegate(object sender, DragEventArgs e)
                {
                    e.Effects = e.Data.GetDataPresent(PinDragFormat) ? DragDropEffects.Move :
                        HasFolderDrop(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
                    // The hovered pin is highlighted with the Selection brush; DragLeave and Drop
                    // call UpdateSidebar to put the normal look back.
                    Color(button, Control.BackgroundProperty, "Selection");
                    e.Handled = true;
                };
                button.DragLeave += delegate { UpdateSidebar(); };
                // A pin dropped here is moved before this entry's path. Dropped folders are
                // pinned, and unlike the list handler, this handler does not raise an error when
                // none of them exist. UpdateSidebar runs whatever Guard does.
                button.Drop += delegate(object sender, DragEventArgs e)
                {
                    e.Handled = true;
                    e.Effects = e.Data.GetDataPresent(PinDragFormat) ? DragDropEffects.Move : DragDropEffects.Copy;
                    Guard(delegate
                    {
                        if (e.Data.GetDataPresent(PinDragFormat))
                        {
                            MovePinBefore((string)e.Data.GetData(PinDragFormat), entry.Value);
                        }
                        else if (HasFolderDrop(e.Data))
                        {
                            PinFolders(FolderDropPaths(e.Data).Where(Directory.Exists));
                        }
                    });
                    UpdateSidebar();
                };
                list.Children.Add(button);
            }
        }

        /// <summary>
        /// Only direct Button children and Buttons that sit directly in a StackPanel of the panel
        /// or in an Expander's StackPanel are returned. Deeper nesting is not searched.
        /// </summary>
        static IEnumerable<Button> NavigationButtons(Panel panel)
        {
            foreach (object item in panel.Children)
            {
                Button navigation = item as Button;
                // A Button is neither an Expander nor a StackPanel, so after it is yielded `owner`
                // is null and the loop moves to the next child.
                if (navigation != null) yield return navigation;
                Expander nested = item as Expander;
                StackPanel owner = nested == null ? item as StackPanel : nested.Content as StackPanel;
                if (owner == null) continue;
                foreach (object child in owner.Children)
                {
                    Button button = child as Button;
                    if (button != null) yield return button;
                }
            }
        }


        /// <summary>
        /// Expects the tab page to contain the WrapPanel named HomePinCards. Its children are Grids
        /// holding buttons named HomePinCard, as BuildHomePinnedSection lays them out; the
        /// empty-state TextBlock is skipped because it is not a Grid.
        /// </summary>
        Button[] HomePinButtons(BrowserTab tab)
        {
            WrapPanel cards = (WrapPanel)LogicalTreeHelper.FindLogicalNode(tab.Page, "HomePinCards");
            return cards.Children.OfType<Grid>().SelectMany(delegate(Grid g) { return g.Children.OfType<Button>(); })
                .Where(delegate(Button b) { return b.Name == "HomePinCard"; }).ToArray();
        }


        static string TestJson(object value)
        {
            if (value == null) return "null";
            string text = value as string;
            if (text != null)
            {
                StringBuilder quoted = new StringBuilder("\"");
                foreach (char ch in text)
                {
                    if (ch == '"' || ch == '\\') quoted.Append('\\').Append(ch);
                    else if (ch < ' ') quoted.Append("\\u").Append(((int)ch).ToString("x4"));
                    else quoted.Append(ch);
                }
                return quoted.Append('"').ToString();
            }
            // bool is checked before IsPrimitive because Convert.ToString would give "True" rather
            // than "true".
            if (value is bool) return (bool)value ? "true" : "false";
            // The invariant culture keeps numbers locale-independent; for example 1.5 always
            // becomes 1.5, never 1,5.
            if (value.GetType().IsPrimitive) return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Strings are IEnumerable too, which is why the string case has to come first;
            // otherwise they would be written as arrays of characters.
            IEnumerable items = value as IEnumerable;
            if (items != null) return "[" + string.Join(",", items.Cast<object>().Select(TestJson)) + "]";
            PropertyInfo[] properties = value.GetType().GetProperties();
            // Objects without public properties are written as their quoted ToString text; other
            // objects become an object with one member per property.
            if (properties.Length == 0) return TestJson(value.ToString());
            return "{" + string.Join(",", properties.Select(delegate(PropertyInfo property)
            {
                return TestJson(property.Name) + ":" + TestJson(property.GetValue(value, null));
            })) + "}";
        }

        /// <summary>
        /// Sets the BrandIcon image from an embedded XAML drawing and the window icon from the
        /// largest frame of the embedded .ico, chosen by pixel width. Freezing makes both
        /// immutable.
        /// </summary>
        void LoadBranding()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream xaml = assembly.GetManifestResourceStream("AppIcon.xaml"))
            {
                DrawingImage icon = (DrawingImage)XamlReader.Load(xaml);
                icon.Freeze();
                C<Image>("BrandIcon").Source = icon;
            }
            using (Stream ico = assembly.GetManifestResourceStream("App.ico"))
            {
                // OnLoad caching decodes the pixels right away, so the frame stays usable after
                // the using block disposes the stream.
                BitmapFrame frame = BitmapDecoder.Create(ico, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames.OrderByDescending(delegate(BitmapFrame f) { return f.PixelWidth; }).First();
                frame.Freeze();
                W.Icon = frame;
            }
        }


        /// <summary>
        /// Returns the first element of type T, starting with `source` itself, or null. Content
        /// elements such as text runs are not Visuals, so their logical Parent is followed; Visuals
        /// use the visual tree, and other objects use the logical tree.
        /// </summary>
        static T TreeAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null)
            {
                T matched = source as T;
                if (matched != null) return matched;
                FrameworkContentElement content = source as FrameworkContentElement;
                source = content != null ? content.Parent :
                    source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            return null;
        }

        /// <summary>
        /// Connects the address bar. A left or right click on the address border switches it to
        /// edit mode, a click elsewhere in the window leaves edit mode, Escape cancels, and Return
        /// submits.
        /// </summary>
        void WireAddress()
        {
            Border clicked = C<Border>("AddressBorder");
            TextBox edit = C<TextBox>("AddressEdit");
            Click("EditAddressButton", EditAddress);
            clicked.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // Clicks that land while editing already go to the text box normally, and clicks
                // inside any button within the border keep that button's own action.
                if (edit.Visibility == Visibility.Visible || TreeAncestor<ButtonBase>(e.OriginalSource as DependencyObject) != null) return;
                EditAddress();
                e.Handled = true;
            };
            W.PreviewMouseDown += delegate(object sender, MouseButtonEventArgs e)
            {
                DependencyObject source = e.OriginalSource as DependencyObject;
                // The edit box is hidden only for clicks inside this window that are outside its
                // context menu and outside the address border. This means clicks in menu items do
                // not close the editor that the menu acts on.
                if (edit.Visibility == Visibility.Visible &&
                    TreeAncestor<Window>(source) == W && TreeAncestor<ContextMenu>(source) == null &&
                    !IsAddressSource(source))
                    HideAddress();
            };
            // Each standard text command targets the edit box directly, so it acts on the box even
            // while focus is in the menu.
            ContextMenu menu = Menu(edit);
            AddAddressCommand(menu, "撤销", ApplicationCommands.Undo, "Ctrl+Z", edit);
            menu.Items.Add(new Separator());
            AddAddressCommand(menu, "剪切", ApplicationCommands.Cut, "Ctrl+X", edit);
            AddAddressCommand(menu, "复制", ApplicationCommands.Copy, "Ctrl+C", edit);
            AddAddressCommand(menu, "粘贴", ApplicationCommands.Paste, "Ctrl+V", edit);
            AddAddressCommand(menu, "删除", ApplicationCommands.Delete, "Delete", edit);
            menu.Items.Add(new Separator());
            AddAddressCommand(menu, "全选", ApplicationCommands.SelectAll, "Ctrl+A", edit);
            edit.ContextMenu = menu;
            clicked.PreviewMouseRightButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // Right-clicking the edited address must not move focus
                // while its selection and edit history remain in place.
                if (edit.Visibility == Visibility.Visible) return;
                // Entering edit mode first shows the box, then the menu opens at the pointer, and
                // handling the event stops the default right-click behavior.
                EditAddress();
                menu.Placement = PlacementMode.MousePoint;
                menu.IsOpen = true;
                e.Handled = true;
            };
            edit.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Escape drops the edit and returns focus to the active column's list, or to the
                // edit button if there is none; Return is marked handled and submits through Run.
                if (e.Key == Key.Escape) { HideAddress(); FocusAddressPage(); e.Handled = true; return; }
                if (e.Key == Key.Return) { e.Handled = true; Run(SubmitAddress); }
            };
        }

        /// <summary>
        /// Does the same upward walk as TreeAncestor, but checks each step against the
        /// AddressBorder element and looks it up again at every step.
        /// </summary>
        bool IsAddressSource(DependencyObject source)
        {
            while (source != null)
            {
                if (source == C<Border>("AddressBorder")) return true;
                FrameworkContentElement content = source as FrameworkContentElement;
                source = content != null ? content.Parent :
                    source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// InputGestureText only shows the shortcut next to the title; the commands' own gestures
        /// do the key binding.
        /// </summary>
        static void AddAddressCommand(ContextMenu menu, string title, RoutedUICommand command, string shortcut, TextBox target)
        {
            menu.Items.Add(new MenuItem { Header = title, Command = command,
                CommandTarget = target, InputGestureText = shortcut });
        }

        /// <summary>
        /// Does nothing without an active tab. The text is refilled only when the box is hidden, so
        /// a second call keeps what the user has typed. The tab and its location at the start of
        /// editing are stored in addressTab and addressLocation.
        /// </summary>
        void EditAddress()
        {
            if (active == null) return;
            TextBox edit = C<TextBox>("AddressEdit");
            if (edit.Visibility != Visibility.Visible)
            {
                edit.Text = active.Current ?? "";
                // Changing Text already creates the edit item that Escape should
                // revert to; do not let initialization become an undoable command.
                edit.IsUndoEnabled = false;
                edit.IsUndoEnabled = true;
            }
            addressTab = active;
            addressLocation = active.Current;
            C<ScrollViewer>("BreadcrumbScroll").Visibility = Visibility.Collapsed;
            edit.Visibility = Visibility.Visible;
            edit.Focus();
            edit.SelectAll();
        }

        /// <summary>
        /// The context menu is closed before the box collapses so it is not left open over a hidden
        /// control.
        /// </summary>
        void HideAddress()
        {
            TextBox edit = C<TextBox>("AddressEdit");
            if (edit.ContextMenu != null) edit.ContextMenu.IsOpen = false;
            edit.Visibility = Visibility.Collapsed;
            C<ScrollViewer>("BreadcrumbScroll").Visibility = Visibility.Visible;
        }

        void FocusAddressPage()
        {
            if (active != null && active.ActiveColumn != null) active.ActiveColumn.List.Focus();
            else C<Button>("EditAddressButton").Focus();
        }

        /// <summary>
        /// Strips surrounding whitespace and then quotes, expands %VARIABLES%, and returns null for
        /// the home-page keyword. A relative path is resolved against the current folder, or
        /// HomePath when there is none: with current C:\Users\a, the input ..\b gives C:\Users\b.
        /// Throws if the result is not an existing directory.
        /// </summary>
        string ResolveAddress(string value)
        {
            string text = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("请输入文件夹路径。");
            if (text == "主页") return null;
            if (!Path.IsPathRooted(text))
                text = Path.Combine(active.Current ?? HomePath(), text);
            text = Path.GetFullPath(text);
            if (!Directory.Exists(text)) throw new DirectoryNotFoundException("文件夹不存在或暂时无法访问：" + text);
            return text;
        }



        /// <summary>
        /// Builds the home-page block: a header with an add button, a hint, and a WrapPanel of
        /// 190×88 cards. The element names set here are what lookups such as HomePinButtons rely
        /// on.
        /// </summary>
        UIElement BuildHomePinnedSection()
        {
            StackPanel panel = new StackPanel();
            Grid header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(Label("快速访问", 16, "TextBrush"));
            Button addButton = null;
            addButton = Button("+  添加文件夹", delegate { AddPinMenu(addButton); });
            addButton.Name = "HomeAddPinButton";
            addButton.ToolTip = "选择文件夹或输入路径，添加到快速访问";
            Color(addButton, Control.ForegroundProperty, "Accent");
            Grid.SetColumn(addButton, 1);
            header.Children.Add(addButton);
            panel.Children.Add(header);
            TextBlock hint = Label("右键卡片，可更改图标、名称和固定顺序。", 11, "Secondary");
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 5, 0, 0);
            panel.Children.Add(hint);

            WrapPanel cards = new WrapPanel { Name = "HomePinCards", Margin = new Thickness(0, 15, 0, 28) };
            foreach (KeyValuePair<string, string> entry in places)
            {
                // Whether the folder exists is checked once, while building; the card's status
                // line does not change until the section is built again.
                bool exists = Directory.Exists(entry.Value);
                Grid box = new Grid { Width = 190, Height = 88,
                    Margin = new Thickness(0, 0, 12, 12) };
                Button button = Button("", delegate
                {
                    // The card navigates whichever tab is `active` at click time, not a tab fixed
                    // when the card was built.
                    Run(delegate { return Go(active, entry.Value, true); });
                });
                button.Tag = entry.Value;
                button.Name = "HomePinCard";
                button.ToolTip = entry.Key + "\n" + entry.Value;
                // The button's content is a composite of an image and text, so the pin name is
                // given to automation as its name.
                AutomationProperties.SetName(button, entry.Key);
                Color(button, Control.BackgroundProperty, "Inset");
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new Image { Source = PlaceIcon(entry.Value), Width = 38, Height = 38,
                    Margin = new Thickness(5, 0, 16, 0) });
                StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                    Width = 100 };
                TextBlock label = Label(entry.Key, 14, "TextBrush");
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Children.Add(label);
                TextBlock path = Label(exists ? "文件夹" : "暂时无法访问", 11, "Secondary");
                path.Margin = new Thickness(0, 5, 0, 0);
                text.Children.Add(path);
                row.Children.Add(text);
                button.Content = row;
                button.ContextMenu = CreatePinMenu(button, entry);
                box.Children.Add(button);
                cards.Children.Add(box);
            }
            if (places.Count == 0)
            {
                TextBlock empty = Label("还没有固定的文件夹，点击上方“添加文件夹”开始。", 12, "Secondary");
                empty.Name = "HomePinsEmpty";
                empty.TextWrapping = TextWrapping.Wrap;
                empty.Margin = new Thickness(0, 8, 0, 16);
                cards.Children.Add(empty);
            }
            panel.Children.Add(cards);
            return panel;
        }

        // Chosen icons are stored separately from the pinned paths.
        void LoadPlaceIcons()
        {
            // In test mode the method returns before the settings paths are assigned and before
            // anything is read.
            if (testing) return;
            iconSettingsFile = Path.Combine(settings, "place-icons.xml");
            iconAssetsFolder = Path.Combine(settings, "icons");
            if (!File.Exists(iconSettingsFile)) return;
            // If the main file fails to load, the .bak copy is tried. If that also fails, only a
            // status message is shown and placeIconChoices keeps its current contents.
            try { placeIconChoices = PlaceIconStore.Load(iconSettingsFile); }
            catch
            {
                try { placeIconChoices = PlaceIconStore.Load(iconSettingsFile + ".bak"); }
                catch { C<TextBlock>("StatusText").Text = "图标配置未能读取，已使用默认图标。"; }
            }
        }

        /// <summary>
        /// Maps a path to a default icon key. Registered glyphs map to library names. Other paths
        /// are compared with their own root: roots become "disc", "network" or "drive", with
        /// "drive" also used when DriveInfo fails. Everything else is "folder". For example, D:\ on
        /// a fixed disk gives "drive".
        /// </summary>
        string DefaultPlaceIcon(string path)
        {
            string known;
            if (placeGlyphs.TryGetValue(path, out known))
                switch (known)
                {
                    case "\uE8B7": return "work";
                    case "\uE7F4": return "desktop";
                    case "\uE896": return "downloads";
                    case "\uE8A5": return "documents";
                    case "\uEB9F": return "pictures";
                    case "\uE8D6": return "music";
                    case "\uE714": return "videos";
                }
            if (Same(path, Path.GetPathRoot(path)))
            {
                try
                {
                    DriveType drive = new DriveInfo(path).DriveType;
                    if (drive == DriveType.CDRom) return "disc";
                    if (drive == DriveType.Network) return "network";
                }
                catch { }
                return "drive";
            }
            return "folder";
        }

        string PlaceIconKey(string path)
        {
            string choice;
            // Choices are keyed by the normalized path, so the same folder written in another form
            // still finds its stored choice.
            return placeIconChoices.TryGetValue(PinnedStore.Normalize(path), out choice)
                ? choice : DefaultPlaceIcon(path);
        }

        ImageSource PlaceIcon(string path)
        {
            // If the library has no image for the chosen key, the path's default key is used
            // instead.
            return LibraryIcon(PlaceIconKey(path)) ?? LibraryIcon(DefaultPlaceIcon(path));
        }

        /// <summary>
        /// Adds a filled shape with no outline. The color text goes through BrushConverter, for
        /// example "#FF0000" or a named color, and the shape through path-markup parsing; text
        /// either parser rejects throws.
        /// </summary>
        static void IconShape(DrawingGroup group, string color, string shape)
        {
            group.Children.Add(new GeometryDrawing(
                (Brush)new BrushConverter().ConvertFromString(color), null,
                Geometry.Parse(shape)));
        }
    }
}
