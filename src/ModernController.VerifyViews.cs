/*
 * Builds a throwaway fixture folder under output, then runs this controller's browsing features
 * against it and records each result as a PASS or FAIL line. The fixture holds one subfolder and
 * three small files whose sizes, creation times and write times are chosen so that every sort key
 * gives a different order. VerifyViews then starts browsing the fixture and changes controller
 * fields such as foldersFirst, naturalNames, sortMode and descending directly. Each check reads
 * the state left by the steps before it, so reordering steps changes what is tested. PNG captures
 * are saved along the way, and the log is written to views-result.txt only if the run reaches the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using StackPanel = System.Windows.Controls.StackPanel;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using Button = System.Windows.Controls.Button;
using IOPath = System.IO.Path;
namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        internal async Task VerifyViews(string output)
        {
            Directory.CreateDirectory(output);
            // The first eight hex digits of a new GUID give each run its own fixture folder, so
            // files left by earlier runs do not change the counts and orders checked here.
            string root = IOPath.Combine(output, "fixture-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            string folder = IOPath.Combine(root, "\u5b50\u6587\u4ef6\u5939");
            Directory.CreateDirectory(folder);
            // Contents set the sizes: the 10.txt file is 10 bytes, the 2.txt file is 2 bytes and
            // the .csv file is 5 bytes.
            File.WriteAllText(IOPath.Combine(root, "\u6587\u4ef610.txt"), "1234567890");
            File.WriteAllText(IOPath.Combine(root, "\u6587\u4ef62.txt"), "12");
            File.WriteAllText(IOPath.Combine(root, "\u8bf4\u660e.csv"), "x,y,z");
            // Creation and write dates run in opposite directions: 10.txt is created earlier (2020
            // vs 2022) but written later (2024 vs 2023). Sorting by each time therefore gives an
            // opposite order, which shows which timestamp a sort reads.
            File.SetCreationTime(IOPath.Combine(root, "\u6587\u4ef610.txt"), new DateTime(2020, 1, 1));
            File.SetCreationTime(IOPath.Combine(root, "\u6587\u4ef62.txt"), new DateTime(2022, 1, 1));
            File.SetLastWriteTime(IOPath.Combine(root, "\u6587\u4ef610.txt"), new DateTime(2024, 1, 1));
            File.SetLastWriteTime(IOPath.Combine(root, "\u6587\u4ef62.txt"), new DateTime(2023, 1, 1));
            List<string> log = new List<string>();
            // Failures are logged rather than thrown, so every later check still runs after one
            // fails.
            Action<bool, string> check = (ok, name) => log.Add((ok ? "PASS " : "FAIL ") + name);
            ApplyTheme("light");
            await Start(root);
            BrowserTab tab = active;
            ModernColumn column = tab.Columns.Last();
            check(C<Button>("ViewButton") != null, "view selector is an actionable button");
            foldersFirst = true;
            naturalNames = true;
            // With natural naming, 2 compares below 10 as a number, so 2.txt comes before 10.txt.
            // A plain text compare would put 10 first, because '1' sorts before '2'.
            SetSort(0, false);
            check(column.All.First().Item.Directory && column.All.FindIndex(r => r.Name == "\u6587\u4ef62.txt") < column.All.FindIndex(r => r.Name == "\u6587\u4ef610.txt"), "natural name ordering with folders first");
            SetSort(0, true);
            // Descending reverses the files to 10.txt before 2.txt, but the folder must still come
            // first.
            check(column.All.First().Item.Directory && column.All.FindIndex(r => r.Name == "\u6587\u4ef610.txt") < column.All.FindIndex(r => r.Name == "\u6587\u4ef62.txt"), "descending leaves folders first");
            foldersFirst = false;
            // The check labels treat index 2 as size. Descending puts 10.txt (10 bytes) first, and
            // with folder priority off the folder is expected last.
            SetSort(2, true);
            check(column.All.First().Name == "\u6587\u4ef610.txt" && column.All.Last().Item.Directory, "size sort without folder priority");
            SetSort(1, false);
            // Ascending write time puts 2.txt (2023) before 10.txt (2024).
            check(column.All.FindIndex(r => r.Name == "\u6587\u4ef62.txt") < column.All.FindIndex(r => r.Name == "\u6587\u4ef610.txt"), "modified time sort");
            SetSort(4, false);
            // Ascending creation time gives the opposite order: 10.txt (2020) before 2.txt (2022).
            check(column.All.FindIndex(r => r.Name == "\u6587\u4ef610.txt") < column.All.FindIndex(r => r.Name == "\u6587\u4ef62.txt"), "creation time sort uses filesystem metadata");
            SetSort(3, false);
            check(column.All.Any(r => r.TypeName == "CSV \u6587\u4ef6") && column.All.FindIndex(r => r.Name == "\u8bf4\u660e.csv") < column.All.FindIndex(r => r.Name == "\u6587\u4ef62.txt"), "type sort uses file extensions");
            SelectPath(IOPath.Combine(root, "\u6587\u4ef62.txt"));
            // The query escape sequence appears in both .txt names and in the subfolder name but
            // not in the .csv name, which is why the next check expects exactly three listed
            // items.
            C<System.Windows.Controls.TextBox>("SearchBox").Text = "\u6587\u4ef6";
            SetSort(2, false);
            check(column.List.Items.Count == 3 && Selected() != null && Selected().Name == "\u6587\u4ef62.txt" && tab.Query == "\u6587\u4ef6", "sorting preserves selection and filter");
            // The back-stack size is recorded so each view switch can be checked for adding no
            // history entries.
            int backCount = tab.Back.Count;
            // The loop ends on mode 0, so the column view is active when the loop exits.
            foreach (int mode in new int[] { 1, 2, 3, 0 })
            {
                SetViewMode(mode);
                W.UpdateLayout();
                // The delay lets queued work settle before the checks read widths and the capture
                // is taken.
                await Task.Delay(80);
                check(tab.ViewMode == mode && Same(tab.Current, root) && tab.Back.Count == backCount && tab.Query == "\u6587\u4ef6" && Selected() != null && Selected().Name == "\u6587\u4ef62.txt", "view " + mode + " preserves location, history, filter and selection");
                check(column.DetailsHeader.Visibility == (mode == 2 ? Visibility.Visible : Visibility.Collapsed), "detail header visibility in view " + mode);
                // Mode 0 is left out of this check because the column view's width rules are
                // tested separately below.
                if (mode != 0)
                    check(Math.Abs(column.View.ActualWidth - tab.Scroll.ActualWidth) < 3.0, "flat view fills available width " + mode);
                await Capture(IOPath.Combine(output, "view-" + mode + ".png"));
            }
            C<System.Windows.Controls.TextBox>("SearchBox").Text = "";
            SetViewMode(2);
            // The header button tagged 2 matches sort index 2. Since SetSort(2, false) was applied
            // above, clicking it while sortMode is already 2 is expected to flip the order to
            // descending.
            Button sizeHeader = ((Grid)column.DetailsHeader).Children.OfType<Button>().First(b => (int)b.Tag == 2);
            sizeHeader.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check(sortMode == 2 && descending, "detail header toggles sort direction");
            SelectPath(folder);
            await Select(tab, column, true);
            check(Same(tab.Current, root) && tab.Columns.Count == 1, "single folder selection in flat view does not navigate");
            OpenSelected();
            // Polls up to 100 times at 20 ms, roughly two seconds, until the rebuild finishes and
            // the tab is in the folder. A timeout does not stop the run, so the next check records
            // whether navigation happened.
            for (int i = 0; i < 100 && (tab.Rebuilding || !Same(tab.Current, folder)); i++)
                await Task.Delay(20);
            check(Same(tab.Current, folder) && tab.Columns.Count == 1, "open folder navigates in flat view");
            await MoveHistory(false);
            check(Same(tab.Current, root) && tab.ViewMode == 2, "back navigation retains view mode");
            SetViewMode(0);
            column = tab.Columns.Last();
            W.UpdateLayout();
            check(Math.Abs(column.View.ActualWidth - tab.Scroll.ActualWidth) < 2.0, "single column fills all available file area");
            SelectPath(folder);
            await Select(tab, column, true);
            check(tab.Columns.Count == 2 && Same(tab.Current, folder), "column view retains single-click expansion");
            W.UpdateLayout();
            // After expanding, the parent column should shrink to its ColumnWidth, and the columns
            // together should span exactly the scroll area.
            check(Math.Abs(column.View.ActualWidth - column.ColumnWidth) < 2.0 && Math.Abs(tab.Columns.Sum(c => c.View.ActualWidth) - tab.Scroll.ActualWidth) < 2.0, "opening next level shrinks parent and stretches last column");
            double lastWidth = tab.Columns.Last().View.Width;
            // Example: if the last column was 600 wide, growing the parent by 40 should leave it
            // about 560.
            column.ColumnWidth += 40;
            ApplyViewLayout(tab);
            W.UpdateLayout();
            check(Math.Abs(tab.Columns.Last().View.Width - (lastWidth - 40)) < 2.0, "resizing parent redistributes remaining width");
            TogglePreview(false);
            // Layout is updated both before and after the delay, so widths are measured after the
            // released preview space has been handed out.
            W.UpdateLayout();
            await Task.Delay(80);
            W.UpdateLayout();
            check(Math.Abs(tab.Columns.Sum(c => c.View.ActualWidth) - tab.Scroll.ActualWidth) < 2.0, "last column fills space released by hidden preview");
            TogglePreview(true);
            W.Width = 1000;
            W.UpdateLayout();
            await Task.Delay(80);
            W.UpdateLayout();
            // With W.Width at 1000, the last column may not drop below its ColumnWidth, and the
            // first column keeps the parent's width exactly.
            check(tab.Columns.Last().View.Width >= tab.Columns.Last().ColumnWidth && tab.Columns[0].View.Width == column.ColumnWidth, "narrow window preserves minimum column widths");
            W.Width = 1440;
            W.UpdateLayout();
            await Task.Delay(80);
            await MoveHistory(false);
            W.UpdateLayout();
            check(tab.Columns.Count == 1 && Math.Abs(tab.Columns[0].View.ActualWidth - tab.Scroll.ActualWidth) < 2.0, "back navigation expands remaining last column again");
            column = tab.Columns[0];
            SelectPath(folder);
            await Select(tab, column, true);
            SetViewMode(3);
            check(tab.Columns[0].View.Visibility == Visibility.Collapsed && tab.Columns[1].View.Visibility == Visibility.Visible && tab.ActiveColumn == tab.Columns.Last(), "flat view hides ancestor columns and focuses current folder");
            SetViewMode(0);
            check(tab.Columns.All(c => c.View.Visibility == Visibility.Visible), "return to columns restores existing column chain");
            await NewTab(root);
            SetViewMode(1);
            Switch(tab);
            check(tab.ViewMode == 0 && C<Button>("ViewButton").Content.ToString().Contains("\u5206\u680f"), "tabs keep independent view modes");
            // Every preference is set to a non-default value, saved, reset to defaults, then
            // reloaded. A value that reads back correctly therefore came from the saved
            // preferences, not from a leftover field.
            defaultViewMode = 3;
            sortMode = 4;
            descending = true;
            foldersFirst = false;
            naturalNames = false;
            string[] preferences = BrowserPreferences();
            defaultViewMode = 0;
            sortMode = 0;
            descending = false;
            foldersFirst = true;
            naturalNames = true;
            LoadBrowserPreferences(preferences);
            check(defaultViewMode == 3 && sortMode == 4 && descending && !foldersFirst && !naturalNames, "view and sort preferences round trip");
            SetViewMode(2);
            await Go(tab, root, false);
            ApplyTheme("dark");
            await Capture(IOPath.Combine(output, "details-dark.png"));
            W.Width = 1000;
            W.UpdateLayout();
            await Task.Delay(100);
            // At W.Width 1000, the details view keeps the last column at least 720 wide and relies
            // on horizontal scrolling instead of squeezing it.
            check(tab.Columns.Last().View.Width >= 720 && tab.Scroll.HorizontalScrollBarVisibility == ScrollBarVisibility.Auto, "narrow details view keeps readable name column and horizontal scrolling");
            check(tab.Scroll.HorizontalOffset == 0, "details view starts at the name column in a narrow window");
            await Capture(IOPath.Combine(output, "details-narrow.png"));
            W.Width = 1440;
            // Confirms the view and sort changes left the fixture files on disk.
            check(File.Exists(IOPath.Combine(root, "\u6587\u4ef62.txt")), "view changes preserve source files");
            // The log is written only here, so a run that throws earlier leaves no result file.
            File.WriteAllLines(IOPath.Combine(output, "views-result.txt"), log);
            W.Close();
        }
    }
}
