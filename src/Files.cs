using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorerColumns
{
    /// <summary>One file or folder as a column lists it.</summary>
    internal sealed class Entry
    {
        internal string Path, Name;
        internal bool Directory;
        internal DateTime Modified, Created;
        internal long Size;
    }

    /// <summary>文件模型：两个界面都通过它列出、命名、新建和重命名项目。</summary>
    internal static class Files
    {
        private static readonly string[] units = { "B", "KB", "MB", "GB", "TB" };

        internal static List<Entry> Read(string path, bool hidden, CancellationToken token)
        {
            // The token is checked before the folder is touched, so a listing that was superseded
            // before it started reads nothing.
            token.ThrowIfCancellationRequested();
            var entries = new List<Entry>();
            foreach (FileSystemInfo item in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                FileAttributes attributes = item.Attributes;
                if (!hidden && (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                bool directory = (attributes & FileAttributes.Directory) != 0;
                entries.Add(new Entry
                {
                    Path = item.FullName,
                    Name = item.Name,
                    Directory = directory,
                    Modified = item.LastWriteTime,
                    Created = item.CreationTime,
                    Size = directory ? 0 : ((FileInfo)item).Length
                });
            }
            // Folders come first, then names in the user's culture without regard to case.
            return entries.OrderBy(e => e.Directory ? 0 : 1)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        internal static bool ValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..") return false;
            if (name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0 || name.Any(char.IsControl)) return false;
            if (name.EndsWith(".") || name.EndsWith(" ")) return false;
            // Device names are reserved with any extension: "nul.txt" still opens the device.
            string stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL") return false;
            return !((stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem.Length == 4 && stem[3] >= '1' && stem[3] <= '9');
        }

        internal static string SizeText(long bytes)
        {
            // Each unit is 1024 of the one before it; one decimal is kept and a trailing ".0"
            // dropped, so 1024 * 1024 reads "1 MB" and 1536 reads "1.5 KB".
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        internal static string CreateFolder(string parent, string name)
        {
            string path = Target(parent, name);
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string RenameItem(Entry entry, string name)
        {
            string path = Target(System.IO.Path.GetDirectoryName(entry.Path), name);
            if (Directory.Exists(entry.Path)) Directory.Move(entry.Path, path);
            else File.Move(entry.Path, path);
            return path;
        }

        /// <summary>
        /// The full path that name would take in parent; an invalid name or one already taken by a
        /// file or folder, the item's own included, is refused.
        /// </summary>
        private static string Target(string parent, string name)
        {
            if (!ValidName(name)) throw new IOException("名称无效：不能为空，不能包含 \\ / : * ? \" < > |，也不能是系统保留名称。");
            string path = System.IO.Path.Combine(parent, name);
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("已存在同名的文件或文件夹：" + name);
            return path;
        }

        internal static FolderTotals GetFolderTotals(string path, CancellationToken token, int intervalMs, IProgress<FolderTotals> progress)
        {
            // FolderCounter reports on its own schedule; a report is passed on once intervalMs
            // have gone by since the last one.
            Stopwatch since = Stopwatch.StartNew();
            return FolderCounter.Read(path, token, progress == null ? null : new Action<FolderTotals>(totals =>
            {
                if (since.ElapsedMilliseconds < intervalMs) return;
                since.Restart();
                progress.Report(totals);
            }));
        }
    }
}
