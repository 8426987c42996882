/*
 * Two self-test routines drive the live controller and throw an exception on the first failed
 * check. VerifyPlaceIcons points the icon settings file and asset folder into the output directory
 * and starts the UI. It then checks that place icons load, are shared by reference between the
 * sidebar and home cards, persist, import and reset. VerifyMenuTheme opens a settings menu and
 * switches themes several times. After each switch it compares the menu's surface brush and one
 * sampled pixel with the theme's Surface color, saves a screenshot and finally exits the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorerColumns {
  internal sealed partial class ModernController {
    internal async Task VerifyPlaceIcons(string output) {
      Directory.CreateDirectory(output);
      // Both paths are assigned before Start is awaited, so every icon read and write in this run
      // targets the output folder.
      iconSettingsFile = System.IO.Path.Combine(output, "place-icons.xml");
      iconAssetsFolder = System.IO.Path.Combine(output, "icons");
      // The result file is rewritten after every pass, so when an assertion throws, the file still
      // lists each check that passed before it.
      var log = new List<string>(); Action<bool, string> assert = (ok, name) => {
        if (!ok) throw new Exception("FAIL: " + name);
        log.Add("PASS: " + name); File.WriteAllLines(Path.Combine(output, "views-result.txt"), log);
      }; await Start(null);
      assert.Invoke(iconKeys.All(key => LibraryIcon(key) != null), "all 17 vector library icons load and scale");
      // Requires exactly seven distinct default icons across all places; a duplicate default or an
      // extra place changes the count and fails.
      assert.Invoke(places.Select(place => DefaultPlaceIcon(place.Value)).Distinct().Count() == 7, "seven known folders have distinct default icons");
      // A place counts as synchronized only if its sidebar button (tagged with its path) and its
      // home card show the very same ImageSource instance that PlaceIcon returns; equal pixels in
      // separate objects fail.
      Func<string, bool> synchronized = path => SameIcon(path) && object.ReferenceEquals(((Grid)ModernController.NavigationButtons(C<StackPanel>("Sidebar")).First(button => Same(button.Tag as string, path)).Content!).Children.OfType<Image>().Single().Source, PlaceIcon(path));
      assert.Invoke(places.All(place => synchronized(place.Value)), "sidebar and home share exact image sources");
      var pin = places[0]; string pinPath = pin.Value; SetPlaceIcon(pinPath, "purple");
      assert.Invoke(synchronized(pinPath) && PlaceIconKey(pinPath) == "purple", "changing a pin updates both surfaces");
      assert.Invoke(PlaceIconStore.Load(iconSettingsFile)[PinnedStore.Normalize(pinPath)] == "purple", "custom choice persists to disk");
      // The tab is captured before a new one opens; the check below needs its Page to be a
      // different object afterwards, proving the home page was rebuilt.
      var tab = active;
      await NewTab(null);
      var replacedHome = tab.Page;
      SetPlaceIcon(pinPath, "music");
      assert.Invoke(!object.ReferenceEquals(replacedHome, tab.Page) && synchronized(pinPath), "icon changes refresh all home tabs");
      // The drive root of the pinned path, e.g. "C:\" for "C:\Users\x"; its sidebar button is
      // tagged with this root.
      string root = Path.GetPathRoot(pinPath)!;
      SetPlaceIcon(root, "network");
      Button drive = ModernController.NavigationButtons(C<StackPanel>("Sidebar")).First(button => Same(button.Tag as string, root));
      assert.Invoke(object.ReferenceEquals(((Grid)drive.Content).Children.OfType<Image>().Single().Source, PlaceIcon(root)), "drives use shared customized icons");
      string import = System.IO.Path.Combine(output, "import-fixture.png");
      // A single-pixel BGRA image; stride 4 is one pixel times four bytes.
      var frame = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 20, 80, 200, 255 }, 4);
      var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(frame)); using (var stream = File.Create(import)) encoder.Save(stream);
      string imported = ImportPlaceIcon(import); SetPlaceIcon(pinPath, imported);
      // The imported key carries a "custom:" prefix whose remainder names the PNG in the assets
      // folder; the source file must still exist, so the import is a copy.
      assert.Invoke(synchronized(pinPath) && File.Exists(import) && File.Exists(Path.Combine(iconAssetsFolder, imported.Substring("custom:".Length) + ".png")), "imported icon is copied to managed library and synchronized");
      // Clearing the image cache and reloading choices from disk imitates a fresh start.
      placeIconImages.Clear(); placeIconChoices = PlaceIconStore.Load(iconSettingsFile);
      assert.Invoke(PlaceIconKey(pinPath) == imported && PlaceIcon(pinPath) is BitmapSource, "import survives fresh cache and settings reload");
      // A key that climbs out of the asset folder and an unknown key must both yield no icon.
      assert.Invoke(LibraryIcon("custom:../../outside") == null && LibraryIcon("unknown") == null, "invalid custom and unknown keys are rejected");
      SetPlaceIcon(pinPath, null);
      assert.Invoke(!PlaceIconStore.Load(iconSettingsFile).ContainsKey(PinnedStore.Normalize(pinPath)) && PlaceIconKey(pinPath) == DefaultPlaceIcon(pinPath), "restore default removes persisted override");
      SetPlaceIcon(root, null); RefreshPlaceIcons(); assert.Invoke(synchronized(pinPath), "restored default remains synchronized");
      await Capture(System.IO.Path.Combine(output, "unified-home.png")); W.Close();
    }

    internal async Task VerifyMenuTheme(string output) {
      Directory.CreateDirectory(output);
      await Start(null);
      var log = new List<string>(); var menu = Menu(C<Button>("SettingsButton"));
      // A disabled header, three theme items, a separator and one more item fill the popup so it
      // reaches a realistic size.
      menu.Items.Add(new MenuItem { Header = "外观主题", IsEnabled = false }); Item(menu, "跟随 Windows", () => { }, true); Item(menu, "浅色", () => { }, true); Item(menu, "深色", () => { }, true);
      menu.Items.Add(new Separator()); Item(menu, "快捷键", () => { }, true); menu.IsOpen = true;
      // Alternating light and dark twice also checks that switching back repaints the menu.
      foreach (string theme in new[] { "light", "dark", "light", "dark" }) {
        // The delay and UpdateLayout let the new brushes reach the open menu before it is measured
        // and rendered.
        ApplyTheme(theme); await Task.Delay(120); menu.UpdateLayout();
        Border? surface = menu.Template.FindName("MenuSurface", menu) as Border ?? throw new Exception("Menu surface template missing");
        Color expected = ((SolidColorBrush)Brush("Surface")).Color;
        if (((SolidColorBrush)surface.Background).Color != expected) throw new Exception("Menu does not update with theme");
        // Sizes round up, so a menu 180.4 units wide renders 181 pixels wide.
        RenderTargetBitmap bitmap = new((int)Math.Ceiling(menu.ActualWidth), (int)Math.Ceiling(menu.ActualHeight), 96, 96, PixelFormats.Pbgra32); bitmap.Render(menu);
        // A point inside the 3 px white menu edge/rounded corner but in
        // the left icon gutter. This catches Windows' separate NC paint.
        int x = 12, y = 19; var bytes = new byte[4]; bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), bytes, 4, 0); // BGRA
        // Alpha must be fully opaque and each color channel within 2 of the theme color; for an
        // expected R of 32, values from 30 to 34 pass.
        if (bytes[3] != 255 || Math.Abs(bytes[2] - expected.R) > 2 || Math.Abs(bytes[1] - expected.G) > 2 || Math.Abs(bytes[0] - expected.B) > 2) throw new Exception("Left menu strip differs from theme: " + theme + " " + string.Join(",", bytes));
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var file = File.Create(Path.Combine(output, "menu-" + theme + ".png")); encoder.Save(file);
        log.Add("PASS: " + theme + " menu left gutter matches surface after theme switch");
      }
      menu.IsOpen = false; File.WriteAllLines(Path.Combine(output, "menu-theme-result.txt"), log);
      // The process exits directly here, whereas VerifyPlaceIcons only closes its window.
      Environment.Exit(0);
    }
  }
}
