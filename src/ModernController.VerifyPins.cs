/*
 * Runs a self-test of pinned-folder management against a throwaway folder fixture created under
 * the output directory. After starting the controller on the fixture, it points the pin settings
 * file into the fixture and drives adding, de-duplication, renaming, reordering, rejection,
 * offline pins, unpinning and save failures through the controller's own pin methods and menu
 * items. Every assertion goes through one check delegate that throws on the first failure, so
 * pins-result.txt is written only when all checks pass. VerifyHomePins runs midway on a fresh home
 * tab and restores the pin list before returning. The run ends with light and dark screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using SystemColors = System.Windows.SystemColors;
using ExplorerColumns;
namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        internal async Task VerifyPins(string output)
        {
            Directory.CreateDirectory(output); var results = new List<string>();
            // A failed condition throws and aborts the whole run, so later steps, screenshots and
            // the result file never happen; results therefore only ever hold PASS lines.
            Action<bool, string> check = (condition, text) => { if (!condition) throw new InvalidOperationException(text); results.Add("PASS " + text); };
            // An 8-hex-character random suffix keeps repeated runs in the same output directory
            // from sharing or colliding on fixture folders.
            var root = Path.Combine(output, "fixture-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root); var one = Path.Combine(root, "项目资料"); var two = Path.Combine(root, "常用下载"); var archive = Path.Combine(root, "合同与归档");
            foreach (var dir in new[] { one, two, archive }) Directory.CreateDirectory(dir);
            // The sentinel file lets later checks confirm that renaming or unpinning a pin never
            // touches the folder's contents.
            var sentinel = Path.Combine(one, "保留文件.txt"); File.WriteAllText(sentinel, "固定入口的修改不应影响此文件。", Encoding.UTF8);
            ApplyTheme("light");
            await Start(root);
            // Snapshot of the places loaded by Start, reused at the end as the base of the
            // screenshot list.
            var originalPlaces = places.ToList();
            // The settings path is redirected after Start and before the first commit, so every
            // save below goes to the fixture file; the empty commit starts from zero pins.
            pinnedSettingsPath = Path.Combine(root, "pinned-folders.xml");
            CommitPlaces(new List<KeyValuePair<string, string>>());
            PinFolders(new[] { one, two });
            check(places.Count == 2 && PinnedStore.Load(pinnedSettingsPath).Count == 2, "add folders and persist");
            // The same folder, upper-cased and with a trailing backslash, is expected to match the
            // existing pin, leaving the count at 2.
            PinFolders(new[] { one.ToUpperInvariant() + "\\" });
            check(places.Count == 2, "deduplicate case and trailing slash");
            RenamePin(one, "当前项目");
            check(PinnedStore.Load(pinnedSettingsPath)[0].Key == "当前项目" && Directory.Exists(one) && File.ReadAllText(sentinel).Contains("固定入口"), "rename label without renaming folder");
            // two starts at index 1; -1 moves it to index 0, then +1 moves it back to index 1.
            // MovePinBefore with a null target appends to the end.
            MovePin(two, -1); check(Same(places[0].Value, two) && Same(PinnedStore.Load(pinnedSettingsPath)[0].Value, two), "move upward and save order");
            MovePin(two, 1); check(Same(places[1].Value, two), "move downward");
            MovePinBefore(two, one); check(Same(places[0].Value, two), "drag before another pin");
            MovePinBefore(two, null); check(Same(places.Last().Value, two), "drag to end of list");
            // A folder that was never created is expected to raise DirectoryNotFoundException and
            // leave both pins in place.
            var rejected = false; try { PinFolders(new[] { Path.Combine(root, "不存在") }); } catch (DirectoryNotFoundException) { rejected = true; }
            check(rejected && places.Count == 2, "reject invalid additions without changing list");
            // A label made only of a newline is expected to raise IOException and keep the earlier
            // label.
            rejected = false; try { RenamePin(one, "\n"); } catch (IOException) { rejected = true; }
            check(rejected && places[0].Key == "当前项目", "reject empty labels");
            // Unavailable folders must remain pins and stay manageable.
            var offline = Path.Combine(root, "暂时离线的目录");
            // offline is never created on disk, so this pin can only be added through
            // CommitPlaces, not PinFolders.
            var withOffline = places.ToList(); withOffline.Add(new KeyValuePair<string, string>("离线位置", offline));
            CommitPlaces(withOffline);
            check(PinnedStore.Load(pinnedSettingsPath).Any(p => Same(p.Value, offline)) && NavigationButtons(C<StackPanel>("Sidebar")).Any(b => Same(b.Tag as string, offline)), "retain unavailable folder pins");
            // After one is removed, the list holds two and the offline pin, which gives the
            // expected count of 2.
            UnpinFolder(one);
            check(places.Count == 2 && File.Exists(sentinel) && Directory.Exists(one), "unpin preserves folder and files");
            // Committing an empty list must save zero entries rather than fall back to any default
            // pins.
            CommitPlaces(new List<KeyValuePair<string, string>>());
            check(PinnedStore.Load(pinnedSettingsPath).Count == 0 && NavigationButtons(C<StackPanel>("Sidebar")).All(b => !Same(b.Tag as string, two)), "empty list persists without restoring defaults");
            PinFolders(new[] { one, two });
            // Pointing the settings path at the fixture directory itself makes the save fail;
            // finally restores the good path so later saves work.
            var good = pinnedSettingsPath; pinnedSettingsPath = root; rejected = false; try { RenamePin(one, "无法保存的更改"); } catch (IOException) { rejected = true; } finally { pinnedSettingsPath = good; }
            // The label is still the folder name given when one was re-pinned, because the failed
            // rename must not reach the visible list.
            check(rejected && places[0].Key == "项目资料", "save failure leaves visible list unchanged");
            await NewTab(null);
            // Renaming is expected to build a new page object for the home tab rather than edit
            // the old one, and the page host must show that new page.
            var before = active.Page; RenamePin(one, "项目资料 · 常用");
            check(!object.ReferenceEquals(before, active.Page) && C<ContentControl>("PageHost").Content == active.Page, "home quick access updates with pinned list");
            // Home cards must update the live page and the saved list together.
            await VerifyHomePins(check, one, two, offline, sentinel);
            var cardMenuButton = NavigationButtons(C<StackPanel>("Sidebar")).First(b => Same(b.Tag as string, two));
            // The short delay gives the opened menu time to build its items before they are
            // inspected.
            cardMenuButton.ContextMenu.IsOpen = true; await Task.Delay(80);
            check(cardMenuButton.ContextMenu.Items.OfType<MenuItem>().Any(i => i.Header.ToString().Contains("取消固定")) && cardMenuButton.ContextMenu.Items.OfType<MenuItem>().Any(i => i.Header.ToString() == "上移"), "pin context menu exposes management actions");
            cardMenuButton.ContextMenu.IsOpen = false; cardMenuButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Polls up to 100 times at 20 ms (about 2 s) for the click's navigation to finish.
            for (int i = 0; i < 100 && !Same(active.Current, two); i++) await Task.Delay(20);
            check(Same(active.Current, two), "click pin navigates to folder");
            // The screenshots show the original places plus two fixture folders.
            var final = originalPlaces.ToList(); final.Add(new KeyValuePair<string, string>("项目资料", one)); final.Add(new KeyValuePair<string, string>("合同与归档", archive));
            CommitPlaces(final); await Go(active, null, false);
            await Capture(Path.Combine(output, "固定访问-浅色.png")); ApplyTheme("dark"); await Capture(Path.Combine(output, "固定访问-深色.png")); ApplyTheme("light");
            // A .bak file beside the settings path is expected once saves have replaced an
            // existing file.
            check(File.Exists(good + ".bak") && File.Exists(sentinel), "atomic config backup and source data preserved");
            results.Add("All pinned access checks passed. Only generated fixtures and their isolated settings were used.");
            File.WriteAllLines(Path.Combine(output, "pins-result.txt"), results, Encoding.UTF8);
            W.Close();
        }
        /// <summary>
        /// Expects the active tab to be a home page with one then two pinned; the pin list is
        /// restored before return.
        /// </summary>
        async Task VerifyHomePins(Action<bool, string> check, string one, string two, string offline, string sentinel)
        {
            // Restored at the end so the caller continues with the same pins.
            var original = places.ToList();
            check(LogicalTreeHelper.FindLogicalNode(active.Page, "HomeAddPinButton") is Button, "home has visible add-folder control");
            var menuButton = HomePinButtons(active).First(b => Same(b.Tag as string, one)); menuButton.ContextMenu.IsOpen = true; await Task.Delay(80);
            check(menuButton.ContextMenu.Items.OfType<MenuItem>().Any(i => i.Header.ToString() == "修改显示名称…"), "home card right-click exposes rename");
            var down = menuButton.ContextMenu.Items.OfType<MenuItem>().First(i => i.Header.ToString() == "下移");
            // Moving one down swaps it with two, so one should be the second card both on home and
            // in the saved file.
            menuButton.ContextMenu.IsOpen = false; down.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            check(Same(HomePinButtons(active)[1].Tag as string, one) && Same(PinnedStore.Load(pinnedSettingsPath)[1].Value, one), "home menu reorders cards and persists order");
            // The header/body must not navigate; right-click is a management command.
            var headerButton = HomePinButtons(active).First(); headerButton.ContextMenu.IsOpen = true; await Task.Delay(80);
            // A null Current means the tab is still on home, so opening the menu did not navigate.
            check(headerButton.ContextMenu.IsOpen && active.Current == null, "right-click menu opens management without navigating");
            var unpin = headerButton.ContextMenu.Items.OfType<MenuItem>().First(i => i.Header.ToString().StartsWith("取消固定"));
            headerButton.ContextMenu.IsOpen = false; unpin.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            check(HomePinButtons(active).Length == 1 && NavigationButtons(C<StackPanel>("Sidebar")).All(b => !Same(b.Tag as string, two)) && Directory.Exists(two), "home unpin updates sidebar and preserves source folder");
            PinFolders(new[] { two });
            check(HomePinButtons(active).Length == 2, "new pin appears immediately on home");
            var homeTab = active;
            await NewTab(null);
            var homeBeforeRename = homeTab.Page; RenamePin(one, "首页改名测试");
            // homeTab is no longer active, yet its page must also be rebuilt with the new label.
            check(!object.ReferenceEquals(homeTab.Page, homeBeforeRename) && HomePinButtons(homeTab).Any(b => AutomationProperties.GetName(b) == "首页改名测试") && HomePinButtons(active).Any(b => AutomationProperties.GetName(b) == "首页改名测试"), "rename synchronizes every open home tab");
            CloseTab(active); Switch(homeTab);
            var plusOffline = places.ToList(); plusOffline.Add(new KeyValuePair<string, string>("离线位置", offline)); CommitPlaces(plusOffline);
            check(HomePinButtons(active).Any(b => Same(b.Tag as string, offline)), "unavailable pins remain manageable on home");
            CommitPlaces(new List<KeyValuePair<string,string>>());
            // With no pins the page must still show its empty-state element and the add-folder
            // button.
            check(HomePinButtons(active).Length == 0 && LogicalTreeHelper.FindLogicalNode(active.Page, "HomePinsEmpty") != null && LogicalTreeHelper.FindLogicalNode(active.Page, "HomeAddPinButton") is Button, "empty home retains clear add-folder entry");
            CommitPlaces(original);
            check(File.Exists(sentinel), "home management preserves source files");
        }
    }
}
