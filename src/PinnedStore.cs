/*
 * Validates and stores the pinned folder list as an XML file of display-name and path pairs, and
 * wraps a window handle for WinForms dialogs. Normalize and DisplayName are the shared validators:
 * Load applies them to each entry read and Save to each entry written, so one bad entry fails the
 * whole call. Save writes a temporary file and swaps it in, keeping the previous file as .bak.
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
/// <summary>保存固定的完整路径，并在目标丢失时暂时保留条目。</summary>
internal static class PinnedStore {
  internal static string Normalize(string path) {
    if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathRooted(path))
      throw new System.IO.IOException("请选择完整的文件夹路径。");
    // GetFullPath resolves "." and "..", and forward slashes are accepted: "C:/Data/x/../" becomes
    // "C:\Data".
    string full=System.IO.Path.GetFullPath(path.Replace('/', '\\'));
    string root=System.IO.Path.GetPathRoot(full);
    // A single leading backslash or a drive letter with no backslash after it is rooted, yet
    // GetFullPath fills in the current drive or directory and so changes its root.
    if (!string.Equals(root, System.IO.Path.GetPathRoot(path.Replace('/', '\\')), StringComparison.OrdinalIgnoreCase))
      throw new System.IO.IOException("请选择完整的文件夹路径。");
    // A bare root keeps its backslash ("C:\"); every other path loses a trailing one.
    return full.Length<=root.Length ? root : full.TrimEnd('\\');
  }

  internal static string DisplayName(string name) {
    name=(name ?? "").Trim();
    // char.IsControl also rejects newline, tab and the other control characters.
    if (name.Length==0 || name.Length>60 || name.Any(char.IsControl))
      throw new System.IO.IOException("显示名称应为 1 至 60 个字符，不能包含换行。");
    return name;
  }

  internal static List<KeyValuePair<string,string>> Load(string file) {
    // DTDs are refused, nothing external is resolved and reading stops past 1048576 characters.
    using (var reader=System.Xml.XmlReader.Create(file, new System.Xml.XmlReaderSettings {
      DtdProcessing=System.Xml.DtdProcessing.Prohibit,
      XmlResolver=null,
      MaxCharactersInDocument=1048576L
    })) {
      System.Xml.Linq.XDocument document=System.Xml.Linq.XDocument.Load(reader);
      if (document.Root==null || document.Root.Name!="PinnedFolders")
        throw new System.IO.IOException("固定访问配置格式不正确。");
      var items=new List<KeyValuePair<string,string>>();
      var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var element in document.Root.Elements("Folder")) {
        string path=Normalize((string)element.Attribute("Path"));
        string name=DisplayName((string)element.Attribute("Name"));
        // Duplicate paths, compared ignoring case, keep the first name; each pair holds the name
        // as Key and the path as Value.
        if (seen.Add(path)) items.Add(new KeyValuePair<string,string>(name, path));
        // Checked after adding, so the 201st distinct path throws.
        if (items.Count>200) throw new System.IO.IOException("固定访问最多支持 200 个文件夹。");
      }
      return items;
    }
  }

  internal static void Save(string file, IEnumerable<KeyValuePair<string,string>> items) {
    var list=items.ToList();
    if (list.Count>200) throw new System.IO.IOException("固定访问最多支持 200 个文件夹。");
    // XElement enumerates its content when built, so every entry is validated before any file is
    // touched.
    var document=new System.Xml.Linq.XDocument(
      new System.Xml.Linq.XElement("PinnedFolders",
        new System.Xml.Linq.XAttribute("Version", 1),
        list.Select(x => new System.Xml.Linq.XElement("Folder",
          new System.Xml.Linq.XAttribute("Name", DisplayName(x.Key)),
          new System.Xml.Linq.XAttribute("Path", Normalize(x.Value)))))
    );
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
    string temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
    try {
      using (var stream=new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew,
          System.IO.FileAccess.Write, System.IO.FileShare.None)) {
        // UTF-8 without a byte-order mark; CloseOutput false leaves the stream open for
        // Flush(true), which forces the data to disk before the swap.
        using (var writer=System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings {
          Encoding=new System.Text.UTF8Encoding(false), Indent=true, CloseOutput=false
        })) document.Save(writer);
        stream.Flush(true);
      }
      // Either the old or the new file sits at the target name throughout; the finally removes the
      // temporary file whenever a step fails.
      if (System.IO.File.Exists(file)) System.IO.File.Replace(temporary, file, file+".bak");
      else System.IO.File.Move(temporary, file);
    }
    finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
  }
}

/// <summary>把 WPF 窗口句柄作为 WinForms 选择框的所有者。</summary>
internal sealed class PinnedDialogOwner : System.Windows.Forms.IWin32Window {
  private readonly IntPtr handle;
  internal PinnedDialogOwner(IntPtr value) { handle=value; }
  public IntPtr Handle { get { return handle; } }
}
}
