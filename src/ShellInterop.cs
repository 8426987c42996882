/*
 * Declares the COM shell interfaces and Win32 calls used for folder context menus, handler
 * initialization and preview handlers. Each interface is bound by its GUID, and its methods map to
 * vtable slots in declared order, so members must keep the native order. Members marked
 * PreserveSig return the HRESULT as an int; the others throw a COMException on a failing HRESULT.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.IO.Compression;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using MessageBox = System.Windows.MessageBox;
using BrushConverter = System.Windows.Media.BrushConverter;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using ComTypes = System.Runtime.InteropServices.ComTypes;
namespace ExplorerColumns {
/// <summary>最小 Shell 互操作类型；COM 对象的生命期仍由调用者负责。</summary>
[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellFolder {
  void ParseDisplayName(IntPtr hwnd, IntPtr bind,
    [MarshalAs(UnmanagedType.LPWStr)] string name, ref uint eaten, out IntPtr pidl, ref uint attributes);
  void EnumObjects(IntPtr hwnd, uint flags, out IntPtr enumerator);
  void BindToObject(IntPtr pidl, IntPtr bind, ref Guid iid,
    [MarshalAs(UnmanagedType.Interface)] out IShellFolder folder);
  void BindToStorage(IntPtr pidl, IntPtr bind, ref Guid iid, out IntPtr obj);
  [PreserveSig] int CompareIDs(IntPtr param, IntPtr a, IntPtr b);
  /// <summary>
  /// The out parameter is typed IContextMenu, so the iid passed must name an interface with that
  /// vtable layout; the same holds for GetUIObjectOf.
  /// </summary>
  void CreateViewObject(IntPtr hwnd, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IContextMenu menu);
  void GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] pidls, ref uint attributes);
  void GetUIObjectOf(IntPtr hwnd, uint count,
    [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] IntPtr[] pidls, ref Guid iid,
    IntPtr reserved, [MarshalAs(UnmanagedType.Interface)] out IContextMenu menu);
  /// <summary>
  /// strret points to a caller-allocated STRRET that receives the name.
  /// </summary>
  void GetDisplayNameOf(IntPtr pidl, uint flags, IntPtr strret);
  void SetNameOf(IntPtr hwnd, IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, out IntPtr renamed);
}

/// <summary>直接声明的 COM 上下文菜单接口。</summary>
[ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IContextMenu {
  [PreserveSig] int QueryContextMenu(IntPtr menu, uint position, uint first, uint last, uint flags);
  void InvokeCommand(ref ShellApi.InvokeInfo info);
  [PreserveSig] int GetCommandString(UIntPtr id, uint flags, IntPtr reserved,
    [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder value, uint length);
}

/// <summary>
/// Each later context-menu interface repeats the earlier methods first, because a ComImport
/// interface's vtable comes only from the members it declares itself.
/// </summary>
[ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IContextMenu2 {
  [PreserveSig] int QueryContextMenu(IntPtr menu, uint position, uint first, uint last, uint flags);
  void InvokeCommand(ref ShellApi.InvokeInfo info);
  [PreserveSig] int GetCommandString(UIntPtr id, uint flags, IntPtr reserved,
    [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder value, uint length);
  /// <summary>
  /// Forwards window messages received by the menu's owner to the handler.
  /// </summary>
  [PreserveSig] int HandleMenuMsg(uint message, IntPtr w, IntPtr l);
}

[ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IContextMenu3 {
  [PreserveSig] int QueryContextMenu(IntPtr menu, uint position, uint first, uint last, uint flags);
  void InvokeCommand(ref ShellApi.InvokeInfo info);
  [PreserveSig] int GetCommandString(UIntPtr id, uint flags, IntPtr reserved,
    [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder value, uint length);
  [PreserveSig] int HandleMenuMsg(uint message, IntPtr w, IntPtr l);
  /// <summary>
  /// As HandleMenuMsg, but also returns an LRESULT through result.
  /// </summary>
  [PreserveSig] int HandleMenuMsg2(uint message, IntPtr w, IntPtr l, out IntPtr result);
}

[ComImport, Guid("B7D14566-0509-4CCE-A71F-0A554233BD9B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithFile {
  void Initialize([MarshalAs(UnmanagedType.LPWStr)] string path, uint mode);
}

[ComImport, Guid("B824B49D-22AC-4161-AC8A-9916E8FA3F7F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithStream {
  void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, uint mode);
}

[ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IObjectWithSite {
  void SetSite([MarshalAs(UnmanagedType.IUnknown)] object site);
  void GetSite(ref Guid iid, out IntPtr site);
}

/// <summary>
/// Field order matches the Win32 RECT that preview handlers receive.
/// </summary>
internal struct PreviewRect {
  internal int Left, Top, Right, Bottom;
}

[ComImport, Guid("8895B1C6-B41F-4C1C-A562-0D564250836F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPreviewHandler {
  void SetWindow(IntPtr hwnd, ref PreviewRect rect);
  void SetRect(ref PreviewRect rect);
  void DoPreview();
  void Unload();
  void SetFocus();
  void QueryFocus(out IntPtr hwnd);
  [PreserveSig] int TranslateAccelerator(ref System.Windows.Interop.MSG message);
}

/// <summary>
/// Public and ComVisible so a managed class can implement it and be passed to native code as a
/// preview handler's frame.
/// </summary>
[ComVisible(true), Guid("FEC87AAF-35F9-447A-ADB7-20234491401A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandlerFrame {
  [PreserveSig] int GetWindowContext(IntPtr info);
  [PreserveSig] int TranslateAccelerator(ref System.Windows.Interop.MSG message);
}

internal static class Native {
  [DllImport("user32.dll", CharSet=CharSet.Unicode)]
  internal static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, string text);
  /// <summary>
  /// Sequential Unicode layout matching SHFILEOPSTRUCTW: flags is a 16-bit WORD, aborted a 4-byte
  /// BOOL, and from and to go as wide-string pointers, read by the shell as double-null-terminated
  /// lists.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  internal struct FileOp {
    public IntPtr hwnd; public uint operation; public string from, to; public ushort flags;
    [MarshalAs(UnmanagedType.Bool)] public bool aborted;
    public IntPtr mappings; public string title;
  }
  [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
  internal static extern int SHFileOperation(ref FileOp op);
  /// <summary>
  /// Same layout as PreviewRect, for plain Win32 calls.
  /// </summary>
  internal struct RECT { public int Left, Top, Right, Bottom; }
}
}
