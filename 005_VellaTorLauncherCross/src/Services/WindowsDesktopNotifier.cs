/*
 * Drives Windows shell notifications for an Avalonia window by hooking its window procedure.
 * TryNotify lazily adds a notification-area icon bound to the window handle, then modifies that
 * icon to show a balloon and records its token. The shell's callback message comes back through
 * WndProc, which passes a clicked balloon's token to the activate callback. Balloon and icon state
 * are shared under _gate between WndProc and the public methods. SetCount works separately through
 * the taskbar COM object; ClearNotifications and Dispose delete the icon, but only Dispose unhooks
 * the window and stops later notifications.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Windows notifications through the shell notification area: a balloon per notification
/// (Shell_NotifyIcon with NIF_INFO) whose click publishes the notification's token, and a count
/// badge over the taskbar button while attention is pending. Only one balloon is shown
/// at a time, so the token of the latest one is the one a click resolves.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsDesktopNotifier : IDisposable
{
    /// <summary>
    /// Private message id the shell posts to the window for icon events; WndProc recognizes the
    /// icon's callbacks by this value alone, so it must stay distinct from other messages the
    /// window handles.
    /// </summary>
    private const uint CallbackMessage = 0x0400 + 0x2A; // WM_USER + 42
    /// <summary>
    /// Together with the window handle, this identifies the one icon in every add, modify and
    /// delete call.
    /// </summary>
    private const uint IconId = 1;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    private const uint NIIF_INFO = 0x1;
    private const uint NOTIFYICON_VERSION_4 = 4;
    private const uint NIN_BALLOONUSERCLICK = 0x0405;
    private const uint NIN_BALLOONTIMEOUT = 0x0404;
    private const int IDI_APPLICATION = 32512;

    private readonly Window _window;
    private readonly Action<string> _activate;
    /// <summary>
    /// The same delegate instance is passed to both the add and the remove hook calls, and this
    /// field keeps it referenced while the notifier lives.
    /// </summary>
    private readonly Win32Properties.CustomWndProcHookCallback _hook;
    /// <summary>
    /// Guards _iconAdded, _balloonToken and _disposed, which both WndProc and the public
    /// notification methods read and change.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cached native handle; it stays zero until the window has one (see Handle).
    /// </summary>
    private IntPtr _hwnd;
    private ITaskbarList3? _taskbar;
    private bool _iconAdded;
    /// <summary>
    /// Token of the balloon currently shown; null when none is pending, after a click or timeout,
    /// or after the icon is cleared.
    /// </summary>
    private string? _balloonToken;
    private bool _disposed;

    internal WindowsDesktopNotifier(Window window, Action<string> activate)
    {
        _window = window;
        _activate = activate;
        _hook = WndProc;
        Win32Properties.AddWndProcHookCallback(window, _hook);
    }

    /// <summary>
    /// Returns false without showing anything when disposed, when the window has no native handle
    /// yet, or when the shell refuses the add or the modify; on false the previous token is kept.
    /// </summary>
    internal bool TryNotify(string title, string body, string token)
    {
        lock (_gate)
        {
            // EnsureIcon adds the icon on first use, so a balloon is always a modification of an
            // icon that already exists.
            if (_disposed || !EnsureIcon()) return false;
            var data = NewData(NIF_INFO);
            // The limits leave one slot of each fixed buffer (64, 256 and 128 chars in
            // NOTIFYICONDATA) for the terminating null; a 300-char body keeps its first 255 chars.
            data.szInfoTitle = Truncate(title, 63);
            data.szInfo = Truncate(body, 255);
            data.dwInfoFlags = NIIF_INFO;
            // With only NIF_INFO set, the modify changes the balloon text and leaves the icon, tip
            // and callback message as they were added.
            if (!Shell_NotifyIcon(NIM_MODIFY, ref data)) return false;
            // Set only after the shell accepted the balloon, so a failed call never points a later
            // click at a notification that was not shown.
            _balloonToken = token;
            return true;
        }
    }

    /// <summary>A positive count puts the badge (TaskbarBadgeBitmap, capped at "9+") over the
    /// taskbar button; zero removes it.</summary>
    internal void SetCount(int count)
    {
        // Runs without _gate; with no window handle yet the call does nothing and the count is not
        // remembered for later.
        var hwnd = Handle();
        if (hwnd == IntPtr.Zero) return;
        // A failed COM creation leaves _taskbar null, so creation is tried again on the next call.
        _taskbar ??= CreateTaskbarList();
        if (_taskbar is null) return;
        var icon = IntPtr.Zero;
        // Zero or negative counts leave icon as zero, which SetOverlayIcon takes as removing the
        // overlay. For a count of 12 the bitmap shows the capped badge while the description
        // passed below is the full "12".
        if (count > 0)
        {
            var bits = TaskbarBadgeBitmap.Create(count);
            // Builds a 32x32 icon from the in-memory bitmap bytes; if that fails the method
            // returns early and the previous overlay stays.
            icon = CreateIconFromResourceEx(bits, (uint)bits.Length, true, 0x00030000, 32, 32, 0);
            if (icon == IntPtr.Zero) return;
        }
        try
        {
            _taskbar.SetOverlayIcon(hwnd, icon, count > 0 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        }
        finally
        {
            // The taskbar keeps its own copy of the overlay icon.
            if (icon != IntPtr.Zero) DestroyIcon(icon);
        }
    }

    /// <summary>
    /// Creates the shell's taskbar COM object from its class id; HrInit has to run before any other
    /// ITaskbarList method, so it is called here once. Returns null when the class is not found or
    /// does not implement the interface.
    /// </summary>
    private static ITaskbarList3? CreateTaskbarList()
    {
        var type = Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"));
        if (type is null || Activator.CreateInstance(type) is not ITaskbarList3 list) return null;
        list.HrInit();
        return list;
    }

    /// <summary>Removes the notification-area icon, which also takes down a balloon still
    /// shown.</summary>
    internal void ClearNotifications()
    {
        lock (_gate)
        {
            // Clearing the token first means a click message arriving after removal activates
            // nothing. Unlike Dispose, the notifier stays usable, and the next TryNotify adds the
            // icon again.
            _balloonToken = null;
            RemoveIcon();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls return here, so the hook is removed only once.
            if (_disposed) return;
            _disposed = true;
            _balloonToken = null;
            RemoveIcon();
        }
        // Unhooked outside the lock; from here the window's messages no longer reach WndProc.
        Win32Properties.RemoveWndProcHookCallback(_window, _hook);
    }

    /// <summary>
    /// Only the icon's callback message is claimed as handled and answered with zero; every other
    /// message passes on with handled untouched.
    /// </summary>
    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != CallbackMessage) return IntPtr.Zero;
        handled = true;
        // With NOTIFYICON_VERSION_4 the event sits in the low word of lParam.
        var evt = (uint)(lParam.ToInt64() & 0xFFFF);
        string? token = null;
        lock (_gate)
        {
            // A click yields the current token, a timeout only drops it, and any other event in
            // the low word is swallowed without effect. For lParam 0x00010405 the low word is
            // 0x0405, a click.
            if (evt is NIN_BALLOONUSERCLICK or NIN_BALLOONTIMEOUT)
            {
                token = evt == NIN_BALLOONUSERCLICK ? _balloonToken : null;
                _balloonToken = null;
            }
        }
        // The callback runs after the lock is released, so it never executes while _gate is held.
        if (token is not null) _activate(token);
        return IntPtr.Zero;
    }

    /// <summary>
    /// Called under _gate. Adds the icon once with the callback message, the stock application icon
    /// and the window title as tip, cut to 127 chars, a null title becoming empty.
    /// </summary>
    private bool EnsureIcon()
    {
        if (_iconAdded) return true;
        if (Handle() == IntPtr.Zero) return false;
        var data = NewData(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = LoadIcon(IntPtr.Zero, (IntPtr)IDI_APPLICATION);
        data.szTip = Truncate(_window.Title ?? string.Empty, 127);
        if (!Shell_NotifyIcon(NIM_ADD, ref data)) return false;
        // Version 4 gives the callback layout that WndProc decodes; the result is not checked, and
        // the icon counts as added either way.
        data.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref data);
        _iconAdded = true;
        return true;
    }

    private void RemoveIcon()
    {
        // Only hWnd and uID are needed to delete; _iconAdded is reset even if the shell reports
        // failure, so the next EnsureIcon adds the icon again.
        if (!_iconAdded) return;
        var data = NewData(0);
        Shell_NotifyIcon(NIM_DELETE, ref data);
        _iconAdded = false;
    }

    /// <summary>
    /// cbSize tells the shell which structure layout is passed and is the full size of the struct
    /// below; all strings start empty.
    /// </summary>
    private NOTIFYICONDATA NewData(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = Handle(),
        uID = IconId,
        uFlags = flags,
        szTip = string.Empty,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    /// <summary>
    /// A zero result is not cached, so a handle that appears later is picked up on a later call.
    /// </summary>
    private IntPtr Handle()
    {
        if (_hwnd == IntPtr.Zero)
            _hwnd = _window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return _hwnd;
    }

    /// <summary>
    /// Cuts by UTF-16 char count; strings at or under the limit come back unchanged.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Sequential Unicode layout mirroring the shell's wide NOTIFYICONDATA field by field; uVersion
    /// occupies the slot the native structure shares with the balloon timeout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconFromResourceEx(byte[] bits, uint size,
        [MarshalAs(UnmanagedType.Bool)] bool icon, uint version, int width, int height, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr iconName);

    // The vtable order of ITaskbarList, ITaskbarList2 and ITaskbarList3 up to SetOverlayIcon; the
    // methods before it are declared only to hold their slots.
    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int flags);
        void RegisterTab(IntPtr tab, IntPtr mdi);
        void UnregisterTab(IntPtr tab);
        void SetTabOrder(IntPtr tab, IntPtr insertBefore);
        void SetTabActive(IntPtr tab, IntPtr mdi, uint reserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
        void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
    }
}
