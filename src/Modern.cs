/*
 * Runs a scripted drag-and-drop self-test against the column browser and provides the program
 * entry point that chooses between that kind of test and normal startup. VerifyDragDrop builds a
 * throwaway folder tree, checks the pure drop rules, opens the window on the tree, then performs
 * real copies and moves and checks the files and refreshed tabs. Every check goes through
 * DragDropFixture.Check, which stops the run at the first failure and rewrites the pass log each
 * time. Main loads the window from embedded XAML and, once it has loaded, either dispatches to one
 * verification method or starts browsing. Failures in verification runs end up in
 * modern-result.txt with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ExplorerColumns
{
    internal sealed partial class ModernController
    {
        internal async Task VerifyDragDrop(string output)
        {
            DragDropFixture fixture = new DragDropFixture();
            fixture.output = output;
            Directory.CreateDirectory(fixture.output);
            // Eight hex characters of a new GUID give each run its own root, so leftovers from
            // earlier runs in the same output folder are never reused or overwritten.
            string root = Path.Combine(fixture.output, "fixture-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            fixture.source = Path.Combine(root, "待整理");
            string target = Path.Combine(root, "目标文件夹");
            string nested = Path.Combine(fixture.source, "子文件夹");
            Directory.CreateDirectory(nested);
            Directory.CreateDirectory(target);
            string first = Path.Combine(fixture.source, "第一份.txt");
            string second = Path.Combine(fixture.source, "第二份.txt");
            File.WriteAllText(first, "drag-copy-content");
            File.WriteAllText(second, "drag-move-content");
            File.WriteAllText(Path.Combine(nested, "附件.txt"), "nested-content");
            fixture.log = new List<string>();
            // Because Check throws on the first failure, each later step may assume that every
            // earlier check held.
            Action<bool, string> check = fixture.Check;
            DragDropEffects allowed = DragDropEffects.Copy | DragDropEffects.Move;
            DragDropKeyStates keys = DragDropKeyStates.None;
            // These paths need not exist. Only the drive letters decide the default: the same
            // drive expects Move and a different drive expects Copy.
            check(FileDropRules.Effect(new[] { "C:\\source\\file.txt" }, "C:\\target", keys, allowed) == DragDropEffects.Move, "same-drive default is move");
            check(FileDropRules.Effect(new[] { "C:\\source\\file.txt" }, "D:\\target", keys, allowed) == DragDropEffects.Copy, "cross-drive default is copy");
            check(FileDropRules.Effect(new[] { first }, target, DragDropKeyStates.ControlKey, allowed) == DragDropEffects.Copy, "Ctrl forces copy");
            check(FileDropRules.Effect(new[] { "C:\\file.txt" }, "D:\\target", DragDropKeyStates.ShiftKey, allowed) == DragDropEffects.Move, "Shift forces move across drives");
            // The source allows only Copy while Shift asks for Move, so the expected result is
            // None rather than a downgrade to Copy.
            check(FileDropRules.Effect(new[] { first }, target, DragDropKeyStates.ShiftKey, DragDropEffects.Copy) == DragDropEffects.None, "source effect restrictions respected");
            // Dropping a folder onto its own child or onto itself must give None.
            check(FileDropRules.Effect(new[] { fixture.source }, nested, keys, allowed) == DragDropEffects.None && FileDropRules.Effect(new[] { fixture.source }, fixture.source, keys, allowed) == DragDropEffects.None, "self and descendant drops rejected");
            // A plain drop into the folder that already holds the file does nothing, but with Ctrl
            // it becomes a copy.
            check(FileDropRules.Effect(new[] { first }, fixture.source, keys, allowed) == DragDropEffects.None && FileDropRules.Effect(new[] { first }, fixture.source, DragDropKeyStates.ControlKey, allowed) == DragDropEffects.Copy, "same-folder move is no-op while Ctrl copy is allowed");
            // The folder, a file inside it and an upper-cased copy of its path reduce to one
            // entry, so the expected normalization ignores case and drops anything under another
            // source.
            check(FileDropRules.Normalize(new[] { fixture.source, first, fixture.source.ToUpperInvariant() }).Length == 1, "duplicate and nested sources collapsed");
            ApplyTheme("light");
            await Start(root);

            // One payload carries two files and a folder. The next checks expect Windows FileDrop
            // to list all three, while the folder-pin format lists only the folder.
            DataObject data = FileDragData(new[] { first, second, nested });
            check(data.GetDataPresent(DataFormats.FileDrop) && IncomingFiles(data).Length == 3, "drag payload interoperates with Windows file-drop format");
            check(FolderDropPaths(data).Length == 1 && FolderDropPaths(data)[0] == nested, "folder pin drag format remains available");
            // Modes 0 to 3 are each switched on, and the newest column's view and list must accept
            // drops in every one.
            foreach (int mode in new[] { 0, 1, 2, 3 })
            {
                SetViewMode(mode);
                check(active.Columns.Last().View.AllowDrop && active.Columns.Last().List.AllowDrop, "drop targets enabled in view " + mode);
            }

            ModernColumn column = active.Columns.Last();
            // The layout pass after ScrollIntoView realizes the row's container. A virtualized WPF
            // list can return null from ContainerFromItem for rows that have not been realized.
            W.UpdateLayout();
            FileRow folderRow = column.All.First(fixture.IsSourceFolder);
            column.List.ScrollIntoView(folderRow);
            W.UpdateLayout();
            UIElement hit;
            string itemTarget = FileDropTarget(column, column.List.ItemContainerGenerator.ContainerFromItem(folderRow), out hit);
            // The folder row should resolve to that folder, and the empty list area to root, the
            // folder the window was started on.
            check(itemTarget == fixture.source && FileDropTarget(column, column.List, out hit) == root, "folder item and background resolve distinct destinations");
            check(ExecuteFileDrop(new[] { first, second }, target, DragDropEffects.Copy), "native multi-file copy completes");
            check(File.Exists(first) && File.ReadAllText(Path.Combine(target, "第一份.txt")) == "drag-copy-content" && File.ReadAllText(Path.Combine(target, "第二份.txt")) == "drag-move-content", "copy preserves source and destination bytes");
            check(ExecuteFileDrop(new[] { nested }, target, DragDropEffects.Move), "native folder move completes");
            check(!Directory.Exists(nested) && File.ReadAllText(Path.Combine(target, "子文件夹", "附件.txt")) == "nested-content", "folder move preserves nested file content");
            // After the move of nested, the source holds first and second. Copying first into its
            // own folder must add a third file rather than overwrite one, so the non-recursive
            // .txt count is 3.
            check(ExecuteFileDrop(new[] { first }, fixture.source, DragDropEffects.Copy) && Directory.GetFiles(fixture.source, "*.txt").Length == 3, "same-folder Ctrl copy creates a separate file without overwriting");

            bool rejected = false;
            try
            {
                // This destination exists only because the move above put 子文件夹 inside target.
                FileDropRules.Validate(new[] { target }, Path.Combine(target, "子文件夹"));
            }
            catch (IOException)
            {
                rejected = true;
            }
            check(rejected, "physical descendant validation rejects unsafe destination");

            // This case is checked only if a junction-case folder already exists in the output
            // folder. Nothing here creates it.
            string junction = Path.Combine(fixture.output, "junction-case");
            if (Directory.Exists(junction))
            {
                rejected = false;
                try
                {
                    FileDropRules.Validate(new[] { fixture.output }, junction);
                }
                catch (IOException)
                {
                    rejected = true;
                }
                check(rejected, "junction resolving back into source rejected");
            }

            await Go(active, fixture.source, false);
            BrowserTab sourceTab = active;
            await NewTab(target);
            await RefreshTransferTabs();
            // The source tab shows first, second and the copy. The target tab shows the two copied
            // files and the moved folder, so both counts are 3.
            check(sourceTab.Columns.Last().All.Count == 3 && active.Columns.Last().All.Count == 3, "source and destination tabs refresh after transfer");

            // A folder that is shown in the active tab is moved away, and the tab is then expected
            // to fall back to root, its existing parent.
            string displayed = Path.Combine(root, "移走后的位置");
            Directory.CreateDirectory(displayed);
            await Go(active, displayed, false);
            check(ExecuteFileDrop(new[] { displayed }, target, DragDropEffects.Move), "move of displayed folder completes");
            await RefreshTransferTabs();
            check(Same(active.Current, root), "moving displayed folder recovers to existing parent");
            SetViewMode(0);
            await Capture(Path.Combine(fixture.output, "drag-ready.png"));
            // The source files survive every step, because only copies left them and the only move
            // involved folders.
            check(File.Exists(first) && File.Exists(second), "verification touches only generated fixtures");
            // Closing the window ends app.Run in Main.
            W.Close();
        }

        /// <summary>
        /// The drag-and-drop self-test's fixture: the output folder, the folder it drags from, and
        /// the checks passed so far.
        /// </summary>
        private sealed class DragDropFixture
        {
            /// <summary>
            /// output holds the result log and screenshot, and source is the folder the drags start
            /// from.
            /// </summary>
            internal string output, source;
            internal List<string> log;

            /// <summary>
            /// Throws at the first failed check; each passed one is rewritten to
            /// drag-drop-result.txt in output, so a failure leaves the passes before it on disk.
            /// </summary>
            internal void Check(bool ok, string name)
            {
                if (!ok) throw new Exception("FAIL: " + name);
                log.Add("PASS: " + name);
                File.WriteAllLines(Path.Combine(output, "drag-drop-result.txt"), log);
            }

            /// <summary>
            /// Lets column.All.First locate the row for the source folder.
            /// </summary>
            internal bool IsSourceFolder(FileRow row)
            {
                return Same(row.Item.Path, source);
            }
        }
    }

    internal static class ModernProgram
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // A verification run needs one of the ten flags and a second argument, which becomes
            // the output folder. In any other case verification stays null and the first argument,
            // if any, is passed to Start as the folder to open.
            string verification = args.Length > 1 && (args[0] == "--verify-modern" || args[0] == "--verify-pins" || args[0] == "--verify-branding" || args[0] == "--verify-address" || args[0] == "--verify-menu-theme" || args[0] == "--verify-views" || args[0] == "--verify-folder-preview" || args[0] == "--verify-drag-drop" || args[0] == "--verify-selection" || args[0] == "--verify-icons") ? args[1] : null;
            try
            {
                if (verification != null)
                {
                    // Verification runs switch the process to software rendering.
                    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                }

                Application app = new Application();
                Window w;
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Modern.xaml"))
                {
                    // The window comes from the embedded resource Modern.xaml, not from a compiled
                    // XAML class.
                    w = (Window)System.Windows.Markup.XamlReader.Load(stream);
                }

                ModernController controller = new ModernController(w, verification != null);
                // The work is deferred to Loaded so that it runs once the window has loaded.
                w.Loaded += async delegate
                {
                    try
                    {
                        if (verification != null)
                        {
                            // Each flag maps to one method, and --verify-modern falls through to
                            // VerifyModern.
                            if (args[0] == "--verify-icons") await controller.VerifyPlaceIcons(verification);
                            else if (args[0] == "--verify-selection") await controller.VerifySelection(verification);
                            else if (args[0] == "--verify-drag-drop") await controller.VerifyDragDrop(verification);
                            else if (args[0] == "--verify-folder-preview") await controller.VerifyFolderPreview(verification);
                            else if (args[0] == "--verify-views") await controller.VerifyViews(verification);
                            else if (args[0] == "--verify-menu-theme") await controller.VerifyMenuTheme(verification);
                            else if (args[0] == "--verify-address") await controller.VerifyAddress(verification);
                            else if (args[0] == "--verify-branding") await controller.VerifyBranding(verification);
                            else if (args[0] == "--verify-pins") await controller.VerifyPins(verification);
                            else await controller.VerifyModern(verification);
                            // Verification methods open their own starting folder, as
                            // VerifyDragDrop does with Start(root), so the normal Start is
                            // skipped.
                            return;
                        }
                        await controller.Start(args.Length > 0 ? args[0] : null);
                    }
                    catch (Exception ex)
                    {
                        // A failed verification records the full exception and ends the
                        // application with code 1 instead of showing a dialog.
                        if (verification != null)
                        {
                            Directory.CreateDirectory(verification);
                            File.WriteAllText(Path.Combine(verification, "modern-result.txt"), ex.ToString());
                            app.Shutdown(1);
                            return;
                        }

                        MessageBox.Show(w, ex.Message, "启动失败");
                    }
                };
                // app.Run blocks until the window closes or Shutdown is called.
                app.Run(w);
                WindowsAppearance.Release();
            }
            catch (Exception ex)
            {
                // This catch receives failures that escape outside the Loaded handler, such as a
                // failed XAML load, and reports them the same way as failures inside it: to
                // modern-result.txt with exit code 1, or in a message box.
                if (verification != null)
                {
                    Directory.CreateDirectory(verification);
                    File.WriteAllText(Path.Combine(verification, "modern-result.txt"), ex.ToString());
                    Environment.ExitCode = 1;
                }
                else
                {
                    MessageBox.Show(ex.ToString(), "启动失败");
                }
            }
        }
    }

}
