/*
 * Shows desktop notifications through a per-OS backend and tracks which route each click should
 * open. Each shown notification gets a token from the registry; a click publishes that token
 * through the activation buffer, and listeners resolve it to a route. Attaching a window sets up
 * the Windows backend, and detaching or resetting clears tokens, pending buffer entries and native
 * notifications. An epoch counter and a cancellation source let a reset drop notification calls
 * that were queued from other threads and cancel in-flight Linux waits.
 */
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Services;

public static class NativeNotifier
{
    public static bool IsSupported =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    /// <summary>
    /// Subscriptions are forwarded to the buffer, which receives tokens published by every backend.
    /// </summary>
    internal static event Action<string>? Activated
    {
        add => ActivationBuffer.Activated += value;
        remove => ActivationBuffer.Activated -= value;
    }

    private static readonly NotificationActivationBuffer ActivationBuffer = new();
    private static readonly NotificationActivationRegistry Activations = new(null, 512, null);
    /// <summary>
    /// Incremented on each reset; a queued cross-thread notify call whose captured value no longer
    /// matches is dropped.
    /// </summary>
    private static long _scopeEpoch;
    private static CancellationTokenSource _scopeCancellation = new();
    private static Window? _window;
    private static WindowsDesktopNotifier? _windows;

    /// <summary>
    /// Only macOS needs setup, which hands its backend the buffer's publish callback; it is also
    /// repeated before each macOS notification.
    /// </summary>
    public static void Initialize()
    {
        if (OperatingSystem.IsMacOS())
        {
            MacNativeNotifier.Initialize(ActivationBuffer.Publish);
        }
    }

    /// <summary>
    /// Attaching the same window again does nothing. Attaching a new one first detaches the old
    /// one, which resets the notification scope. Setup failures are logged, leaving the window
    /// attached without a Windows backend.
    /// </summary>
    internal static void AttachWindow(Window window)
    {
        if (ReferenceEquals(_window, window)) return;
        if (_window is not null) DetachWindow(_window);
        _window = window;
        try
        {
            Initialize();
            if (OperatingSystem.IsWindows())
            {
                _windows = new WindowsDesktopNotifier(window, ActivationBuffer.Publish);
            }
        }
        catch (Exception ex) { Diagnostics.DiagLog.Fail("NOTIFY", "attach native integration", ex.GetType().Name); }
    }

    /// <summary>
    /// Calls for a window other than the attached one are ignored. The scope is reset and the badge
    /// cleared while the Windows backend still exists, so its notifications and count are cleared
    /// before it is disposed.
    /// </summary>
    internal static void DetachWindow(Window window)
    {
        if (!ReferenceEquals(_window, window)) return;
        ResetNotificationScope();
        SetAttentionCount(0);
        if (OperatingSystem.IsWindows()) _windows?.Dispose();
        _windows = null;
        _window = null;
    }

    /// <summary>
    /// Sets the native attention indicator; no-op where the platform offers no indicator.
    /// </summary>
    internal static void SetAttentionCount(int count)
    {
        try
        {
            if (OperatingSystem.IsWindows()) _windows?.SetCount(count);
            else if (OperatingSystem.IsMacOS()) MacNativeNotifier.SetDockBadge(RouteAttentionProjection.FormatBadge(count));
        }
        catch (Exception ex) { Diagnostics.DiagLog.Fail("NOTIFY", "native attention indicator", ex.GetType().Name); }
    }

    /// <summary>
    /// Invalidates everything from the current scope: queued posts, issued tokens, buffered
    /// activations and Linux waits bound to the old token. The source is cancelled before disposal,
    /// and a fresh one replaces it for later notifications.
    /// </summary>
    internal static void ResetNotificationScope()
    {
        Interlocked.Increment(ref _scopeEpoch);
        Activations.Clear();
        ActivationBuffer.Clear();
        _scopeCancellation.Cancel();
        _scopeCancellation.Dispose();
        _scopeCancellation = new CancellationTokenSource();
        try
        {
            if (OperatingSystem.IsWindows()) _windows?.ClearNotifications();
            else if (OperatingSystem.IsMacOS()) MacNativeNotifier.ClearNotifications();
        }
        catch (Exception ex) { Diagnostics.DiagLog.Fail("NOTIFY", "reset native notifications", ex.GetType().Name); }
    }

    internal static bool TryResolveActivation(string token, out string route)
    {
        return Activations.TryResolve(token, out route);
    }

    internal static bool IsCurrentActivation(string token) => Activations.Contains(token);

    internal static void DiscardActivation(string token) => Activations.Remove(token);

    /// <summary>
    /// Off the UI thread, this returns true as soon as the call is queued, before anything is
    /// shown. On the UI thread, it returns whether the backend actually showed the notification;
    /// with no Windows backend attached or on an unsupported OS, the result is false.
    /// </summary>
    public static bool TryNotify(string title, string body, string route, bool transient = false)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            var epoch = Interlocked.Read(ref _scopeEpoch);
            Dispatcher.UIThread.Post(() =>
            {
                if (epoch == Interlocked.Read(ref _scopeEpoch)) TryNotify(title, body, route, transient);
            });
            return true;
        }
        // The token is registered before showing so a fast click can resolve. The finally block
        // removes it whenever nothing was shown, including after an exception.
        var token = Activations.Add(route);
        var shown = false;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                shown = _windows?.TryNotify(Sanitize(title), Sanitize(body), token) ?? false;
            }
            else if (OperatingSystem.IsMacOS())
            {
                Initialize();
                shown = MacNativeNotifier.TryNotify(Sanitize(title), Sanitize(body), route, token);
            }
            else if (OperatingSystem.IsLinux())
            {
                shown = LinuxDesktopNotifier.TryNotify(
                    Sanitize(title), Sanitize(body), Core.Localization.Loc.T("Notify_Open"), token, ActivationBuffer.Publish, _scopeCancellation.Token,
                    transient);
            }
            return shown;
        }
        catch (Exception ex)
        {
            Diagnostics.DiagLog.Fail("NOTIFY", "native notification", $"{ex.GetType().Name}; attention retained");
            return false;
        }
        finally
        {
            if (!shown) Activations.Remove(token);
        }
    }

    /// <summary>
    /// Replaces every control character with a space and trims the ends, so "Hi\nthere\t" becomes
    /// "Hi there". Null or empty input gives an empty string.
    /// </summary>
    internal static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Strings of up to 256 chars use a stack buffer; longer ones use the heap.
        Span<char> clean = value.Length <= 256 ? stackalloc char[value.Length] : new char[value.Length];
        for (var i = 0; i < value.Length; i++) clean[i] = char.IsControl(value[i]) ? ' ' : value[i];
        return new string(clean).Trim();
    }
}
