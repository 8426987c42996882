/*
 * Finds and hosts a Windows preview handler for one file inside a WPF layout. NativePreviewHost
 * creates a child window in BuildWindowCore, and after the first Loaded event it queues Initialize
 * on the dispatcher. Initialize creates the handler by CLSID, gives it the file as a stream or a
 * path, attaches it to the child window and reports the outcome through the completed callback.
 * Resizes and focus are passed on to the handler. DestroyWindowCore unloads and releases the
 * handler before destroying the window. Handlers and Available are static helpers that choose
 * which CLSIDs a caller may pass in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace ExplorerColumns;

/// <summary>
/// Site object given to the handler: it supplies no window context and answers every accelerator
/// request with 1 without looking at the message.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class PreviewFrame : IPreviewHandlerFrame
{
    public int GetWindowContext(IntPtr info) => unchecked((int)0x80004001);
    public int TranslateAccelerator(ref MSG message) => 1;
}

/// <summary>Hosts the handler registered by Windows or by the user for the selected file type.</summary>
internal sealed class NativePreviewHost : HwndHost
{
    readonly string path;
    readonly Guid clsid;
    readonly Action<string?> completed;
    IPreviewHandler? handler;
    /// <summary>
    /// Kept so CloseHandler can release it after the handler is unloaded; it stays null when the
    /// handler was initialized with a file path instead.
    /// </summary>
    System.Runtime.InteropServices.ComTypes.IStream? stream;
    PreviewFrame? frame;
    IntPtr child;
    /// <summary>
    /// True only between a successful DoPreview and either a failure or CloseHandler.
    /// </summary>
    internal bool Ready { get; private set; }
    /// <summary>
    /// Loaded can fire more than once, so this flag makes sure Initialize is queued only the first
    /// time.
    /// </summary>
    bool loaded;
    bool disposed;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowEx(int ex, string cls, string text, int style, int x, int y, int width,
        int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr args);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out PreviewRect rect);
    [DllImport("ole32.dll", PreserveSig = false)]
    static extern void CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IPreviewHandler handler);
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateStreamOnFileEx(string path, uint mode, uint attributes,
        [MarshalAs(UnmanagedType.Bool)] bool create, System.Runtime.InteropServices.ComTypes.IStream? reserved,
        out System.Runtime.InteropServices.ComTypes.IStream stream);

    internal NativePreviewHost(string file, Guid id, Action<string?> callback)
    {
        path = file; clsid = id; completed = callback;
        // Initialize is queued instead of called here so the host window can be built first; if
        // child is still zero when it runs, it returns quietly and is never tried again.
        Loaded += (_, _) => { if (!loaded) { loaded = true; Dispatcher.BeginInvoke(new Action(Initialize)); } };
    }

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000;
        // Width and height are clamped to at least 1 because ActualWidth and ActualHeight can be 0
        // before the first layout pass.
        child = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS, 0, 0,
            Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // Win32Exception picks up the error code that SetLastError = true keeps for
        // CreateWindowEx.
        if (child == IntPtr.Zero) throw new Win32Exception();
        return new HandleRef(this, child);
    }

    void Initialize()
    {
        if (disposed || child == IntPtr.Zero) return;
        try
        {
            var id = clsid; var iid = typeof(IPreviewHandler).GUID;
            CoCreateInstance(ref id, IntPtr.Zero, 4, ref iid, out handler!);
            frame = new PreviewFrame();
            if (handler is IObjectWithSite site) site.SetSite(frame);
            // Stream initialization is tried first, and the file-path interface is only the
            // fallback; the stream is stored in a field because the handler may keep reading from
            // it.
            if (handler is IInitializeWithStream streamHandler)
            {
                SHCreateStreamOnFileEx(path, 0x40, 0, false, null, out stream);
                streamHandler.Initialize(stream, 0);
            }
            else if (handler is IInitializeWithFile fileHandler) fileHandler.Initialize(path, 0);
            else throw new NotSupportedException("此系统预览器不支持文件或流初始化。");
            // The handler fills the child's full client area, and OnWindowPositionChanged keeps
            // that rectangle current.
            GetClientRect(child, out var rect);
            handler!.SetWindow(child, ref rect);
            handler.DoPreview();
            Ready = true;
            completed(null);
        }
        catch (Exception ex)
        {
            Ready = false;
            completed("系统预览器暂不可用：" + ex.Message);
        }
    }

    protected override void OnWindowPositionChanged(Rect position)
    {
        base.OnWindowPositionChanged(position);
        if (handler != null && !disposed)
        {
            // A COMException from a handler that cannot resize is ignored, so layout carries on.
            try { GetClientRect(child, out var rect); handler.SetRect(ref rect); }
            catch (COMException) { }
        }
    }

    protected override bool TabIntoCore(TraversalRequest request)
    {
        if (handler != null)
        {
            // Focus moves into the handler only if it accepts SetFocus; otherwise false lets WPF
            // move on to the next element.
            try { handler.SetFocus(); return true; }
            catch (COMException) { }
        }
        return false;
    }

    protected override void DestroyWindowCore(HandleRef window)
    {
        // The handler is unloaded while its parent window still exists, and the window is
        // destroyed afterwards.
        CloseHandler();
        if (window.Handle != IntPtr.Zero) DestroyWindow(window.Handle);
        child = IntPtr.Zero;
    }

    void CloseHandler()
    {
        // The disposed flag makes the teardown run only once, and it also stops later resize
        // events and any Initialize still waiting in the queue.
        if (disposed) return;
        disposed = true;
        Ready = false;
        if (handler != null)
        {
            try { handler.Unload(); } catch (COMException) { }
            try { if (handler is IObjectWithSite site) site.SetSite(null); } catch (COMException) { }
            ShellApi.Release(handler); handler = null;
        }
        ShellApi.Release(stream); stream = null; frame = null;
    }

    /// <summary>
    /// Gathers candidate CLSIDs in priority order: the extension's own shellex entry, then the
    /// entry of its default ProgID, then the entry of the user's chosen ProgID, then two fixed ids
    /// for .pdf. Values that are duplicates, not GUIDs, or fail Available are skipped.
    /// </summary>
    internal static List<Guid> Handlers(string extension)
    {
        var ids = new List<Guid>();
        void Add(string? value)
        {
            if (value != null && Guid.TryParse(value, out var id) && !ids.Contains(id) && Available(id)) ids.Add(id);
        }
        try
        {
            using var extKey = Registry.ClassesRoot.OpenSubKey(extension);
            if (extKey != null)
            {
                using var direct = extKey.OpenSubKey(@"shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f}");
                if (direct != null) Add(direct.GetValue("") as string);
                if (extKey.GetValue("") is string progId)
                {
                    using var programKey = Registry.ClassesRoot.OpenSubKey(progId + @"\shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f}");
                    if (programKey != null) Add(programKey.GetValue("") as string);
                }
            }
            using var user = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\UserChoice");
            if (user != null && user.GetValue("ProgId") is string userProgId)
            {
                using var key = Registry.ClassesRoot.OpenSubKey(userProgId + @"\shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f}");
                if (key != null) Add(key.GetValue("") as string);
            }
        }
        catch (System.Security.SecurityException) { }
        if (extension == ".pdf")
        {
            Add("{3A84F9C2-6164-485C-A7D9-4B27F8AC009E}");
            Add("{DC6EFB56-9CFA-464D-8880-44885D7DC193}");
        }
        return ids;
    }

    /// <summary>
    /// A CLSID counts as usable when it has a LocalServer32 key, or when it has a non-empty AppID
    /// and an InprocServer32 path that exists on disk.
    /// </summary>
    static bool Available(Guid id)
    {
        try
        {
            using var itemKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + id.ToString("B"));
            if (itemKey == null) return false;
            using var server = itemKey.OpenSubKey("LocalServer32");
            if (server != null) return true;
            if (string.IsNullOrEmpty(itemKey.GetValue("AppID") as string)) return false;
            using var inproc = itemKey.OpenSubKey("InprocServer32");
            var dllPath = inproc?.GetValue("") as string;
            // The path is stripped of quotes and its environment variables are expanded, so a
            // value such as "%SystemRoot%\x.dll" is checked as a real file path; any error counts
            // as unavailable.
            return dllPath != null && File.Exists(Environment.ExpandEnvironmentVariables(dllPath.Trim('"')));
        }
        catch { return false; }
    }
}
