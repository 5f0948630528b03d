/*
 * Lets a native X11 window accept file drags through the XDND protocol, calling libX11 and libc
 * via P/Invoke. TryStart opens a private display connection and creates a hidden 1x1 helper
 * window. It marks both the helper and the app window XdndAware, with XdndProxy sending drag
 * sources to the helper, and then starts the worker thread. Run drains X events and passes XDND
 * client messages to HandleClientMessage, which tracks the current source, answers positions with
 * XdndStatus and requests text/uri-list on drop. The SelectionNotify reply goes to FinishDrop,
 * which parses the list, sends XdndFinished and passes local paths to the callback.
 */
using System.Runtime.InteropServices;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Native Linux X11 XDND target. It deliberately uses only libc and libX11, loaded at runtime:
/// no shell tools, package managers or build-time GTK/Xlib dependency. Events are handled on one dedicated
/// worker thread with its own display connection; X11 display connections are not thread safe. It is only
/// started on Linux.
/// </summary>
internal sealed partial class LinuxXdndDropTarget : IDisposable
{
    /// <summary>
    /// X11 event type codes compared against XEvent.Type; XaWindow is the predefined WINDOW atom
    /// used as the XdndProxy property type.
    /// </summary>
    private const int ClientMessage = 33, SelectionNotify = 31;
    private const long XaAtom = 4, XaWindow = 33;
    /// <summary>
    /// Hand-laid view of the Xlib XEvent union for 64-bit builds, matching the 192-byte union size.
    /// Offsets 32 to 88 follow XClientMessageEvent (window, message_type, format, data.l[0..4]).
    /// SelProperty overlays L0 because XSelectionEvent keeps its property field at offset 56. These
    /// offsets are the reason TryStart refuses anything but 8-byte pointers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(32)] public nuint Window;
        [FieldOffset(40)] public nuint MessageType;
        [FieldOffset(48)] public int Format;
        [FieldOffset(56)] public long L0;
        [FieldOffset(64)] public long L1;
        [FieldOffset(72)] public long L2;
        [FieldOffset(80)] public long L3;
        [FieldOffset(88)] public long L4;
        [FieldOffset(56)] public nuint SelProperty;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct XErrorEvent { public int Type; public nint Display; public nuint ResourceId; public nuint Serial; public byte ErrorCode; public byte RequestCode; public byte MinorCode; }
    private unsafe delegate int XErrorHandler(nint display, XErrorEvent* error);
    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")] private static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")] private static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")] private static extern nuint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6", EntryPoint = "XCreateSimpleWindow")] private static extern nuint XCreateSimpleWindow(nint display, nuint parent, int x, int y, uint width, uint height, uint border, nuint borderColor, nuint background);
    [DllImport("libX11.so.6", EntryPoint = "XDestroyWindow")] private static extern int XDestroyWindow(nint display, nuint window);
    [DllImport("libX11.so.6", EntryPoint = "XInternAtom")] private static extern nuint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6", EntryPoint = "XChangeProperty")] private static extern int XChangeProperty(nint display, nuint window, nuint property, nuint type, int format, int mode, nint data, int count);
    [DllImport("libX11.so.6", EntryPoint = "XGetWindowProperty")] private static extern int XGetWindowProperty(nint display, nuint window, nuint property, long offset, long length, bool delete, nuint reqType, out nuint actualType, out int actualFormat, out nuint count, out nuint bytesAfter, out nint data);
    [DllImport("libX11.so.6", EntryPoint = "XFree")] private static extern int XFree(nint data);
    [DllImport("libX11.so.6", EntryPoint = "XSync")] private static extern int XSync(nint display, bool discard);
    [DllImport("libX11.so.6", EntryPoint = "XFlush")] private static extern int XFlush(nint display);
    [DllImport("libX11.so.6", EntryPoint = "XPending")] private static extern int XPending(nint display);
    [DllImport("libX11.so.6", EntryPoint = "XNextEvent")] private static extern int XNextEvent(nint display, out XEvent ev);
    [DllImport("libX11.so.6", EntryPoint = "XConnectionNumber")] private static extern int XConnectionNumber(nint display);
    [DllImport("libX11.so.6", EntryPoint = "XSendEvent")] private static extern int XSendEvent(nint display, nuint window, bool propagate, long mask, ref XEvent ev);
    [DllImport("libX11.so.6", EntryPoint = "XConvertSelection")] private static extern int XConvertSelection(nint display, nuint selection, nuint target, nuint property, nuint requestor, nuint time);
    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")] private static extern nint XSetErrorHandlerRaw(XErrorHandler handler);
    [DllImport("libc", EntryPoint = "poll")] private static extern int poll(ref PollFd fds, ulong count, int timeoutMs);

    /// <summary>
    /// The host application's X window, converted from the xid passed to TryStart; it is only
    /// labelled with properties and never read from.
    /// </summary>
    private readonly nuint _app;
    private readonly Func<int, int, bool> _canAcceptAt;
    private readonly Action<IReadOnlyList<(string Path, string DisplayName)>> _onFiles;
    private readonly Action<bool> _onHover;
    private readonly Thread _thread;
    /// <summary>
    /// Set from Dispose on another thread and read by the worker loop, hence volatile.
    /// </summary>
    private volatile bool _stop, _accepting;
    private bool _disposed;
    private nint _display;
    /// <summary>
    /// Interned atoms, filled once in Open before the worker starts; _prop is the property on the
    /// helper window that receives the converted selection.
    /// </summary>
    private nuint _helper, _aware, _proxy, _enter, _position, _status, _leave, _drop, _finished, _typeList, _selection, _uriList, _copy, _incr, _prop;
    /// <summary>
    /// Current drag source window and the window the XdndEnter was addressed to; _source is 0
    /// between drags, which makes Send a no-op.
    /// </summary>
    private nuint _source, _target;
    private bool _sourceOffersUriList;
    private static readonly object HandlerLock = new();
    /// <summary>
    /// Static so the delegate passed to native code stays reachable for the life of the process and
    /// is never collected while Xlib still holds the pointer.
    /// </summary>
    private static XErrorHandler? _errorHandler;
    private static nint _previousHandler;
    /// <summary>
    /// Read by ErrorHandler on whatever thread Xlib reports errors from, so errors on this
    /// connection can be told apart from other displays.
    /// </summary>
    private static volatile nint _ownDisplay;

    private LinuxXdndDropTarget(nuint appWindow, Func<int, int, bool> canAcceptAt, Action<IReadOnlyList<(string Path, string DisplayName)>> onFiles, Action<bool> onHover)
    {
        _app = appWindow; _canAcceptAt = canAcceptAt; _onFiles = onFiles; _onHover = onHover;
        _thread = new Thread(Run) { IsBackground = true, Name = "xdnd-drop-target" };
    }

    /// <summary>
    /// Returns null instead of throwing when the platform, pointer size or window id rule it out,
    /// or when Open fails; the caller then simply has no native drop support.
    /// </summary>
    public static LinuxXdndDropTarget? TryStart(nint xid, Func<int, int, bool> canAcceptAt, Action<IReadOnlyList<(string Path, string DisplayName)>> onFiles, Action<bool> onHover)
    {
        if (!OperatingSystem.IsLinux() || nint.Size != 8 || xid == nint.Zero) return null;
        try
        {
            var target = new LinuxXdndDropTarget((nuint)(long)xid, canAcceptAt, onFiles, onHover);
            if (!target.Open()) { target.Dispose(); return null; }
            target._thread.Start();
            return target;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Linux file-drop target could not start", ex);
            return null;
        }
    }

    private bool Open()
    {
        nuint Atom(string name) => XInternAtom(_display, name, false);
        // A null name opens the display named by the DISPLAY environment variable, separate from
        // the UI toolkit's own connection.
        _display = XOpenDisplay(nint.Zero);
        if (_display == nint.Zero) return false;
        _ownDisplay = _display;
        // Installed before any request that could fail, so a bad window id during setup does not
        // reach Xlib's default handler, which exits the process.
        InstallErrorHandlerOnce();
        nuint root = XDefaultRootWindow(_display);
        _helper = XCreateSimpleWindow(_display, root, -10, -10, 1, 1, 0, 0, 0);
        if (_helper == 0) return false;
        _aware = Atom("XdndAware"); _proxy = Atom("XdndProxy"); _enter = Atom("XdndEnter"); _position = Atom("XdndPosition");
        _status = Atom("XdndStatus"); _leave = Atom("XdndLeave"); _drop = Atom("XdndDrop"); _finished = Atom("XdndFinished");
        _typeList = Atom("XdndTypeList"); _selection = Atom("XdndSelection"); _uriList = Atom("text/uri-list"); _copy = Atom("XdndActionCopy"); _incr = Atom("INCR"); _prop = Atom("VELLATOR_XDND_DATA");
        // Type 4 is the ATOM type and 5 the XDND protocol version advertised. The helper proxies
        // to itself and the app window proxies to the helper, so every XDND message arrives on
        // this connection.
        SetLongs(_helper, _aware, 4, 5); SetLongs(_helper, _proxy, XaWindow, (long)_helper);
        SetLongs(_app, _aware, 4, 5); SetLongs(_app, _proxy, XaWindow, (long)_helper);
        // XSync pushes the properties to the server before the worker starts and sources can see
        // them.
        XSync(_display, false); return true;
    }
    private void SetLongs(nuint window, nuint property, long type, long value)
    {
        // Writes one 64-bit value because Xlib expects format-32 property data as C longs, 8 bytes
        // each on 64-bit.
        var data = Marshal.AllocHGlobal(8);
        try { Marshal.WriteInt64(data, value); XChangeProperty(_display, window, property, (nuint)type, 32, 0, data, 1); }
        finally { Marshal.FreeHGlobal(data); }
    }
    private void Run()
    {
        try
        {
            int fd = XConnectionNumber(_display);
            DateTime? dropDeadline = null;
            while (!_stop)
            {
                // Xlib can already hold events read from the socket, which poll would not report,
                // so the queue is emptied before each wait.
                while (XPending(_display) > 0)
                {
                    XNextEvent(_display, out var ev);
                    if (ev.Type == ClientMessage) HandleClientMessage(ref ev, ref dropDeadline);
                    else if (ev.Type == SelectionNotify && dropDeadline.HasValue) { dropDeadline = null; FinishDrop(ref ev); }
                }
                // Events 1 is POLLIN. The 100 ms timeout bounds how long _stop and the drop
                // deadline go unchecked; the poll result is not needed because XPending is
                // re-checked each pass.
                var pfd = new PollFd { Fd = fd, Events = 1 }; poll(ref pfd, 1, 100);
                // If no SelectionNotify arrives within 5 seconds of a drop, the source is told the
                // drop failed and drag state is reset.
                if (dropDeadline is { } deadline && DateTime.UtcNow > deadline) { dropDeadline = null; SendFinished(_source, false); EndDrag(); }
            }
        }
        catch (Exception ex) { Telemetry.CaptureError("Linux file-drop target stopped", ex); }
    }
    private void HandleClientMessage(ref XEvent ev, ref DateTime? dropDeadline)
    {
        var type = ev.MessageType;
        if (type == _enter)
        {
            // XdndEnter: L0 is the source window. A new enter replaces any earlier source without
            // sending it a finish.
            _source = (nuint)ev.L0; _target = ev.Window; _accepting = true;
            _sourceOffersUriList = OffersUriList(ev);
            _onHover(true);
        }
        else if (type == _position)
        {
            if ((nuint)ev.L0 != _source) return;
            // XdndPosition packs root coordinates into L2 as x in the high 16 bits and y in the
            // low 16; for example 0x012C00C8 gives rootX 300, rootY 200.
            int rootX = (int)((ev.L2 >> 16) & 0xffff), rootY = (int)(ev.L2 & 0xffff);
            // Acceptance needs both a uri-list offer and the host's hit test at that point. The
            // last answer is kept for the drop.
            _accepting = _sourceOffersUriList && _canAcceptAt(rootX, rootY);
            SendStatus(_source, _accepting);
        }
        else if (type == _leave) EndDrag();
        else if (type == _drop)
        {
            // Messages from a window other than the tracked source are ignored, so a stale or
            // stray drop cannot trigger a conversion.
            if ((nuint)ev.L0 != _source) return;
            if (!_accepting || !_sourceOffersUriList)
            {
                SendFinished(_source, false);
                EndDrag();
                return;
            }
            // Use the time delivered by the platform; CurrentTime makes source negotiate unreliably.
            XConvertSelection(_display, _selection, _uriList, _prop, _helper, (nuint)ev.L2);
            XFlush(_display);
            // The deadline marks a drop in progress; Run only passes SelectionNotify to FinishDrop
            // while it is set.
            dropDeadline = DateTime.UtcNow.AddSeconds(5);
        }
    }
    private bool OffersUriList(XEvent ev)
    {
        // When bit 0 of L1 is clear the source lists at most three types inline in L2 to L4.
        // Otherwise the full list is in the source's XdndTypeList property, read here up to 256
        // atoms.
        if ((ev.L1 & 1) == 0) return (nuint)ev.L2 == _uriList || (nuint)ev.L3 == _uriList || (nuint)ev.L4 == _uriList;
        if (XGetWindowProperty(_display, _source, _typeList, 0, 256, false, (nuint)XaAtom, out var atomType, out int format, out nuint count, out _, out nint data) != 0 || data == nint.Zero) return false;
        try
        {
            if (format != 32) return false;
            // Format-32 atoms come back as 8-byte longs on 64-bit, hence the stride of 8.
            for (int i = 0; i < (int)count; i++) if ((nuint)Marshal.ReadInt64(data, i * 8) == _uriList) return true;
            return false;
        }
        finally { XFree(data); }
    }
    private void FinishDrop(ref XEvent ev)
    {
        var source = _source;
        IReadOnlyList<(string, string)> files = Array.Empty<(string, string)>();
        bool converted = false;
        // SelProperty 0 means the source refused the conversion. The read asks for AnyPropertyType
        // and up to 65536 32-bit units (256 KiB), and deletes the property once read.
        if (ev.SelProperty != 0 && XGetWindowProperty(_display, _helper, _prop, 0, 65536, true, 0, out var type, out int format, out nuint count, out nuint bytesAfter, out nint data) == 0 && data != nint.Zero)
        {
            try
            {
                // INCR transfers and data that did not fit in one read are treated as not
                // converted rather than parsed in part.
                if (type != _incr && format == 8 && bytesAfter == 0)
                {
                    var bytes = new byte[(int)count];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    files = ParseUriList(System.Text.Encoding.UTF8.GetString(bytes));
                    converted = true;
                }
            }
            finally { XFree(data); }
        }
        // The source is finished and the hover cleared before the callback runs, so a slow or
        // throwing handler cannot stall the drag source.
        SendFinished(source, converted);
        EndDrag();
        if (converted && files.Count > 0) _onFiles(files);
        else if (!converted) Telemetry.CaptureNotice("Linux file drop: source did not deliver text/uri-list", "send-dnd", ["linux-xdnd-no-uri-list"]);
    }
    /// <summary>
    /// Also reports hover off to the host, whether the drag ended by leave, drop, refusal or
    /// timeout.
    /// </summary>
    private void EndDrag() { _source = 0; _sourceOffersUriList = false; _accepting = false; _onHover(false); }
    /// <summary>
    /// XdndStatus: L1 bit 0 accepts, and L4 names the copy action only when accepting.
    /// </summary>
    private void SendStatus(nuint source, bool accept) => Send(source, _status, (long)_target, accept ? 1 : 0, 0, 0, accept ? (long)_copy : 0);
    /// <summary>
    /// XdndFinished: L1 bit 0 reports success, and L2 names the action performed, copy or none.
    /// </summary>
    private void SendFinished(nuint source, bool accepted) => Send(source, _finished, (long)_target, accepted ? 1 : 0, accepted ? (long)_copy : 0, 0, 0);
    private void Send(nuint window, nuint message, long l0, long l1, long l2, long l3, long l4)
    {
        if (window == 0) return;
        var ev = new XEvent { Type = ClientMessage, Window = window, MessageType = message, Format = 32, L0 = l0, L1 = l1, L2 = l2, L3 = l3, L4 = l4 };
        // Event mask 0 delivers the event to the client that created the window, which is the drag
        // source.
        XSendEvent(_display, window, false, 0, ref ev);
        XFlush(_display);
    }
    internal static IReadOnlyList<(string Path, string DisplayName)> ParseUriList(string body)
    {
        var files = new List<(string Path, string DisplayName)>();
        foreach (var raw in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || !line.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) continue;
            var rest = line["file://".Length..];
            var slash = rest.IndexOf('/');
            if (slash < 0) continue;
            var host = rest[..slash];
            if (host.Length > 0 && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) continue;
            var path = Uri.UnescapeDataString(rest[slash..]);
            files.Add((path, Path.GetFileName(path.TrimEnd('/'))));
        }
        return files;
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true; _stop = true;
        if (_thread.IsAlive) _thread.Join(500);
        // The connection is only closed once the worker has exited, since an X display connection
        // is not thread safe. If the join times out, the display stays open.
        if (_display != nint.Zero && !_thread.IsAlive)
        {
            _ownDisplay = nint.Zero;
            if (_helper != 0) XDestroyWindow(_display, _helper);
            XCloseDisplay(_display);
            _display = nint.Zero;
        }
    }
    private static unsafe void InstallErrorHandlerOnce()
    {
        lock (HandlerLock)
        {
            if (_errorHandler != null) return;
            _errorHandler = ErrorHandler;
            // Keeps the previous handler so ErrorHandler can forward errors from other displays.
            InstallPrevious(XSetErrorHandlerRaw(_errorHandler));
        }
    }
    // Xlib's default handler exits the process. Errors on this target's own display (a drag
    // source window that vanished mid-drop) are swallowed; every other display keeps the handler
    // that was installed before this one, or the default when there was none.
    private static unsafe int ErrorHandler(nint display, XErrorEvent* error)
    {
        if (display == _ownDisplay) return 0;
        var previous = _previousHandler;
        return previous == nint.Zero
            ? 0
            : ((delegate* unmanaged<nint, XErrorEvent*, int>)previous)(display, error);
    }
    private static void InstallPrevious(nint previous) => _previousHandler = previous;
}

/// <summary>
/// Exposes the URI-list parser without starting X11, so parsing can be exercised on any platform.
/// </summary>
internal static class LinuxXdndDropTargetTestHook
{
    internal static IReadOnlyList<(string Path, string DisplayName)> Parse(string body) => LinuxXdndDropTarget.ParseUriList(body);
}
