/*
 * Checks PinnedStore and PlaceIconStore, reached through the extern alias, on path normalizing,
 * display-name limits, save and load round trips, and how loading reacts to repeated, foreign,
 * malformed or oversized XML. Each test that touches disk runs inside a TempFolder that its using
 * block deletes afterwards. Some tests write raw XML before calling Load, so that test's
 * expectations rest on that exact file rather than on an earlier save.
 */
extern alias modern;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using PinnedStore = modern::ExplorerColumns.PinnedStore;
using PlaceIconStore = modern::ExplorerColumns.PlaceIconStore;

namespace ExplorerColumns.Tests
{
    public class PinnedStoreTests
    {
        /// <summary>
        /// Builds pairs as (display name, path), the shape Save takes and Load returns, so
        /// Assert.Equal can compare whole sequences.
        /// </summary>
        private static KeyValuePair<string, string> Pin(string name, string path) { return new KeyValuePair<string, string>(name, path); }

        [Fact]
        public void NormalizeRefusesRelativeOrBlankPaths()
        {
            Assert.Throws<IOException>(() => PinnedStore.Normalize("relative/folder"));
            Assert.Throws<IOException>(() => PinnedStore.Normalize("  "));
            Assert.Throws<IOException>(() => PinnedStore.Normalize(null));
            // The ".." segment is resolved, so "/tmp/x/../a" comes back as "/tmp/a".
            Assert.Equal("/tmp/a", PinnedStore.Normalize("/tmp/x/../a"));
        }

        [Fact]
        public void DisplayNameIsTrimmedAndRefusesEmptyLongOrMultiLineNames()
        {
            Assert.Equal("项目资料", PinnedStore.DisplayName("  项目资料 "));
            Assert.Throws<IOException>(() => PinnedStore.DisplayName("\n"));
            Assert.Throws<IOException>(() => PinnedStore.DisplayName("a\nb"));
            // The limit is measured in UTF-16 chars: 60 copies of '名' pass and 61 throw.
            Assert.Throws<IOException>(() => PinnedStore.DisplayName(new string('名', 61)));
            Assert.Equal(60, PinnedStore.DisplayName(new string('名', 60)).Length);
        }

        [Fact]
        public void SaveAndLoadKeepOrderAndTheSecondSaveKeepsABackup()
        {
            using (var temp = new TempFolder())
            {
                string file = Path.Combine(temp.Path, "settings", "pinned-folders.xml");
                PinnedStore.Save(file, new[] { Pin("二", "/tmp/two"), Pin("一", "/tmp/one") });
                // The first save has nothing to back up, so no ".bak" file exists yet.
                Assert.False(File.Exists(file + ".bak"));
                PinnedStore.Save(file, new[] { Pin("三", "/tmp/three") });
                Assert.Equal(new[] { Pin("三", "/tmp/three") }, PinnedStore.Load(file));
                // The backup holds the list from the previous save in its saved order, not the
                // newest one.
                Assert.Equal(new[] { "二", "一" }, PinnedStore.Load(file + ".bak").Select(p => p.Key));
                // Saving leaves no "*.tmp" files behind in the target folder.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file), "*.tmp"));
            }
        }

        [Fact]
        public void LoadDropsRepeatedPathsAndRefusesForeignOrOversizedLists()
        {
            using (var temp = new TempFolder())
            {
                string file = Path.Combine(temp.Path, "pins.xml");
                File.WriteAllText(file, "<PinnedFolders><Folder Name=\"first\" Path=\"/tmp/Same\"/><Folder Name=\"second\" Path=\"/TMP/same\"/></PinnedFolders>");
                // Paths that differ only in letter case count as repeats, and the first entry
                // wins.
                Assert.Equal(new[] { "first" }, PinnedStore.Load(file).Select(p => p.Key));

                File.WriteAllText(file, "<Other/>");
                Assert.Throws<IOException>(() => PinnedStore.Load(file));
                File.WriteAllText(file, "<PinnedFolders><Folder Name=\"x\" Path=\"relative\"/></PinnedFolders>");
                Assert.Throws<IOException>(() => PinnedStore.Load(file));

                var many = Enumerable.Range(0, 201).Select(i => Pin("p" + i, "/tmp/p" + i)).ToList();
                File.WriteAllText(file, "<PinnedFolders>" + string.Concat(many.Select(p => "<Folder Name=\"" + p.Key + "\" Path=\"" + p.Value + "\"/>")) + "</PinnedFolders>");
                Assert.Throws<IOException>(() => PinnedStore.Load(file));
                string fresh = Path.Combine(temp.Path, "fresh.xml");
                // The same 201 entries that Load refuses are refused by Save too, as is an empty
                // name below, and neither failed save creates the file.
                Assert.Throws<IOException>(() => PinnedStore.Save(fresh, many));
                Assert.Throws<IOException>(() => PinnedStore.Save(fresh, new[] { Pin("", "/tmp/a") }));
                Assert.False(File.Exists(fresh));
            }
        }

        [Fact]
        public void PlaceIconsRoundTripAndSkipUnusableKeys()
        {
            using (var temp = new TempFolder())
            {
                string file = Path.Combine(temp.Path, "place-icons.xml");
                PlaceIconStore.Save(file, new Dictionary<string, string> { { "/tmp/a", "purple" }, { "/tmp/b", "custom:0123456789abcdef0123456789abcdef" } });
                var loaded = PlaceIconStore.Load(file);
                // Lookup with "/TMP/A" finds the entry saved as "/tmp/a", so keys in the loaded
                // dictionary compare without regard to case.
                Assert.Equal("purple", loaded["/TMP/A"]);
                Assert.Equal(2, loaded.Count);

                File.WriteAllText(file, "<PlaceIcons><Icon Path=\"/tmp/a\" Key=\" \"/><Icon Path=\"/tmp/b\" Key=\"" + new string('k', 81) + "\"/><Icon Path=\"/tmp/c\" Key=\"music\"/></PlaceIcons>");
                // The blank key and the 81-char key are skipped without error, leaving only the
                // "/tmp/c" entry.
                Assert.Equal(new[] { "/tmp/c" }, PlaceIconStore.Load(file).Keys);
                File.WriteAllText(file, "<PinnedFolders/>");
                // A root element from the other store's format is refused rather than read as
                // empty.
                Assert.Throws<IOException>(() => PlaceIconStore.Load(file));
            }
        }
    }
}
