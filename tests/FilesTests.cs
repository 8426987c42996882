using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ExplorerColumns.Tests
{
    public class FilesTests
    {
        [Fact]
        public void ReadListsFoldersFirstThenByNameAndLeavesOutHiddenItems()
        {
            using (var temp = new TempFolder())
            {
                temp.File("b.txt", 3);
                temp.Folder("z 文件夹");
                temp.File("A.txt");
                temp.Folder("m");
                temp.File(".hidden");
                var visible = Files.Read(temp.Path, false, CancellationToken.None);
                // Folders come before files, and names sort without regard to case, so "A.txt"
                // comes before "b.txt". The dot-prefixed file counts as hidden.
                Assert.Equal(new[] { "m", "z 文件夹", "A.txt", "b.txt" }, visible.Select(e => e.Name));
                Assert.True(visible[0].Directory && !visible[2].Directory);
                Assert.Equal(3, visible[3].Size);
                Assert.Equal(Path.Combine(temp.Path, "b.txt"), visible[3].Path);
                // Five entries, because passing true brings the dot-prefixed file back.
                Assert.Equal(5, Files.Read(temp.Path, true, CancellationToken.None).Count);
                Assert.Empty(Files.Read(temp.Folder("空"), false, CancellationToken.None));
            }
        }

        [Fact]
        public void ReadChecksTheTokenBeforeItReads()
        {
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // The folder does not exist: a read that touched it would fail another way.
            Assert.ThrowsAny<System.OperationCanceledException>(() => Files.Read("/no/such/folder", true, cancelled.Token));
        }

        [Fact]
        public void ValidNameRefusesWindowsInvalidAndReservedNames()
        {
            // A trailing dot or space is refused. Device names are refused in any case, even with
            // an extension.
            foreach (string name in new[] { "", "..", "a/b", "a\tb", "bad.", "bad ", "CON", "nul.txt", "COM1", "lpt9.log" })
                Assert.False(Files.ValidName(name), name);
        }

        [Fact]
        public void ValidNameTakesUnicodeAndNamesThatOnlyResembleDevices()
        {
            // Only the exact device names are reserved, so COM0 and CONSOLE pass.
            foreach (string name in new[] { "正常文件夹", "CONSOLE", "COM0" })
                Assert.True(Files.ValidName(name), name);
        }

        [Fact]
        public void SizeTextStepsBy1024WithAtMostOneDecimal()
        {
            Assert.Equal("1023 B", Files.SizeText(1023));
            Assert.Equal("1.5 KB", Files.SizeText(1536));
            Assert.Equal("1 MB", Files.SizeText(1024L * 1024));
            // There is no unit above TB, so 2048 TB stays in TB instead of moving up to a larger
            // unit.
            Assert.Equal("2048 TB", Files.SizeText(1024L * 1024 * 1024 * 1024 * 2048));
        }

        [Fact]
        public void CreateFolderRefusesInvalidAndTakenNames()
        {
            using (var temp = new TempFolder())
            {
                string created = Files.CreateFolder(temp.Path, "新建文件夹");
                Assert.True(Directory.Exists(created));
                Assert.Equal(Path.Combine(temp.Path, "新建文件夹"), created);
                // A reserved name fails with IOException, the same type as a collision.
                Assert.Throws<IOException>(() => Files.CreateFolder(temp.Path, "CON"));
                Assert.Throws<IOException>(() => Files.CreateFolder(temp.Path, "新建文件夹"));
                temp.File("taken");
                // A file already holding the name blocks a folder from taking it.
                Assert.Throws<IOException>(() => Files.CreateFolder(temp.Path, "taken"));
            }
        }

        [Fact]
        public void RenameItemMovesFilesAndFoldersAndRefusesCollisions()
        {
            using (var temp = new TempFolder())
            {
                string note = temp.File("说明.txt", 7);
                string renamed = Files.RenameItem(new Entry { Path = note }, "重命名.txt");
                Assert.Equal(Path.Combine(temp.Path, "重命名.txt"), renamed);
                Assert.True(File.Exists(renamed) && !File.Exists(note));
                string folder = temp.Folder("旧");
                File.WriteAllText(Path.Combine(folder, "inside.txt"), "x");
                string moved = Files.RenameItem(new Entry { Path = folder, Directory = true }, "新");
                Assert.True(File.Exists(Path.Combine(moved, "inside.txt")) && !Directory.Exists(folder));

                Assert.Throws<IOException>(() => Files.RenameItem(new Entry { Path = renamed }, "重命名.txt"));
                // Renaming a file onto an existing folder's name counts as a collision.
                Assert.Throws<IOException>(() => Files.RenameItem(new Entry { Path = renamed }, "新"));
                Assert.Throws<IOException>(() => Files.RenameItem(new Entry { Path = renamed }, "a|b"));
                // None of the refused renames moved the file.
                Assert.True(File.Exists(renamed));
            }
        }
    }
}
