/*
 * Gives each test its own uniquely named folder under the system temp path, plus helpers that
 * create subfolders and zero-filled files of a chosen size inside it.
 */
using System;
using System.IO;

namespace ExplorerColumns.Tests
{
    /// <summary>A fresh folder under the system temp folder, deleted with its contents afterwards.</summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so parallel tests never share a
        /// folder.
        /// </summary>
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "explorer-columns-" + Guid.NewGuid().ToString("N"));

        internal TempFolder() { Directory.CreateDirectory(Path); }

        internal string Folder(string name) { return Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName; }

        internal string File(string name, int bytes = 1)
        {
            string path = System.IO.Path.Combine(Path, name);
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a locked file left behind doesn't fail the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
