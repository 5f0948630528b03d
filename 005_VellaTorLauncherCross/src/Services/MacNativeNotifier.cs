/*
 * Drives macOS native notifications through the Objective-C runtime, with no wrapper library.
 * Initialize loads UserNotifications and AppKit, checks the main bundle identifier, and builds two
 * global blocks for the authorization and delivery callbacks. It also registers a runtime delegate
 * class whose response method calls a managed callback. TryNotify works only after a successful
 * Initialize: until authorization is granted it queues up to 64 notifications under Gate, then
 * delivers each one directly. Each request identifier carries the normalized route and the
 * activation token, and the delegate parses the token back out when a notification is clicked.
 * SetDockBadge works apart from all of this, needing only AppKit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Owns the native notification chrome directly. Avalonia's notification
/// abstraction does not expose UN default-action activation by identifier,
/// so this boundary binds only that native surface.
/// </summary>
internal static class MacNativeNotifier
{
    private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";
    private const string UserNotificationsFramework =
        "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";
    private const string AppKitFramework =
        "/System/Library/Frameworks/AppKit.framework/AppKit";
    private const string SystemLibrary = "/usr/lib/libSystem.B.dylib";

    // UNAuthorizationOptionAlert.
    private const ulong AuthorizationAlert = 1 << 2;
    /// <summary>
    /// Block ABI flag for a global block, set in BlockLiteral.Flags by CreateGlobalBlock.
    /// </summary>
    private const int BlockIsGlobal = 1 << 28;
    /// <summary>
    /// Starts every request identifier built by Deliver; ParseRoute and ParseActivationToken return
    /// null for any identifier without it.
    /// </summary>
    private const string IdentifierPrefix = "vellator:";

    /// <summary>
    /// Guards Pending and the initialization and authorization flags in Initialize, TryNotify,
    /// ClearNotifications and the authorization callback.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<PendingNotification> Pending = new();
    /// <summary>
    /// The delegates live in static readonly fields so the garbage collector never frees them while
    /// native code holds their function pointers.
    /// </summary>
    private static readonly AuthorizationCallback AuthorizationHandler =
        OnAuthorizationCompleted;
    private static readonly DeliveryCallback DeliveryHandler =
        OnDeliveryCompleted;
    private static readonly ActivationCallback ActivationHandler =
        OnNotificationActivated;
    /// <summary>
    /// Lazy, so AppKit is loaded at most once for SetDockBadge, whether or not Initialize
    /// succeeded.
    /// </summary>
    private static readonly Lazy<bool> BadgeAppKitLoaded = new(() =>
        NativeLibrary.TryLoad(AppKitFramework, out _));

    private static Action<string>? _activationRequested;
    private static IntPtr _center;
    /// <summary>
    /// Stays null when the UserNotifications export is missing, and OnNotificationActivated then
    /// ignores every response.
    /// </summary>
    private static string? _defaultActionIdentifier;
    private static IntPtr _delegate;
    private static IntPtr _authorizationBlock;
    private static IntPtr _deliveryBlock;
    private static bool _initialized;
    /// <summary>
    /// Latches: once set, Initialize only swaps the callback and returns, and TryNotify returns
    /// false.
    /// </summary>
    private static bool _initializationFailed;
    /// <summary>
    /// Stops a second authorization request while one is in flight. A denial clears it, so the next
    /// TryNotify asks again.
    /// </summary>
    private static bool _authorizationRequested;
    private static bool _authorized;

    internal static void Initialize(Action<string> activationRequested)
    {
        lock (Gate)
        {
            // Assigned before the early return, so a repeated call replaces the handler even after
            // success or failure.
            _activationRequested = activationRequested;
            if (_initialized || _initializationFailed) return;
            try
            {
                // If either framework fails to load, the failure is latched and no later call
                // retries.
                if (!NativeLibrary.TryLoad(UserNotificationsFramework, out var notifications) ||
                    !NativeLibrary.TryLoad(AppKitFramework, out _))
                {
                    _initializationFailed = true;
                    return;
                }

                // FromNSString turns a nil bundle or identifier into an empty string, which the
                // allowlist check rejects.
                var mainBundle = Send(GetClass("NSBundle"), Selector("mainBundle"));
                var bundleIdentifier = FromNSString(Send(mainBundle, Selector("bundleIdentifier")));
                // Native Notification Center is a packaged-only surface. An
                // isolated profile is distinguished by the app bundle ID
                // allowlist.
                if (!IsVellaTorBundleIdentifier(bundleIdentifier, LauncherRuntimeOptions.IsIsolatedProfile))
                {
                    _initializationFailed = true;
                    return;
                }

                // The export is the address of an NSString pointer global, so ReadIntPtr
                // dereferences it to get the string object.
                if (NativeLibrary.TryGetExport(notifications, "UNNotificationDefaultActionIdentifier",
                        out var actionIdentifierExport))
                {
                    _defaultActionIdentifier = FromNSString(Marshal.ReadIntPtr(actionIdentifierExport));
                }

                // Built once per successful initialization and never freed, so UserNotifications
                // can call them at any later time.
                _authorizationBlock = CreateGlobalBlock(AuthorizationHandler);
                _deliveryBlock = CreateGlobalBlock(DeliveryHandler);

                _center = Send(GetClass("UNUserNotificationCenter"),
                    Selector("currentNotificationCenter"));
                _delegate = CreateDelegate();
                if (_center == IntPtr.Zero || _delegate == IntPtr.Zero)
                {
                    _initializationFailed = true;
                    return;
                }

                // Once the delegate is set, clicks on delivered notifications reach
                // OnNotificationActivated.
                SendVoid(_center, Selector("setDelegate:"), _delegate);
                _initialized = true;
            }
            catch (Exception ex)
            {
                _initializationFailed = true;
                DiagLog.Fail("NOTIFY", "initialize native macOS notifications", ex.GetType().Name);
            }
        }
    }

    internal static bool TryNotify(string title, string body, string route, string activationToken)
    {
        lock (Gate)
        {
            if (!_initialized || _initializationFailed) return false;
            var notification = new PendingNotification(title, body, NormalizeRoute(route), activationToken);
            // Once authorized, notifications skip the queue, and the result is Deliver's own.
            if (_authorized) return Deliver(notification);
            // While authorization is pending, a 65th notification is refused and not queued.
            if (Pending.Count >= 64) return false;

            Pending.Enqueue(notification);
            // Only the first queued notification sends the request; later ones wait in Pending for
            // that same completion.
            if (!_authorizationRequested)
            {
                _authorizationRequested = true;
                SendVoid(_center, Selector("requestAuthorizationWithOptions:completionHandler:"),
                    AuthorizationAlert, _authorizationBlock);
            }
            // True here means queued, not delivered.
            return true;
        }
    }

    /// <summary>
    /// Runs from a native block callback rather than from TryNotify, so it takes Gate itself before
    /// touching the queue and flags.
    /// </summary>
    private static void OnAuthorizationCompleted(IntPtr block, byte granted, IntPtr error)
    {
        try
        {
            lock (Gate)
            {
                // Granted only when the BOOL is nonzero and no NSError was passed.
                _authorized = granted != 0 && error == IntPtr.Zero;
                if (!_authorized)
                {
                    // Denial drops the queued notifications and releases their activation tokens.
                    DiscardPending();
                    _authorizationRequested = false;
                    DiagLog.Write("[NOTIFY] macOS notification authorization denied; attention retained");
                    return;
                }

                while (Pending.TryDequeue(out var notification)) Deliver(notification);
            }
        }
        catch (Exception ex)
        {
            // A failure partway through is treated as a denial, so queued tokens are released and
            // the next TryNotify can request again.
            lock (Gate)
            {
                _authorized = false;
                _authorizationRequested = false;
                DiscardPending();
            }
            DiagLog.Write("[NOTIFY] macOS authorization callback failed (" + ex.GetType().Name +
                      "); attention retained");
        }
    }

    /// <summary>
    /// Callers hold Gate. A token that NativeNotifier no longer treats as current makes this return
    /// false before any native call.
    /// </summary>
    private static bool Deliver(PendingNotification notification)
    {
        if (!NativeNotifier.IsCurrentActivation(notification.ActivationToken)) return false;
        var pool = IntPtr.Zero;
        try
        {
            // The pool is drained in the outer finally, which frees the autoreleased NSStrings
            // that ToNSString creates.
            pool = Send(Send(GetClass("NSAutoreleasePool"), Selector("alloc")), Selector("init"));
            // Content from alloc/init is owned here, so the inner finally releases it after the
            // request has been handed on.
            var content = Send(Send(GetClass("UNMutableNotificationContent"), Selector("alloc")),
                Selector("init"));
            if (content == IntPtr.Zero)
                throw new InvalidOperationException("UNMutableNotificationContent was unavailable");
            try
            {
                SendVoid(content, Selector("setTitle:"), ToNSString(notification.Title));
                SendVoid(content, Selector("setBody:"), ToNSString(notification.Body));

                // Carry the route and the activation token in the native identifier
                // for later activation decisions.
                var activationSuffix = notification.ActivationToken;
                // Example: route "people" with token "0123456789abcdef0123456789abcdef" gives
                // "vellator:people:0123456789abcdef0123456789abcdef". The route holds no colon, so
                // ParseRoute stops at the second colon.
                var identifier = IdentifierPrefix + notification.Route + ":" + activationSuffix;
                // A nil trigger asks UserNotifications to show the notification immediately.
                var request = Send(GetClass("UNNotificationRequest"), Selector("requestWithIdentifier:content:trigger:"),
                    ToNSString(identifier), content, IntPtr.Zero);
                if (request == IntPtr.Zero)
                    throw new InvalidOperationException("UNNotificationRequest was unavailable");

                // The outcome arrives later through _deliveryBlock in OnDeliveryCompleted; true
                // only means the request was submitted.
                SendVoid(_center, Selector("addNotificationRequest:withCompletionHandler:"),
                    request, _deliveryBlock);
                return true;
            }
            finally
            {
                SendVoid(content, Selector("release"));
            }
        }
        catch (Exception ex)
        {
            // After a failed delivery the token is discarded, so it can never activate anything
            // later.
            NativeNotifier.DiscardActivation(notification.ActivationToken);
            Report("delivery failed: " + ex.GetType().Name, IntPtr.Zero);
            return false;
        }
        finally
        {
            // A drain failure is only logged, so it cannot replace the value already returned.
            try
            {
                if (pool != IntPtr.Zero) SendVoid(pool, Selector("drain"));
            }
            catch (Exception ex)
            {
                DiagLog.Write("[NOTIFY] macOS pool cleanup failed (" + ex.GetType().Name + ")");
            }
        }
    }

    /// <summary>
    /// Reports only when an NSError is passed; success is silent.
    /// </summary>
    private static void OnDeliveryCompleted(IntPtr block, IntPtr error)
    {
        try
        {
            if (error != IntPtr.Zero) Report("delivery failed", error);
        }
        catch (Exception ex)
        {
            DiagLog.Write("[NOTIFY] macOS delivery callback failed (" + ex.GetType().Name +
                      "); attention retained");
        }
    }

    private static void OnNotificationActivated(IntPtr self, IntPtr command,
        IntPtr center, IntPtr response, IntPtr completionHandler)
    {
        try
        {
            // Only the default action, a click on the notification itself, goes on. Without a
            // known default identifier nothing is activated.
            var action = FromNSString(Send(response, Selector("actionIdentifier")));
            if (string.IsNullOrEmpty(_defaultActionIdentifier) ||
                action != _defaultActionIdentifier) return;

            var notification = Send(response, Selector("notification"));
            var request = Send(notification, Selector("request"));
            var identifier = FromNSString(Send(request, Selector("identifier")));
            var activationToken = ParseActivationToken(identifier);
            // The token is checked again at click time, so a token discarded or replaced since
            // delivery is ignored.
            if (activationToken != null && NativeNotifier.IsCurrentActivation(activationToken))
                _activationRequested?.Invoke(activationToken);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("NOTIFY", "activate native macOS notification", ex.GetType().Name);
        }
        finally
        {
            // The completion handler runs in every case, including ignored responses and failures,
            // because UserNotifications expects it to be called.
            try { InvokeCompletionHandler(completionHandler); }
            catch (Exception ex)
            {
                DiagLog.Write("[NOTIFY] macOS activation completion failed (" +
                          ex.GetType().Name + ")");
            }
        }
    }

    /// <summary>
    /// Null or unknown routes become "home", so identifiers only ever hold one of three colon-free
    /// routes.
    /// </summary>
    internal static string NormalizeRoute(string? route) => route switch
    {
        "people" => "people",
        "transfers" => "transfers",
        _ => "home"
    };

    internal static bool IsVellaTorBundleIdentifier(string? value,
        bool isolatedProfile = false)
    {
        if (string.Equals(value, "app.vellator.launcher", StringComparison.Ordinal))
            return true;

        // Isolated profiles accept this prefix followed by 15 to 30 ASCII digits, for example
        // "app.vellator.launcher.qa.lt" + "123456789012345".
        const string prefix = "app.vellator.launcher.qa.lt";
        if (!isolatedProfile || value == null ||
            !value.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // For example, "app.vellator.launcher.qa.lt12345" leaves 5 digits and is rejected by the
        // length check.
        var profileId = value.AsSpan(prefix.Length);
        if (profileId.Length < 15 || profileId.Length > 30) return false;
        foreach (var c in profileId) if (c is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// For example, "vellator:transfers:tok" gives routeStart 9 and the next colon at 18, so the
    /// route is "transfers". With no second colon IndexOf returns -1, which also gives null.
    /// </summary>
    internal static string? ParseRoute(string? identifier)
    {
        if (string.IsNullOrEmpty(identifier) ||
            !identifier.StartsWith(IdentifierPrefix, StringComparison.Ordinal)) return null;
        var routeStart = IdentifierPrefix.Length;
        var routeEnd = identifier.IndexOf(':', routeStart);
        // Rejects an empty route segment, such as "vellator::token".
        if (routeEnd <= routeStart) return null;
        return NormalizeRoute(identifier[routeStart..routeEnd]);
    }

    internal static string? ParseActivationToken(string? identifier)
    {
        if (identifier == null ||
            !identifier.StartsWith(IdentifierPrefix, StringComparison.Ordinal)) return null;
        // The token is whatever follows the last colon. The "N" format needs exactly 32 hex digits
        // with no hyphens, so "vellator:home:" gives an empty suffix and null.
        var separator = identifier.LastIndexOf(':');
        var suffix = identifier[(separator + 1)..];
        return Guid.TryParseExact(suffix, "N", out _) ? suffix : null;
    }

    /// <summary>
    /// Releases queued tokens even if Initialize never got as far as setting the center, then
    /// clears pending and shown notifications from Notification Center.
    /// </summary>
    internal static void ClearNotifications()
    {
        lock (Gate)
        {
            DiscardPending();
            if (_center == IntPtr.Zero) return;
            SendVoid(_center, Selector("removeAllPendingNotificationRequests"));
            SendVoid(_center, Selector("removeAllDeliveredNotifications"));
        }
    }

    /// <summary>
    /// Called only with Gate held. Each dropped notification also has its activation token
    /// discarded in NativeNotifier.
    /// </summary>
    private static void DiscardPending()
    {
        while (Pending.TryDequeue(out var notification))
            NativeNotifier.DiscardActivation(notification.ActivationToken);
    }

    /// <summary>
    /// Takes no lock and does not depend on Initialize. A null or empty label sends nil, which
    /// clears the badge.
    /// </summary>
    internal static void SetDockBadge(string? label)
    {
        if (!BadgeAppKitLoaded.Value) return;
        var pool = Send(Send(GetClass("NSAutoreleasePool"), Selector("alloc")), Selector("init"));
        try
        {
            var application = Send(GetClass("NSApplication"), Selector("sharedApplication"));
            var dockTile = Send(application, Selector("dockTile"));
            if (dockTile != IntPtr.Zero)
                SendVoid(dockTile, Selector("setBadgeLabel:"),
                    string.IsNullOrEmpty(label) ? IntPtr.Zero : ToNSString(label));
        }
        finally
        {
            if (pool != IntPtr.Zero) SendVoid(pool, Selector("drain"));
        }
    }

    /// <summary>
    /// The class is registered at most once per process, and later calls reuse it. Encoding
    /// "v@:@@@" means a void return with self, _cmd and three object arguments, matching
    /// ActivationCallback.
    /// </summary>
    private static IntPtr CreateDelegate()
    {
        var existing = objc_getClass("VellaTorUserNotificationCenterDelegate");
        if (existing == IntPtr.Zero)
        {
            var cls = objc_allocateClassPair(GetClass("NSObject"),
                "VellaTorUserNotificationCenterDelegate", UIntPtr.Zero);
            if (cls == IntPtr.Zero) return IntPtr.Zero;

            var protocol = objc_getProtocol("UNUserNotificationCenterDelegate");
            // A missing protocol is skipped, and the method is still added.
            if (protocol != IntPtr.Zero) class_addProtocol(cls, protocol);
            var selector = Selector("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:");
            var implementation = Marshal.GetFunctionPointerForDelegate(ActivationHandler);
            // A zero return here makes Initialize latch failure.
            if (!class_addMethod(cls, selector, implementation, "v@:@@@")) return IntPtr.Zero;
            objc_registerClassPair(cls);
            existing = cls;
        }

        // The alloc/init instance is owned by _delegate and is not released here.
        return Send(Send(existing, Selector("alloc")), Selector("init"));
    }

    /// <summary>
    /// Builds a memory-stable global block descriptor before the native callback
    /// is handed to UserNotifications. The block is intentionally retained for the
    /// life of the app; notification callbacks are long-lived and singular.
    /// </summary>
    private static IntPtr CreateGlobalBlock(Delegate callback)
    {
        // The block ISA is the address of the _NSConcreteGlobalBlock symbol itself, so the export
        // is used without dereferencing it.
        NativeLibrary.TryLoad(SystemLibrary, out var system);
        var globalBlockIsa = NativeLibrary.GetExport(system, "_NSConcreteGlobalBlock");
        // The descriptor and the literal come from AllocHGlobal and are never freed, so the
        // pointers given to native code stay valid.
        var descriptor = Marshal.AllocHGlobal(Marshal.SizeOf<BlockDescriptor>());
        // On 64-bit the literal is 8+4+4+8+8 = 32 bytes, which is recorded as its size.
        Marshal.StructureToPtr(new BlockDescriptor(0, (ulong)Marshal.SizeOf<BlockLiteral>()),
            descriptor, false);
        var literal = new BlockLiteral(globalBlockIsa, BlockIsGlobal, 0,
            Marshal.GetFunctionPointerForDelegate(callback), descriptor);
        var allocated = Marshal.AllocHGlobal(Marshal.SizeOf<BlockLiteral>());
        Marshal.StructureToPtr(literal, allocated, false);
        return allocated;
    }

    private static void InvokeCompletionHandler(IntPtr block)
    {
        if (block == IntPtr.Zero) return;
        // On 64-bit the invoke pointer sits after the 8-byte isa, the 4-byte flags and the 4-byte
        // reserved field. The block itself is passed as the first argument, as the Block ABI
        // requires.
        var invoke = Marshal.ReadIntPtr(block,
            16 /* isa + flags + reserved */);
        var handler = Marshal.GetDelegateForFunctionPointer<CompletionCallback>(invoke);
        handler(block);
    }

    private static void Report(string cause, IntPtr error)
    {
        // A nil error logs only the cause; otherwise the NSError's localized description is
        // appended.
        var detail = error == IntPtr.Zero ? cause :
            cause + ": " + FromNSString(Send(error, Selector("localizedDescription")));
        DiagLog.Fail("NOTIFY", "native macOS notification", detail);
        // Each failure is also sent as a telemetry notice with fixed tags.
        Telemetry.CaptureNotice("Desktop notification was not delivered (" + detail +
                        "). The sidebar badge still carries the event.", "notify",
            new[] { "native-notification-not-delivered", "macos" });
    }

    private static IntPtr GetClass(string name) => objc_getClass(name);
    private static IntPtr Selector(string name) => sel_registerName(name);

    private static IntPtr ToNSString(string value)
    {
        // The UTF-8 buffer lives only for this message; the NSString returned is autoreleased into
        // the caller's pool.
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return Send(GetClass("NSString"), Selector("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// A nil object and a nil UTF8String both become an empty string, so callers never see null.
    /// </summary>
    private static string FromNSString(IntPtr value)
    {
        if (value == IntPtr.Zero) return string.Empty;
        var utf8 = Send(value, Selector("UTF8String"));
        return utf8 == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(utf8) ?? string.Empty;
    }

    [DllImport(ObjectiveCLibrary)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjectiveCLibrary)]
    private static extern IntPtr objc_getProtocol(string name);

    [DllImport(ObjectiveCLibrary)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjectiveCLibrary)]
    private static extern IntPtr objc_allocateClassPair(IntPtr superclass,
        string name, UIntPtr extraBytes);

    [DllImport(ObjectiveCLibrary)]
    private static extern void objc_registerClassPair(IntPtr cls);

    [DllImport(ObjectiveCLibrary)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addProtocol(IntPtr cls, IntPtr protocol);

    [DllImport(ObjectiveCLibrary)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(IntPtr cls, IntPtr selector,
        IntPtr implementation, string types);

    /// <summary>
    /// Each objc_msgSend overload fixes one native signature, so a selector must be sent through
    /// the overload whose arguments and return match it.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector,
        IntPtr first, IntPtr second, IntPtr third);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector,
        IntPtr first, IntPtr second);

    /// <summary>
    /// Used for requestAuthorizationWithOptions:completionHandler:, whose options argument is a
    /// 64-bit unsigned integer.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector,
        ulong first, IntPtr second);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AuthorizationCallback(IntPtr block, byte granted, IntPtr error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeliveryCallback(IntPtr block, IntPtr error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CompletionCallback(IntPtr block);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ActivationCallback(IntPtr self, IntPtr command,
        IntPtr center, IntPtr response, IntPtr completionHandler);

    /// <summary>
    /// Captured under Gate while authorization is pending; the route is already normalized.
    /// </summary>
    private readonly record struct PendingNotification(string Title, string Body, string Route,
        string ActivationToken);

    /// <summary>
    /// Block ABI descriptor: a reserved field, then the size of the literal, each 64 bits.
    /// </summary>
    private readonly struct BlockDescriptor
    {
        internal readonly ulong Reserved;
        internal readonly ulong Size;
        internal BlockDescriptor(ulong reserved, ulong size)
        {
            Reserved = reserved;
            Size = size;
        }
    }

    /// <summary>
    /// The field order and sizes follow the Block ABI literal layout; the offset 16 used in
    /// InvokeCompletionHandler depends on it.
    /// </summary>
    private readonly struct BlockLiteral
    {
        internal readonly IntPtr Isa;
        internal readonly int Flags;
        internal readonly int Reserved;
        internal readonly IntPtr Invoke;
        internal readonly IntPtr Descriptor;

        internal BlockLiteral(IntPtr isa, int flags, int reserved,
            IntPtr invoke, IntPtr descriptor)
        {
            Isa = isa;
            Flags = flags;
            Reserved = reserved;
            Invoke = invoke;
            Descriptor = descriptor;
        }
    }
}
