/*
 * Builds and shows the Windows shell context menu for a set of files, or for the background of a
 * folder. ShellMenu turns each path into an item id list and binds it to its parent folder. It
 * then gets an IContextMenu, either for the selected items or as the folder's view object, and
 * fills a popup menu from it. In the background case, three app commands and a separator are added
 * at the top. Show tracks the popup with a hook that passes menu messages to the shell extension,
 * hands the chosen verb to an optional callback, and otherwise invokes the command. Dispose frees
 * the menu, the COM objects and the id lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace ExplorerColumns;

internal static class ShellApi
{
    /// <summary>
    /// Used as the interface id when binding to the parent or child folder.
    /// </summary>
    internal static readonly Guid FolderId = new("000214E6-0000-0000-C000-000000000046");
    /// <summary>
    /// Used as the interface id when asking for the context menu object.
    /// </summary>
    internal static readonly Guid ContextId = new("000214E4-0000-0000-C000-000000000046");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    internal static extern void SHParseDisplayName(string name, IntPtr bind, out IntPtr pidl, uint attributes, out uint result);
    [DllImport("shell32.dll", PreserveSig = false)]
    internal static extern void SHBindToParent(IntPtr pidl, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellFolder folder, out IntPtr child);
    [DllImport("user32.dll")] internal static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll")] internal static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")]
    internal static extern uint TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr owner, IntPtr args);
    [DllImport("user32.dll")] internal static extern int GetMenuItemCount(IntPtr menu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetMenuString(IntPtr menu, uint position, StringBuilder text, int max, uint flags);
    [DllImport("user32.dll")] internal static extern IntPtr GetSubMenu(IntPtr menu, int position);
    [DllImport("user32.dll")] internal static extern uint GetMenuItemID(IntPtr menu, int position);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool InsertMenu(IntPtr menu, uint position, uint flags, UIntPtr id, string? text);

    /// <summary>
    /// Objects that are not COM wrappers, and null, are ignored, so any field can be passed without
    /// checking first.
    /// </summary>
    internal static void Release(object? obj)
    {
        if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
    }

    /// <summary>
    /// Sequential layout with ANSI and wide string pairs; the native side reads fields by position,
    /// so their order and Size must match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct InvokeInfo
    {
        internal int Size;
        internal uint Mask;
        internal IntPtr Owner;
        internal IntPtr Verb;
        [MarshalAs(UnmanagedType.LPStr)] internal string? Parameters;
        [MarshalAs(UnmanagedType.LPStr)] internal string? Directory;
        internal int Show;
        internal uint HotKey;
        internal IntPtr Icon;
        [MarshalAs(UnmanagedType.LPStr)] internal string? Title;
        internal IntPtr VerbW;
        [MarshalAs(UnmanagedType.LPWStr)] internal string? ParametersW;
        [MarshalAs(UnmanagedType.LPWStr)] internal string? DirectoryW;
        [MarshalAs(UnmanagedType.LPWStr)] internal string? TitleW;
        internal Point Position;
    }
    internal struct Point { internal int X; internal int Y; }
}

internal sealed class ShellMenu : IDisposable
{
    /// <summary>
    /// Owns every parsed id list; the child ids returned by SHBindToParent point inside these, so
    /// only these are freed.
    /// </summary>
    readonly List<IntPtr> pidls = new();
    IShellFolder? parent;
    IShellFolder? folder;
    IContextMenu? context;
    IContextMenu2? context2;
    IContextMenu3? context3;
    IntPtr popup;
    internal readonly string DirectoryPath;

    internal ShellMenu(IntPtr hwnd, string directory, string[] paths, bool extended, bool canPaste = false)
    {
        DirectoryPath = directory;
        try
        {
            var children = new List<IntPtr>();
            var iid = ShellApi.FolderId;
            // With no paths, the directory itself is parsed so that its parent can bind to it as a
            // folder.
            foreach (var path in paths.Length == 0 ? new[] { directory } : paths)
            {
                ShellApi.SHParseDisplayName(path, IntPtr.Zero, out var pidl, 0, out _);
                pidls.Add(pidl);
                ShellApi.SHBindToParent(pidl, ref iid, out var shellParent, out var child);
                // Only the first parent is kept, and the other parents are released; every child
                // id is then resolved against that first folder.
                if (parent == null) parent = shellParent;
                else ShellApi.Release(shellParent);
                children.Add(child);
            }
            if (paths.Length == 0)
            {
                // Background menu: the directory is bound as a folder, and its view object
                // supplies the context menu.
                parent!.BindToObject(children[0], IntPtr.Zero, ref iid, out folder!);
                var contextId = ShellApi.ContextId;
                folder.CreateViewObject(hwnd, ref contextId, out context!);
            }
            else
            {
                var contextId = ShellApi.ContextId;
                parent!.GetUIObjectOf(hwnd, (uint)children.Count, children.ToArray(), ref contextId, IntPtr.Zero, out context!);
            }
            context3 = context as IContextMenu3;
            context2 = context as IContextMenu2;
            popup = ShellApi.CreatePopupMenu(); if (popup == IntPtr.Zero) throw new InvalidOperationException("无法创建 Windows 菜单。");
            // Shell commands get ids from 1 up to 0x7FFF (32767), so the app ids 32769 to 32771
            // cannot clash with them; the extended flag adds the extra bit to the request.
            Marshal.ThrowExceptionForHR(context.QueryContextMenu(popup, 0, 1, 0x7FFF, (uint)(0x10 | (extended ? 0x100 : 0))));
            if (paths.Length == 0)
            {
                ShellApi.InsertMenu(popup, 0, 0x400, new UIntPtr(32769), "刷新(&E)");
                ShellApi.InsertMenu(popup, 1, 0x400, new UIntPtr(32770), "新建文件夹(&F)");
                // The extra flag bit is set only when canPaste is false.
                ShellApi.InsertMenu(popup, 2, (uint)(0x400 | (canPaste ? 0 : 1)), new UIntPtr(32771), "粘贴(&P)");
                ShellApi.InsertMenu(popup, 3, 0xC00, UIntPtr.Zero, null);
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// App ids map to fixed app.* names. Shell ids are turned back into offsets by subtracting 1,
    /// because QueryContextMenu started at 1; for example, command 5 asks for offset 4. A failed
    /// lookup gives an empty string.
    /// </summary>
    internal string Verb(uint id)
    {
        if (id == 32769) return "app.refresh";
        if (id == 32770) return "app.newfolder";
        if (id == 32771) return "app.paste";
        var builder = new StringBuilder(512);
        var result = context!.GetCommandString(new UIntPtr(id - 1), 4, IntPtr.Zero, builder, (uint)builder.Capacity);
        return result < 0 ? "" : builder.ToString();
    }

    internal bool Show(HwndSource source, int x, int y, Func<string, bool>? handle)
    {
        // The hook is active only while the menu is tracked, and finally removes it even if
        // invoking throws.
        var hook = new HwndSourceHook(Hook); source.AddHook(hook);
        try
        {
            const uint TPM_LEFTBUTTON = 0x0000, TPM_RIGHTBUTTON = 0x0002, TPM_RETURNCMD = 0x0100;
            const uint CMIC_MASK_UNICODE = 0x4000, CMIC_MASK_PTINVOKE = 0x20000000;

            var command = ShellApi.TrackPopupMenuEx(popup, TPM_LEFTBUTTON | TPM_RIGHTBUTTON | TPM_RETURNCMD,
                x, y, source.Handle, IntPtr.Zero);
            // The return-command flag makes TrackPopupMenuEx return the chosen id, and 0 means
            // nothing was chosen.
            if (command == 0) return false;
            var verb = Verb(command);
            // The callback can take over any verb, including the app.* ones, by returning true;
            // otherwise the shell runs the command.
            if (handle?.Invoke(verb) == true) return true;
            var invoke = new ShellApi.InvokeInfo
            {
                Size = Marshal.SizeOf(typeof(ShellApi.InvokeInfo)),
                Mask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE,
                Owner = source.Handle,
                Verb = new IntPtr(command - 1L),
                VerbW = new IntPtr(command - 1L),
                Directory = DirectoryPath,
                DirectoryW = DirectoryPath,
                Show = 1,
                Position = new ShellApi.Point { X = x, Y = y }
            };
            context!.InvokeCommand(ref invoke);
            return true;
        }
        finally { source.RemoveHook(hook); }
    }

    /// <summary>
    /// The listed menu messages go to IContextMenu3 first, then to IContextMenu2; the first one
    /// that returns a non-negative result marks the message handled.
    /// </summary>
    IntPtr Hook(IntPtr hwnd, int message, IntPtr w, IntPtr l, ref bool handled)
    {
        if (message is 0x0117 or 0x002B or 0x002C or 0x0120)
        {
            try
            {
                if (context3 != null && context3.HandleMenuMsg2((uint)message, w, l, out var result) >= 0)
                {
                    handled = true;
                    return result;
                }
                if (context2 != null && context2.HandleMenuMsg((uint)message, w, l) >= 0)
                {
                    handled = true;
                    return IntPtr.Zero;
                }
            }
            catch (COMException) { }
        }
        return IntPtr.Zero;
    }

    internal List<string> Inspect()
    {
        var result = new List<string>();
        for (int index = 0; index < ShellApi.GetMenuItemCount(popup); index++)
        {
            var label = new StringBuilder(512);
            ShellApi.GetMenuString(popup, (uint)index, label, label.Capacity, 0x400);
            var id = ShellApi.GetMenuItemID(popup, index);
            // Ids from 1 to 32771 are looked up through Verb; every other id, including 0, is
            // shown as submenu.
            result.Add($"{label} | {(id > 0 && id <= 32771 ? Verb(id) : "submenu")}");
        }
        return result;
    }

    /// <summary>
    /// Every field is reset after release, so a second call finds nothing left to free.
    /// </summary>
    public void Dispose()
    {
        if (popup != IntPtr.Zero) ShellApi.DestroyMenu(popup);
        popup = IntPtr.Zero;
        context2 = null;
        context3 = null;
        ShellApi.Release(context); context = null;
        ShellApi.Release(folder); folder = null;
        ShellApi.Release(parent); parent = null;
        foreach (var pidl in pidls) Marshal.FreeCoTaskMem(pidl);
        pidls.Clear();
    }
}
