/*
 * Computes recursive folder totals for the preview pane, reloads open tabs after a refresh, and
 * walks the visual tree for list rows. UpdateFolderSummaryAsync takes a slot from
 * folderSummarySlots and runs FolderCounter.Read on the thread pool. It shows progress and the
 * result only while its version still equals previewVersion and the window is not closing.
 * VerifyFolderPreview builds a fixture folder, checks the counter directly, then drives Preview,
 * TogglePreview and ApplyTheme to test stale-result suppression, cancellation and screenshots in
 * both themes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        private async Task UpdateFolderSummaryAsync(Entry entry, int version, CancellationToken token)
        {
            // acquired turns true only after WaitAsync returns, so a cancellation during the wait
            // skips the Release in finally.
            bool acquired = false;
            try
            {
                await folderSummarySlots.WaitAsync(token);
                acquired = true;
                // Reports are dropped once a newer preview changes previewVersion, the token is
                // canceled or the window is closing, so a slow scan cannot overwrite the current
                // selection.
                Action<FolderTotals> progress = totals =>
                {
                    if (version != previewVersion || token.IsCancellationRequested || closing) return;
                    DisplayFolderTotals(entry, totals, true);
                };
                // The token also goes to Task.Run, so a token canceled before the task starts
                // throws without running Read.
                var totalsValue = await Task.Run(() => FolderCounter.Read(entry.Path, token, progress), token);
                // The same guard is repeated because the selection may change between the last
                // progress report and completion.
                if (version == previewVersion && !token.IsCancellationRequested && !closing)
                    DisplayFolderTotals(entry, totalsValue, true);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors are shown only for the still-current preview; cancellations are swallowed
                // silently above.
                if (version == previewVersion && !closing)
                {
                    C<TextBlock>("PreviewDetails").Text = "暂时无法统计此文件夹。\n\n" + FolderMetadata(entry);
                    C<TextBlock>("PreviewMessage").Text = ex.Message;
                }
            }
            finally
            {
                if (acquired) folderSummarySlots.Release();
            }
        }

        internal async Task VerifyFolderPreview(string output)
        {
            Directory.CreateDirectory(output);
            var source = Path.Combine(output, "统计示例");
            var child = Path.Combine(source, "子文件夹"); var empty = Path.Combine(output, "空文件夹");
            Directory.CreateDirectory(child); Directory.CreateDirectory(empty);
            File.WriteAllBytes(Path.Combine(source, "资料.bin"), new byte[100]); File.WriteAllBytes(Path.Combine(source, "照片.bin"), new byte[2048]); File.WriteAllBytes(Path.Combine(child, "附件.bin"), new byte[512]);
            var hidden = Path.Combine(source, "隐藏文件.bin"); File.WriteAllBytes(hidden, new byte[4]); File.SetAttributes(hidden, FileAttributes.Hidden);
            var log = new List<string>();
            // check throws on the first failure and rewrites the result file after every pass, so
            // the file lists each check that passed before it.
            Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("FAIL: " + name); log.Add("PASS: " + name); File.WriteAllLines(Path.Combine(output, "folder-preview-result.txt"), log); };
            var totals = FolderCounter.Read(source, CancellationToken.None);
            // Expected bytes are 100 + 2048 + 512 + 4 = 2664 across four files, the hidden one
            // included, with one subfolder.
            check(totals.Files == 4 && totals.Folders == 1 && totals.Bytes == 2664 && !totals.Partial, "recursive metadata counts files, subfolders, hidden files and exact bytes");
            var emptyTotals = FolderCounter.Read(empty, CancellationToken.None); check(emptyTotals.Files == 0 && emptyTotals.Folders == 0 && emptyTotals.Bytes == 0 && !emptyTotals.Partial, "empty folder reports zero");
            // A path that doesn't exist must come back partial with one unreadable entry rather
            // than throwing.
            var missingTotals = FolderCounter.Read(Path.Combine(output, "不存在"), CancellationToken.None); check(missingTotals.Partial && missingTotals.Unreadable == 1, "unavailable folder marked incomplete");
            var cancellation = new CancellationTokenSource(); cancellation.Cancel(); var canceled = false; try { FolderCounter.Read(source, cancellation.Token); } catch (OperationCanceledException) { canceled = true; } cancellation.Dispose(); check(canceled, "canceled statistics stop before enumeration");
            // This check runs only when a junction-case folder already exists under output; it is
            // not created here.
            var loop = Path.Combine(output, "junction-case"); if (Directory.Exists(loop)) { var loopTotals = FolderCounter.Read(loop, CancellationToken.None); check(loopTotals.Links == 1 && loopTotals.Files == 0 && loopTotals.Partial, "junction not traversed or double counted"); }

            ApplyTheme("light");
            await Start(output);
            var folder = new Entry { Path = source, Name = "统计示例", Directory = true, Modified = Directory.GetLastWriteTime(source) };
            await Preview(folder);
            check(C<Image>("PreviewImage").Source is DrawingImage, "folder preview uses scalable vector artwork");
            await folderSummaryTask;
            var details = C<TextBlock>("PreviewDetails").Text;
            check(details.Contains("4 个文件，1 个文件夹") && details.Contains("2,664 字节") && details.Contains("含子文件夹"), "preview displays counts, recursive scope and byte size");
            await Capture(Path.Combine(output, "folder-preview-light.png"));

            // Both folders are previewed before either scan finishes; afterwards the pane must
            // show the empty folder's zeros, so the first task's totals were discarded by the
            // version check.
            await Preview(folder);
            var first = folderSummaryTask;
            var emptyFolder = new Entry { Path = empty, Name = "空文件夹", Directory = true, Modified = Directory.GetLastWriteTime(empty) };
            await Preview(emptyFolder);
            var second = folderSummaryTask;
            await Task.WhenAll(first, second);
            check(C<TextBlock>("PreviewName").Text == "空文件夹" && C<TextBlock>("PreviewDetails").Text.Contains("0 个文件，0 个文件夹"), "rapid switch cannot apply stale folder totals");
            await Preview(folder);
            first = folderSummaryTask;
            // Clearing the selection must leave details and image empty even after the pending
            // scan completes.
            await Preview(null);
            await first;
            check(C<TextBlock>("PreviewDetails").Text == "" && C<Image>("PreviewImage").Source == null, "clearing selection cancels and clears statistics");
            await Preview(folder);
            first = folderSummaryTask;
            // Hiding the pane must cancel the scan and reset folderSummaryCancel to null.
            TogglePreview(false);
            await first;
            check(folderSummaryCancel == null, "hiding preview cancels folder scan");
            TogglePreview(true);
            await Preview(folder);
            await folderSummaryTask;
            ApplyTheme("dark");
            await Capture(Path.Combine(output, "folder-preview-dark.png"));
            check(File.Exists(hidden) && File.Exists(Path.Combine(child, "附件.bin")), "statistics preserve source files");
            W.Close();
        }

        private async Task RefreshAll()
        {
            // The copy keeps the loop valid if the tab list changes during the awaits below.
            var tabs = this.tabs.ToArray();
            foreach (var item in tabs)
            {
                if (item.Closed || item.Current == null) continue;
                var query = item.Query; var snapshot = Snapshot(item);
                if (Directory.Exists(item.Current) && Directory.Exists(item.Root)) await Restore(item, snapshot);
                else
                {
                    // When the folder or its root is gone, the loop climbs to the nearest existing
                    // ancestor, e.g. a deleted C:\a\b leads to C:\a; with no ancestor, Go receives
                    // null.
                    var parent = new DirectoryInfo(item.Current);
                    while (parent != null && !parent.Exists) parent = parent.Parent;
                    await Go(item, parent == null ? null : parent.FullName, false);
                }
                // The saved query is reapplied only when the tab ends in the folder it showed
                // before.
                if (Same(item.Current, snapshot.Current)) { item.Query = query; Filter(item); }
            }
            if (active != null) UpdateChrome();
        }

        private static IEnumerable<ListBoxItem> RealizedSelectionItems(DependencyObject parent)
        {
            // Depth-first walk; a ListBoxItem is yielded without searching inside it, and only
            // rows present in the visual tree are found.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ListBoxItem row) yield return row;
                else foreach (var nested in RealizedSelectionItems(child)) yield return nested;
            }
        }
    }
}
