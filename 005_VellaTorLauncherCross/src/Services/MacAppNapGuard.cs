using System.Runtime.InteropServices;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Holds macOS App Nap off while the mesh is running. Without it macOS suspends the nap-allowed
/// process outright once its window is hidden: mDNS stops answering, established TLS streams stop
/// moving bytes (so keepalive/idle closures accumulate as timeout failures), and reconnecting sockets
/// rot in FIN-WAIT-2. An invisible utility with nothing to show is the textbook nap candidate.
///
/// Begins a user-initiated activity that still allows idle system sleep: App Nap is prevented but the
/// Mac may still sleep and TLS may still sever across its own sleep/wake.
///
/// SetHeld triggers exactly one beginActivity per hold. Not reference-counted: multiple callers share the
/// held state. A failure is surfaced once as a diagnostics notice and is never fatal.
/// </summary>
internal sealed class MacAppNapGuard
{
    // NSActivityUserInitiatedAllowingIdleSystemSleep
    internal const ulong UserInitiatedAllowingIdleSystemSleep = 0x00EFFFFFUL;

    private readonly object _gate = new();
    private readonly INativeActivity? _native;
    private nint _token;
    private bool _failureReported;

    internal static MacAppNapGuard ForCurrentPlatform() => new(OperatingSystem.IsMacOS() ? new ProcessInfoActivity() : null);
    internal MacAppNapGuard(INativeActivity? native) { _native = native; }
    internal bool IsHeld { get { lock (_gate) return _token != nint.Zero; } }

    internal void SetHeld(bool held)
    {
        if (_native is null) return;
        lock (_gate)
            if (held != (_token != nint.Zero))
                try
                {
                    // A zero token from Begin leaves the guard not held, so the next SetHeld(true)
                    // tries again.
                    if (held) _token = _native.Begin("VellaTor clipboard sharing");
                    else { var token = _token; _token = nint.Zero; _native.End(token); }
                }
                catch (Exception ex)
                {
                    // After any failure the state is "not held", so a later call can retry. Only
                    // the first failure is reported.
                    _token = nint.Zero;
                    if (!_failureReported)
                    {
                        _failureReported = true;
                        Telemetry.CaptureNotice($"macOS App Nap could not be held off for clipboard sharing ({ex.GetType().Name}).", "clipboard", ["clipboard.app-nap-guard-failed"]);
                    }
                }
    }

    private sealed class ProcessInfoActivity : INativeActivity
    {
        private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_getClass", CharSet = CharSet.Ansi)] private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjectiveCLibrary, EntryPoint = "sel_registerName", CharSet = CharSet.Ansi)] private static extern IntPtr sel_registerName(string name);
        [DllImport(ObjectiveCLibrary)] private static extern IntPtr objc_autoreleasePoolPush();
        [DllImport(ObjectiveCLibrary)] private static extern void objc_autoreleasePoolPop(IntPtr pool);
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")] private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")] private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr argument);
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")] private static extern IntPtr objc_msgSend_UInt64_IntPtr(IntPtr receiver, IntPtr selector, ulong first, IntPtr second);
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")] private static extern void objc_msgSend_void(IntPtr receiver, IntPtr selector);
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")] private static extern void objc_msgSend_void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr argument);

        public nint Begin(string reason)
        {
            var pool = objc_autoreleasePoolPush();
            try
            {
                var processInfo = objc_msgSend(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
                // The autoreleased activity is retained before its pool is drained.
                var cReason = Marshal.StringToCoTaskMemUTF8(reason);
                try
                {
                    var nsReason = objc_msgSend_IntPtr(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), cReason);
                    var activity = objc_msgSend_UInt64_IntPtr(processInfo, sel_registerName("beginActivityWithOptions:reason:"), UserInitiatedAllowingIdleSystemSleep, nsReason);
                    // The activity is retained so it outlives the pool drain in the finally block.
                    // End releases it.
                    return activity == nint.Zero ? nint.Zero : objc_msgSend(activity, sel_registerName("retain"));
                }
                finally { Marshal.FreeCoTaskMem(cReason); }
            }
            finally { objc_autoreleasePoolPop(pool); }
        }

        public void End(nint token)
        {
            if (token == nint.Zero) return;
            // endActivity: is sent before release, while the token is still a live object.
            objc_msgSend_void_IntPtr(objc_msgSend(objc_getClass("NSProcessInfo"), sel_registerName("processInfo")), sel_registerName("endActivity:"), token);
            objc_msgSend_void(token, sel_registerName("release"));
        }
    }

    internal interface INativeActivity
    {
        nint Begin(string reason);
        void End(nint token);
    }
}
