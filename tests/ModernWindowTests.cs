extern alias modern;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ExplorerColumns.Tests
{
    /// <summary>
    /// WPF does not run here, so the modern window is checked by reading: what the controller looks
    /// up in Modern.xaml must be there, as embedded in the modern program.
    /// </summary>
    public class ModernWindowTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly Assembly Modern = typeof(modern::ExplorerColumns.PinnedStore).Assembly;

        private static XDocument Embedded(string name)
        {
            using (Stream stream = Modern.GetManifestResourceStream(name))
            {
                Assert.True(stream != null, name + " is not embedded in the modern program");
                return XDocument.Load(stream);
            }
        }

        private static string Source()
        {
            string folder = Path.GetDirectoryName(typeof(ModernWindowTests).Assembly.Location);
            while (!File.Exists(Path.Combine(folder, "src", "Modern.xaml"))) folder = Path.GetDirectoryName(folder);
            return string.Concat(Directory.GetFiles(Path.Combine(folder, "src"), "*.cs").Select(File.ReadAllText));
        }

        private static IEnumerable<string> Found(string code, string pattern)
        {
            return Regex.Matches(code, pattern).Cast<Match>().Select(m => m.Groups[1].Value).Distinct();
        }

        [Fact]
        public void EveryNamedElementAndResourceTheControllerUsesIsDeclared()
        {
            XDocument window = Embedded("Modern.xaml");
            Assert.Equal("Window", window.Root.Name.LocalName);
            Assert.Equal("文件管理器", (string)window.Root.Attribute("Title"));
            Assert.Null(window.Root.Attribute(X + "Class"));
            Dictionary<string, string> named = window.Descendants().Where(e => e.Attribute(X + "Name") != null)
                .ToDictionary(e => (string)e.Attribute(X + "Name"), e => e.Name.LocalName);
            HashSet<string> keys = new HashSet<string>(window.Descendants().Select(e => (string)e.Attribute(X + "Key")).Where(k => k != null));
            string code = Source();

            var wrong = new List<string>();
            foreach (Match use in Regex.Matches(code, @"C<(?:[\w.]+\.)?(\w+)>\(""(\w+)""\)"))
            {
                string type;
                if (!named.TryGetValue(use.Groups[2].Value, out type) || type != use.Groups[1].Value)
                    wrong.Add(use.Groups[2].Value + " as " + use.Groups[1].Value);
            }
            foreach (string button in Found(code, @"\bClick\(""(\w+)"""))
                if (!named.TryGetValue(button, out string type) || type != "Button") wrong.Add(button + " as Button");
            // Resources the code finds by key, the view templates it picks by name, and the brushes
            // it references from code.
            IEnumerable<string> used = Found(code, @"\bBrush\(""(\w+)""\)")
                .Concat(Found(code, @"FindResource\(([^)]*)\)").SelectMany(call => Found(call, @"""(\w+)""")))
                .Concat(Found(code, @"""(\w+Template)"""))
                .Concat(Found(code, @"\bLabel\([^;]*?,\s*[\d.]+\s*,\s*""(\w+)""\)"))
                .Concat(Found(code, @"\bColor\([^;]*?,\s*""(\w+)""\)"));
            wrong.AddRange(used.Where(k => !keys.Contains(k)).Select(k => "resource " + k));
            // A StaticResource that is not defined stops XamlReader.Load.
            foreach (string key in Found(window.ToString(), @"\{StaticResource (\w+)\}"))
                if (!keys.Contains(key)) wrong.Add("static resource " + key);
            Assert.Empty(wrong);
        }

        [Fact]
        public void MenuTemplateAndBrandingResourcesAreThere()
        {
            XDocument window = Embedded("Modern.xaml");
            XElement menu = window.Descendants().Single(e => e.Name.LocalName == "Style" && (string)e.Attribute("TargetType") == "ContextMenu");
            XElement surface = menu.Descendants().Single(e => (string)e.Attribute(X + "Name") == "MenuSurface");
            Assert.Equal("Border", surface.Name.LocalName);
            Assert.Equal("{DynamicResource Surface}", (string)surface.Attribute("Background"));
            Assert.Equal("DrawingImage", Embedded("AppIcon.xaml").Root.Name.LocalName);
            using (Stream icon = Modern.GetManifestResourceStream("App.ico"))
            {
                var header = new byte[4];
                Assert.Equal(4, icon.Read(header, 0, 4));
                Assert.Equal(new byte[] { 0, 0, 1, 0 }, header);
            }
        }
    }
}
