/*
 * Drives the address bar and two scripted self-checks of the main window W. SubmitAddress turns
 * the editor text into a target through ResolveAddress, shows recognised path errors in the status
 * text while keeping the editor open, and otherwise navigates the active tab with Go, then hides
 * the editor and returns focus to the page. VerifyBranding and VerifyAddress launch through Start,
 * act on named controls fetched with C<T>, throw on the first failed check, write PASS lines to a
 * result file, and close W.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        internal async Task VerifyBranding(string output)
        {
            Directory.CreateDirectory(output);
            await Start(null);
            // A null start argument must land on home, meaning neither Current nor Root is set on
            // the active tab.
            if (active == null || active.Current != null || active.Root != null)
                throw new Exception("默认启动未进入首页。");
            if (W.Title != "文件管理器" || C<TextBlock>("BrandTitle").Text != "文件管理器")
                throw new Exception("软件显示名称不一致。");
            if (W.Icon == null || C<Image>("BrandIcon").Source == null)
                throw new Exception("图标未正确加载。");
            W.Hide(); W.Show();
            await Task.Delay(500);
            await Capture(Path.Combine(output, "新版首页.png"));
            // Reached only when every check above passed, since any failure throws first and
            // leaves no result file.
            File.WriteAllLines(Path.Combine(output, "branding-result.txt"), new[] { "PASS: default launch opens home", "PASS: window and visible brand name are 文件管理器", "PASS: native icon and vector title icon loaded", "PASS: home screen rendered" });
            W.Close();
        }
        private async Task SubmitAddress()
        {
            // While busy or with no tab, the submission is ignored and the editor keeps its text.
            if (busy || active == null) return;
            TextBox edit = C<TextBox>("AddressEdit");
            string target;
            try { target = ResolveAddress(edit.Text); }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                // The error message replaces the status text and focus returns to the editor, so
                // the draft, location and history stay unchanged.
                C<TextBlock>("StatusText").Text = ex.Message;
                edit.Focus();
                return;
            }
            await Go(active, target, true);
            // The editor is hidden only after Go has been awaited.
            HideAddress();
            FocusAddressPage();
        }
        internal async Task VerifyAddress(string output)
        {
            Directory.CreateDirectory(output);
            // A folder name with a space and non-ASCII characters, plus a child folder, exercises
            // quoting, spaces and relative paths.
            string space = Path.Combine(output, "地址 测试"), nested = Path.Combine(space, "子文件夹");
            Directory.CreateDirectory(nested);
            var log = new List<string>();
            // The log file is rewritten after each pass, so after a failure it holds every check
            // that succeeded before it.
            Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("FAIL: " + name); log.Add("PASS: " + name); File.WriteAllLines(Path.Combine(output, "address-result.txt"), log, Encoding.UTF8); };

            await Start(null);
            check(active.Current == null, "default launch remains home");

            await Go(active, space, true);
            W.UpdateLayout();
            TextBox edit = C<TextBox>("AddressEdit");
            ScrollViewer scroll = C<ScrollViewer>("BreadcrumbScroll");
            // A synthetic preview mouse-down on the scroll viewer stands in for a user click on
            // the breadcrumb area.
            scroll.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
            check(edit.Visibility == Visibility.Visible && edit.SelectedText == space, "click on scroll viewer child opens editor and selects full address");
            edit.Text = "draft";
            // Calling EditAddress while the editor is already open must keep the typed draft and
            // select it.
            EditAddress();
            check(edit.Text == "draft" && edit.SelectedText == "draft", "refocusing does not discard edits");

            edit.Text = space; edit.SelectAll();
            string copied = null;
            // The copy handler records the text and cancels the command, so the system clipboard
            // is never written.
            DataObjectCopyingEventHandler copyCapture = (s, e) => { copied = e.DataObject.GetData(DataFormats.UnicodeText) as string; e.CancelCommand(); };
            DataObject.AddCopyingHandler(edit, copyCapture); ApplicationCommands.Copy.Execute(null, edit); DataObject.RemoveCopyingHandler(edit, copyCapture);
            check(copied == space, "copy command receives selected address text without touching clipboard");
            var menu = edit.ContextMenu; menu.IsOpen = true;
            await Task.Delay(100);
            ((MenuItem)menu.Items[0]).Focus();
            check(edit.Visibility == Visibility.Visible, "context menu focus leaves editor visible");
            check(menu.Items.OfType<MenuItem>().Where(i => i.Command != null).All(i => i.CommandTarget == edit), "context commands target address text, not selected files");
            menu.IsOpen = false;

            // Surrounding quotes must be stripped by ResolveAddress; from nested, ".." then
            // resolves back to space.
            edit.Text = "\"" + nested + "\"";
            await SubmitAddress();
            check(Same(active.Current, nested) && edit.Visibility == Visibility.Collapsed, "quoted Chinese path with spaces navigates");
            EditAddress(); edit.Text = ".."; await SubmitAddress();
            check(Same(active.Current, space), "relative path resolves from current folder");

            // The GUID suffix guarantees the folder does not exist; backCount confirms the failed
            // submit adds no history entry.
            EditAddress(); string missing = Path.Combine(space, "不存在-" + Guid.NewGuid().ToString("N")); edit.Text = missing;
            int backCount = active.Back.Count;
            await SubmitAddress();
            check(Same(active.Current, space) && edit.Text == missing && edit.Visibility == Visibility.Visible && active.Back.Count == backCount, "invalid path retains draft, location and history");

            // A whitespace-only address must neither navigate nor close the editor.
            edit.Text = "  "; await SubmitAddress();
            check(Same(active.Current, space) && edit.Visibility == Visibility.Visible, "empty address does not navigate");
            edit.Text = nested;
            edit.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(W), 0, Key.Escape) { RoutedEvent = Keyboard.KeyDownEvent });
            check(edit.Visibility == Visibility.Collapsed && Same(active.Current, space), "Escape cancels draft");

            // The last breadcrumb button is the current folder; clicking it opens the editor on
            // the full path.
            var current = C<StackPanel>("Breadcrumbs").Children.OfType<Button>().Last();
            current.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check(edit.Visibility == Visibility.Visible && edit.Text == space, "current breadcrumb opens editable path");

            // The unsubmitted draft belongs to preserved; the new tab opens at home with the
            // editor closed.
            var preserved = active; edit.Text = "unsubmitted";
            await NewTab(null);
            check(edit.Visibility == Visibility.Collapsed && active.Current == null, "new tab discards previous address draft");
            Switch(preserved); EditAddress();
            check(edit.Text == space, "switching back uses correct tab address");

            string environmentName = "COLUMN_FILES_ADDRESS_TEST";
            // The variable is process-scoped and is cleared in finally even when the check throws.
            Environment.SetEnvironmentVariable(environmentName, nested);
            try { edit.Text = "%" + environmentName + "%"; await SubmitAddress(); check(Same(active.Current, nested), "environment variable path navigates"); }
            finally { Environment.SetEnvironmentVariable(environmentName, null); }
            // The literal 主页 resolves to home, which leaves Current null.
            EditAddress(); edit.Text = "主页"; await SubmitAddress();
            check(active.Current == null, "home address navigates");
            W.Close();
        }
    }
}
