using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ExplorerColumns.Tests
{
    /// <summary>The classic window under a virtual X display (xvfb-run), on folders the tests make.</summary>
    public class MainViewTests
    {
        private static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static string[] Names(MainView.Column column)
        {
            return column.List.Items.Cast<Entry>().Select(e => e.Name).ToArray();
        }

        /// <summary>Shows the window on folder until its first column has listed, then runs act.</summary>
        private static void Show(string folder, Action<MainView> act)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var view = new MainView(folder, false))
                {
                    view.Show();
                    WaitFor(() => view.Columns.Count == 1 && view.Columns[0].List.Items.Count > 0);
                    act(view);
                    view.Close();
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        [Fact]
        public void ListsTheFolderAndOpensASelectedFolderAsTheNextColumn()
        {
            using (var temp = new TempFolder())
            {
                temp.File("说明.txt");
                temp.File(".hidden");
                string folder = temp.Folder("01 文件夹");
                File.WriteAllText(Path.Combine(folder, "inner.txt"), "x");
                Show(temp.Path, view =>
                {
                    Assert.Equal("分栏文件管理", view.Text);
                    Assert.Equal(new[] { "01 文件夹", "说明.txt" }, Names(view.Columns[0]));
                    view.Columns[0].List.SelectedIndex = 0;
                    WaitFor(() => view.Columns.Count == 2 && view.Columns[1].List.Items.Count == 1);
                    Assert.Equal(folder, view.Columns[1].Folder);
                    // Selecting a file closes the deeper columns again.
                    view.Columns[0].List.SelectedIndex = 1;
                    Assert.Single(view.Columns);
                });
            }
        }

        [Fact]
        public void ToolbarShowsHiddenItemsRefreshesAndGoesUp()
        {
            using (var temp = new TempFolder())
            {
                string start = temp.Folder("start");
                File.WriteAllText(Path.Combine(start, "a.txt"), "x");
                File.WriteAllText(Path.Combine(start, ".hidden"), "x");
                Show(start, view =>
                {
                    ToolStripItem[] buttons = view.Controls.OfType<ToolStrip>().First(t => !(t is StatusStrip)).Items.Cast<ToolStripItem>().ToArray();
                    buttons.First(b => b.Text == "显示隐藏项目").PerformClick();
                    WaitFor(() => view.Columns[0].List.Items.Count == 2);
                    File.WriteAllText(Path.Combine(start, "b.txt"), "x");
                    buttons.First(b => b.Text == "刷新").PerformClick();
                    WaitFor(() => view.Columns[0].List.Items.Count == 3);
                    buttons.First(b => b.Text.Contains("上一级")).PerformClick();
                    WaitFor(() => view.Columns[0].Folder == temp.Path && view.Columns[0].List.Items.Count == 1);
                    Assert.Equal(new[] { "start" }, Names(view.Columns[0]));
                });
            }
        }

        private static int RunClassic(string arguments)
        {
            string program = typeof(MainView).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), "the classic program did not close itself");
                return process.ExitCode;
            }
        }

        [Fact]
        public void VerifyClosesOnceTheFirstColumnIsListedAndFailsOnAFolderItCannotList()
        {
            using (var temp = new TempFolder())
            {
                temp.File("a.txt");
                Assert.Equal(0, RunClassic("--verify \"" + temp.Path + "\""));
                Assert.NotEqual(0, RunClassic("--verify \"" + Path.Combine(temp.Path, "missing") + "\""));
            }
        }
    }
}
