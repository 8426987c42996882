/*
 * Reads and writes the icon key chosen for each pinned folder as XML entries mapping a normalized
 * path to a key name. Load returns a case-insensitive dictionary, and Save writes the same format
 * through a temporary file swapped in with File.Replace, as PinnedStore.Save does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.IO.Compression;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using MessageBox = System.Windows.MessageBox;
using BrushConverter = System.Windows.Media.BrushConverter;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using ComTypes = System.Runtime.InteropServices.ComTypes;
namespace ExplorerColumns {
/// <summary>固定目录的图标映射，保存路径和键名而不保存 Segoe 字符。</summary>
internal static class PlaceIconStore {
  internal static Dictionary<string,string> Load(string file) {
    var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    using (var reader=System.Xml.XmlReader.Create(file, new System.Xml.XmlReaderSettings {
      DtdProcessing=System.Xml.DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=1048576L
    })) {
      System.Xml.Linq.XDocument document=System.Xml.Linq.XDocument.Load(reader);
      if (document.Root==null || document.Root.Name!="PlaceIcons")
        throw new System.IO.IOException("图标配置格式不正确。");
      foreach (var element in document.Root.Elements("Icon")) {
        string key=(string)element.Attribute("Key");
        // A blank key or one over 80 characters is skipped silently, whereas a bad Path throws and
        // fails the whole load; a later entry for the same path overwrites an earlier one.
        if (!string.IsNullOrWhiteSpace(key) && key.Length<=80)
          result[PinnedStore.Normalize((string)element.Attribute("Path"))]=key;
      }
    }
    return result;
  }

  internal static void Save(string file, Dictionary<string,string> entries) {
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
    string temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
    // Paths are normalized while the document is built, before the try, so an invalid one throws
    // without creating any file; the keys themselves are written unchecked.
    var document=new System.Xml.Linq.XDocument(
      new System.Xml.Linq.XElement("PlaceIcons",
        new System.Xml.Linq.XAttribute("Version", 1),
        entries.Select(p => new System.Xml.Linq.XElement("Icon",
          new System.Xml.Linq.XAttribute("Path", PinnedStore.Normalize(p.Key)),
          new System.Xml.Linq.XAttribute("Key", p.Value))))
    );
    try {
      using (var stream=new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew,
          System.IO.FileAccess.Write, System.IO.FileShare.None)) {
        using (var writer=System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings {
          Encoding=new System.Text.UTF8Encoding(false), Indent=true, CloseOutput=false
        })) document.Save(writer);
        stream.Flush(true);
      }
      // The old file survives as .bak; the finally deletes the temporary file only when the swap
      // did not consume it.
      if (System.IO.File.Exists(file)) System.IO.File.Replace(temporary, file, file+".bak");
      else System.IO.File.Move(temporary, file);
    } finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
  }
}
}
