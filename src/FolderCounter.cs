/*
 * Counts files, folders and bytes under one folder for the properties panel, walking with an
 * explicit stack rather than recursion and never entering reparse points. Read fills one
 * FolderTotals, passes throttled snapshots of it to an optional callback and returns it at the
 * end. Cancellation surfaces as OperationCanceledException from the token.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.IO.Compression;
using System.Xml.Schema;
using MessageBox = System.Windows.MessageBox;
using BrushConverter = System.Windows.Media.BrushConverter;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using ComTypes = System.Runtime.InteropServices.ComTypes;
namespace ExplorerColumns {
/// <summary>属性面板用到的即时统计结果。</summary>
internal sealed class FolderTotals {
  internal long Files, Folders, Bytes, Unreadable, Links;
  /// <summary>How often, in milliseconds, FolderCounter.Read reports progress while it counts.</summary>
  internal const int IntervalMs = 350;
  /// <summary>
  /// All fields are longs, so the shallow clone is an independent snapshot the callback can keep
  /// while counting continues.
  /// </summary>
  internal FolderTotals Copy() { return (FolderTotals)MemberwiseClone(); }
  internal bool Partial { get { return Unreadable>0 || Links>0; } }
}

/// <summary>深度优先读取器；链接不会被跟随。</summary>
internal static class FolderCounter {
  internal static FolderTotals Read(string path, System.Threading.CancellationToken token, Action<FolderTotals> progress=null) {
    var totals=new FolderTotals();
    var stack=new Stack<string>(); stack.Push(path);
    var timer=System.Diagnostics.Stopwatch.StartNew();
    while (stack.Count>0) {
      token.ThrowIfCancellationRequested();
      var folder=new System.IO.DirectoryInfo(stack.Pop());
      try {
        if (!folder.Exists) { totals.Unreadable++; continue; }
        // The starting folder is checked too, so a linked root counts one link and nothing below
        // it.
        if ((folder.Attributes & System.IO.FileAttributes.ReparsePoint)!=0) { totals.Links++; continue; }
        foreach (var item in folder.EnumerateFileSystemInfos()) {
          token.ThrowIfCancellationRequested();
          try {
            var attrs=item.Attributes;
            bool directory=(attrs & System.IO.FileAttributes.Directory)!=0;
            if (directory) totals.Folders++; else totals.Files++;
            // A linked entry still counts as a file or folder but is neither entered nor sized.
            if ((attrs & System.IO.FileAttributes.ReparsePoint)!=0) totals.Links++;
            else if (directory) stack.Push(item.FullName);
            else totals.Bytes += ((System.IO.FileInfo)item).Length;
          } catch (Exception ex) {
            // Only I/O, access and security errors become counts; cancellation and anything else
            // propagate. A failure partway through a folder leaves its earlier entries counted.
            if (!IsReadError(ex)) throw;
            totals.Unreadable++;
          }
          if (progress!=null && timer.ElapsedMilliseconds>=FolderTotals.IntervalMs) {
            progress(totals.Copy()); timer.Restart();
          }
        }
      } catch (Exception ex) {
        if (!IsReadError(ex)) throw;
        totals.Unreadable++;
      }
    }
    // Raises a cancel that arrived after the last entry, so a cancelled read never returns totals.
    token.ThrowIfCancellationRequested();
    return totals;
  }

  private static bool IsReadError(Exception ex) {
    return ex is System.IO.IOException || ex is UnauthorizedAccessException ||
      ex is System.Security.SecurityException;
  }
}
}
