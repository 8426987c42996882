/*
 * Decides and checks external drag-and-drop onto a folder, and defines the two WPF adorners the
 * file list draws. Normalize reduces a dropped path set to its topmost distinct entries. Effect
 * picks copy, move or none from the modifier keys and path roots while a drag hovers. Validate
 * re-checks the sources against the disk just before the drop, resolving links through the two
 * kernel32 imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO.Compression;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using MessageBox = System.Windows.MessageBox;
using BrushConverter = System.Windows.Media.BrushConverter;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DragDropEffects = System.Windows.DragDropEffects;
using ComTypes = System.Runtime.InteropServices.ComTypes;
namespace ExplorerColumns {
/// <summary>外部拖放的规则；不依赖 UI，可直接针对真实目录测试。</summary>
internal static class FileDropRules {
  [DllImport("kernel32.dll", EntryPoint="CreateFile", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path, uint access, uint share,
    IntPtr security, uint creation, uint flags, IntPtr template);
  [DllImport("kernel32.dll", EntryPoint="GetFinalPathNameByHandle", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file,
    System.Text.StringBuilder path, uint length, uint flags);

  /// <summary>
  /// Both sides are trimmed, so "C:\a\" equals "c:\A"; a null on either side never matches.
  /// </summary>
  private static bool SamePath(string a, string b) {
    return a!=null && b!=null && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// The backslash added after the trimmed folder stops "C:\ab" counting as inside "C:\a"; a path
  /// equal to the folder is not inside it.
  /// </summary>
  private static bool Inside(string path, string folder) {
    return path.StartsWith(folder.TrimEnd('\\')+"\\", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Sorting by length puts parents first, so each path is checked only against those already kept:
  /// {"C:\a\b", "c:\A", "C:\a"} becomes {"c:\A"}, the first spelling seen. An unrooted path makes
  /// PinnedStore.Normalize throw.
  /// </summary>
  internal static string[] Normalize(IEnumerable<string> paths) {
    var result=new List<string>();
    foreach (string path in paths.Select(PinnedStore.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p.Length))
      if (!result.Any(parent => Inside(path, parent))) result.Add(path);
    return result.ToArray();
  }

  /// <summary>
  /// Ctrl forces copy, Shift forces move, and both together or Alt refuse. With no key, the effect
  /// is move when every source shares the target's path root, so C:\x\f.txt onto D:\y copies. An
  /// explicitly chosen effect the source disallows gives None rather than a substitute.
  /// </summary>
  internal static DragDropEffects Effect(string[] paths, string target, DragDropKeyStates keys, DragDropEffects allowed) {
    if (paths.Length==0 || target==null || paths.Any(p => SamePath(p, target) || Inside(target, p)))
      return DragDropEffects.None;
    bool copy=(keys & DragDropKeyStates.ControlKey)!=0;
    bool move=(keys & DragDropKeyStates.ShiftKey)!=0;
    if (copy && move || (keys & DragDropKeyStates.AltKey)!=0)
      return DragDropEffects.None;
    DragDropEffects effect=copy ? DragDropEffects.Copy :
      move ? DragDropEffects.Move :
      paths.All(p => SamePath(Path.GetPathRoot(p), Path.GetPathRoot(target))) ? DragDropEffects.Move : DragDropEffects.Copy;
    if ((allowed & effect)==0) {
      if (copy || move) return DragDropEffects.None;
      effect=(allowed & DragDropEffects.Copy)!=0 ? DragDropEffects.Copy : DragDropEffects.None;
    }
    // Moving items into the folder that already holds all of them would change nothing.
    if (effect==DragDropEffects.Move && paths.All(p => SamePath(Path.GetDirectoryName(p), target)))
      return DragDropEffects.None;
    return effect;
  }

  private static string PhysicalPath(string path) {
    // 7 shares read, write and delete, 3 is OPEN_EXISTING, and 0x02000000 is
    // FILE_FLAG_BACKUP_SEMANTICS, which lets a directory be opened; flags 0 later asks for the
    // normalized name with links resolved.
    using (var handle=CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero)) {
      if (handle.IsInvalid) throw new IOException("无法访问拖动路径："+path);
      var sb=new System.Text.StringBuilder(32768);
      uint n=GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, 0);
      // A return at or above the capacity is the size that was needed, meaning the path did not
      // fit.
      if (n==0 || n>=sb.Capacity) throw new IOException("无法确认拖动路径："+path);
      string value=sb.ToString();
      // Strips the extended-length prefix so results compare with ordinary paths:
      // \\?\UNC\server\share becomes \\server\share, and \\?\C:\x becomes C:\x.
      if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\"+value.Substring(8);
      return value.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) ? value.Substring(4) : value;
    }
  }

  internal static void Validate(string[] paths, string target) {
    if (!System.IO.Directory.Exists(target)) throw new System.IO.DirectoryNotFoundException("目标文件夹不存在或暂时无法访问。");
    string physicalTarget=PhysicalPath(target);
    foreach (string path in paths) {
      if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
        throw new System.IO.FileNotFoundException("拖动的项目已经不存在："+path);
      // 符号链接文件夹可能逃离其在列表中的路径；只检查链接名称会误判。
      string physicalSource=PhysicalPath(path);
      // Only folder sources can contain the target, so files are checked for equality alone.
      if (SamePath(physicalSource, physicalTarget) ||
          (System.IO.Directory.Exists(path) && Inside(physicalTarget, physicalSource)))
        throw new System.IO.IOException("不能把文件夹放入自身或它的子文件夹（包括链接指向的位置）。");
    }
  }
}

/// <summary>文件列表的资源管理器式目标文件夹强调框。</summary>
internal sealed class FileDropHighlight : Adorner {
  private readonly Brush fill;
  private readonly Pen outline;
  internal FileDropHighlight(UIElement target, Brush color) : base(target) {
    IsHitTestVisible=false;
    // The clone is unfrozen, so lowering its opacity neither throws on a frozen brush nor alters
    // the caller's brush; the outline keeps full opacity.
    fill=color.Clone();
    fill.Opacity=0.12;
    outline=new Pen(color, 1);
  }
  protected override void OnRender(DrawingContext dc) {
    // The 1-pixel inset keeps the outline inside the element, and Math.Max keeps the size
    // non-negative, as Rect requires, when the element is under 2 pixels.
    dc.DrawRoundedRectangle(fill, outline,
      new Rect(1, 1, Math.Max(0, AdornedElement.RenderSize.Width-2), Math.Max(0, AdornedElement.RenderSize.Height-2)),
      4, 4);
  }
}

/// <summary>透明的列表内选择框，不会遮盖项目仍让列表自己处理鼠标。</summary>
internal sealed class SelectionRectangle : Adorner {
  internal Rect Bounds;
  private readonly Brush stroke, fill;
  internal SelectionRectangle(UIElement target, Brush accent) : base(target) {
    IsHitTestVisible=false;
    stroke=accent;
    fill=accent.Clone();
    fill.Opacity=0.16;
  }
  protected override void OnRender(DrawingContext drawing) {
    // Clipping to the element's size keeps a drag past the edge from drawing outside the list; Pop
    // removes exactly this clip.
    drawing.PushClip(new RectangleGeometry(new Rect(AdornedElement.RenderSize)));
    drawing.DrawRectangle(fill, new Pen(stroke, 1), Bounds);
    drawing.Pop();
  }
}
}
