using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ExplorerColumns.Tests
{
    public class FolderCounterTests
    {
        [Fact]
        public void CountsFilesFoldersAndBytesRecursivelyIncludingHiddenFiles()
        {
            using (var temp = new TempFolder())
            {
                temp.File("资料.bin", 100);
                temp.File(".hidden", 4);
                string child = temp.Folder("子文件夹");
                File.WriteAllBytes(Path.Combine(child, "附件.bin"), new byte[512]);
                Directory.CreateDirectory(Path.Combine(child, "empty"));
                FolderTotals totals = Files.GetFolderTotals(temp.Path, CancellationToken.None, FolderTotals.IntervalMs, null);
                Assert.Equal(3, totals.Files);
                Assert.Equal(2, totals.Folders);
                Assert.Equal(616, totals.Bytes);
                Assert.False(totals.Partial);
            }
        }

        [Fact]
        public void MissingFolderIsPartialAndCancelledCountThrows()
        {
            FolderTotals missing = FolderCounter.Read("/no/such/folder/" + Guid.NewGuid().ToString("N"), CancellationToken.None);
            Assert.True(missing.Partial);
            Assert.Equal(1, missing.Unreadable);
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            using (var temp = new TempFolder())
                Assert.ThrowsAny<OperationCanceledException>(() => FolderCounter.Read(temp.Path, cancelled.Token));
        }

        [Fact]
        public void LinksAreCountedButNeverEntered()
        {
            using (var temp = new TempFolder())
            using (var target = new TempFolder())
            {
                target.File("big.bin", 4096);
                string link = Path.Combine(temp.Path, "link");
                Process.Start(new ProcessStartInfo("ln", "-s \"" + target.Path + "\" \"" + link + "\"") { UseShellExecute = false }).WaitForExit();
                FolderTotals totals = FolderCounter.Read(temp.Path, CancellationToken.None);
                Assert.Equal(1, totals.Links);
                Assert.Equal(1, totals.Folders);
                Assert.Equal(0, totals.Bytes);
                Assert.True(totals.Partial);
                // A linked starting folder is counted as a link and not entered either.
                Assert.Equal(0, FolderCounter.Read(link, CancellationToken.None).Files);
            }
        }
    }
}
