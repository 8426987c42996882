extern alias modern;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Xunit;
using OfficePackage = modern::ExplorerColumns.OfficePackage;

namespace ExplorerColumns.Tests
{
    public class OfficePackageTests
    {
        private const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rImage\" Type=\"image\" Target=\"media/image1.png\"/>" +
            "<Relationship Id=\"rUp\" Type=\"part\" Target=\"../x.xml\"/>" +
            "<Relationship Id=\"rLink\" Type=\"link\" Target=\"media/linked.png\" TargetMode=\"External\"/>" +
            "<Relationship Id=\"rHost\" Type=\"part\" Target=\"//other-host/y.xml\"/>" +
            "</Relationships>";

        /// <summary>Writes a package holding the given parts and opens it as the preview does.</summary>
        private static OfficePackage Open(TempFolder temp, Dictionary<string, string> parts)
        {
            string path = Path.Combine(temp.Path, "document.docx");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (KeyValuePair<string, string> part in parts)
                    using (Stream stream = zip.CreateEntry(part.Key).Open())
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(part.Value);
                        stream.Write(bytes, 0, bytes.Length);
                    }
            return OfficePackage.Open(path);
        }

        [Fact]
        public void RelationsResolveInsideThePackageAndDropExternalOrForeignTargets()
        {
            using (var temp = new TempFolder())
            using (OfficePackage package = Open(temp, new Dictionary<string, string>
            {
                ["word/document.xml"] = "<document/>",
                ["word/_rels/document.xml.rels"] = Rels,
            }))
            {
                Assert.Equal(new Dictionary<string, string> { ["rImage"] = "word/media/image1.png", ["rUp"] = "x.xml" },
                    package.Relations("word/document.xml"));
                Assert.Empty(package.Relations("word/styles.xml"));
            }
        }

        [Fact]
        public void PartsAboveTheLimitOrWithADtdAreRefusedAndMissingPartsAreNull()
        {
            using (var temp = new TempFolder())
            using (OfficePackage package = Open(temp, new Dictionary<string, string>
            {
                ["word/document.xml"] = "<document>0123456789</document>",
                ["word/entities.xml"] = "<!DOCTYPE a [<!ENTITY e \"x\">]><a>&e;</a>",
            }))
            {
                Assert.Throws<IOException>(() => package.Bytes("word/document.xml", 10));
                Assert.Equal(31, package.Bytes("word/document.xml", 31).Length);
                Assert.Null(package.Bytes("word/missing.xml", 100));
                Assert.Throws<XmlException>(() => package.Xml("word/entities.xml"));
            }
        }
    }
}
