/*
 * Starts the column file manager or runs a command-line self test. Main either runs SelfTest for
 * "--self-test <folder>" and exits, or opens MainView with an optional start path; "--verify
 * <path>" also sets the verify flag and is expanded to a full path. The shell icon cache is
 * released once the message loop returns, even if it throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ExplorerColumns
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // This check returns before any WinForms setup, so self-test failures surface as
            // unhandled exceptions rather than message boxes.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                SelfTest(args[1]);
                return;
            }

            string start = null;
            bool verify = args.Length == 2 && args[0] == "--verify";
            if (verify)
            {
                start = Path.GetFullPath(args[1]);
            }
            else if (args.Length == 1 && args[0] != "--preview")
            {
                // A single argument other than --preview is used as given, without GetFullPath;
                // --preview or no arguments leave start null.
                start = args[0];
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread are shown in a message box and the application
            // keeps running.
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
            {
                MessageBox.Show(e.Exception.Message, "分栏文件管理",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            };
            try
            {
                Application.Run(new MainView(start, verify));
            }
            finally
            {
                WindowsAppearance.Release();
            }
        }

        /// <summary>
        /// Builds fresh fixtures under a GUID-named subfolder so repeated runs never collide, then
        /// throws on the first failed check; the pass file is written only when every check
        /// succeeds.
        /// </summary>
        private static void SelfTest(string folder)
        {
            Directory.CreateDirectory(folder);
            string root = Path.Combine(folder, "fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(root, "01 文件夹"));
            Directory.CreateDirectory(Path.Combine(root, "空文件夹"));
            File.WriteAllText(Path.Combine(root, "中文 文本.txt"), "分栏预览测试\r\n第二行", Encoding.UTF8);
            File.WriteAllText(Path.Combine(root, "hidden.txt"), "hidden");
            File.SetAttributes(Path.Combine(root, "hidden.txt"), FileAttributes.Hidden);

            // 枚举 Unicode 文件夹名、空文件夹、隐藏项过滤和“文件夹优先”排序。
            List<Entry> visible = Files.Read(root, false, CancellationToken.None);
            // Four items are created, but hidden.txt is filtered out, leaving two folders and the
            // text file; the two folders must sort first.
            if (visible.Count != 3 || !visible[0].Directory || !visible[1].Directory)
            {
                throw new Exception("Enumeration/order/hidden test failed");
            }
            // With hidden items shown, all four must appear; the PNG is written later, so it does
            // not change these counts.
            if (Files.Read(root, true, CancellationToken.None).Count != 4) throw new Exception("Show hidden failed");
            if (Files.Read(Path.Combine(root, "空文件夹"), false, CancellationToken.None).Count != 0) throw new Exception("Empty folder failed");

            // 取消令牌必须在任务正式执行前生效。
            var cancellation = new CancellationTokenSource();
            // The token is cancelled before Read is called, so Read must throw
            // OperationCanceledException before doing any work.
            cancellation.Cancel();
            bool canceled = false;
            try { Files.Read(root, true, cancellation.Token); }
            catch (OperationCanceledException) { canceled = true; }
            if (!canceled) throw new Exception("Cancellation failed");

            // Windows 非法文件名及保留设备名。
            foreach (string invalid in new[] { "CON", "nul.txt", "..", "a/b", "bad.", "bad " })
            {
                if (Files.ValidName(invalid)) throw new Exception("Invalid name accepted");
            }
            if (!Files.ValidName("正常文件夹"))
                throw new Exception("Unicode name rejected");
            // 1024 × 1024 bytes must format as exactly "1 MB".
            if (Files.SizeText(1024L * 1024) != "1 MB")
                throw new Exception("Size format failed");

            // Writes a sample PNG beside the fixtures after the counts are checked; nothing here
            // verifies it.
            using (var image = new Bitmap(640, 420))
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.FromArgb(229, 241, 255));
                using (var pen = new Pen(Color.DodgerBlue, 12))
                    graphics.DrawRectangle(pen, 65, 65, 510, 290);
                using (var font = new Font("Microsoft YaHei UI", 26))
                    graphics.DrawString("分栏视图 · 图片预览", font, Brushes.DarkSlateBlue, 90, 170);
                image.Save(Path.Combine(root, "预览示例.png"), ImageFormat.Png);
            }
            File.WriteAllText(Path.Combine(folder, "self-test-result.txt"),
                "PASS: Unicode enumeration, folder-first sorting, hidden toggle, empty folder, cancellation, reserved names, size formatting.\r\n",
                Encoding.UTF8);
        }
    }
}
