/*
 * Produces a cheap token that changes when the system clipboard changes, so callers can compare
 * two ClipboardRevision values instead of reading clipboard contents. Windows supplies the
 * clipboard sequence number, macOS the general pasteboard's change count, and Linux a count of
 * XFixes selection events on a private X11 connection, paired with the current CLIPBOARD owner
 * window. Other platforms, and the native failures caught here, yield null. The X11 path keeps its
 * display connection and counter in static fields guarded by one lock and opens them lazily on the
 * first read that succeeds.
 */
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Identifies the native clipboard content version without reading its bytes.
/// Equality compares every available native field, so implementations that
/// cannot supply an owner must return zero for it rather than omitting it.
/// </summary>
internal readonly record struct ClipboardRevision(long Version, ulong Owner = 0)
{
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Reads native clipboard metadata only. The X11 implementation registers
    /// an owner-change subscription and only queries it for selection-change
    /// events, so an unchanged clipboard is not transferred into this process.
    /// Returning null means the platform cannot provide content identity.
    /// </summary>
    internal static Task<ClipboardRevision?> ReadAsync() =>
        Task.FromResult(Read());

    private static ClipboardRevision? Read()
    {
        if (OperatingSystem.IsWindows())
        {
            // Zero is treated as no sequence number available, so the caller gets null.
            var sequence = GetClipboardSequenceNumber();
            return sequence is 0
                ? null
                : new ClipboardRevision(sequence);
        }

        if (OperatingSystem.IsMacOS())
        {
            return MacRevision.Read();
        }

        return OperatingSystem.IsLinux()
            ? X11Revision.Read()
            : null;
    }

    /// <summary>
    /// Reads the general pasteboard's change count by raw Objective-C messaging; Owner stays zero,
    /// so equality rests on the count alone.
    /// </summary>
    private static class MacRevision
    {
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
        private static extern nint objc_getClass(string name);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
        private static extern nint sel_registerName(string name);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_autoreleasePoolPush")]
        private static extern nint objc_autoreleasePoolPush();

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_autoreleasePoolPop")]
        private static extern void objc_autoreleasePoolPop(nint pool);

        internal static ClipboardRevision? Read()
        {
            var pool = nint.Zero;

            try
            {
                // Push and pop bracket every message below, so objects autoreleased by those
                // messages are freed before returning, even on a thread with no pool of its own.
                pool = objc_autoreleasePoolPush();
                var pasteboardClass = objc_getClass("NSPasteboard");
                // NSPasteboard is registered only once AppKit is loaded; loading the framework and
                // retrying covers a process that has not loaded it yet.
                if (pasteboardClass == nint.Zero)
                {
                    NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
                    pasteboardClass = objc_getClass("NSPasteboard");
                }

                // Both selectors take no arguments, so the two-argument objc_msgSend signature
                // fits; the integer change count comes back in the pointer-sized return value.
                var pasteboard = objc_msgSend(pasteboardClass, sel_registerName("generalPasteboard"));
                if (pasteboard == nint.Zero)
                {
                    return null;
                }

                var count = objc_msgSend(pasteboard, sel_registerName("changeCount"));
                return new ClipboardRevision(count.ToInt64());
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
            finally
            {
                if (pool != nint.Zero)
                {
                    objc_autoreleasePoolPop(pool);
                }
            }
        }
    }

    private static class X11Revision
    {
        // XEvent is a C union with 192 bytes on the mandatory little-endian ABIs.
        // Only the selection event fields consumed by the clipboard owner are read.
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct SelectionEvent
        {
            /// <summary>
            /// Fields follow the XFixes selection-notify event layout; the 192-byte size gives
            /// XNextEvent room to write any event type into this struct.
            /// </summary>
            internal int Type;
            internal nuint Serial;
            internal int SendEvent;
            internal nint Display;
            internal nuint Window;
            internal int Subtype;
            internal nuint Owner;
            internal nuint Selection;
            internal nuint Timestamp;
            internal nuint SelectionTimestamp;
        }

        [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
        private static extern nint XOpenDisplay(nint name);

        [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
        private static extern int XCloseDisplay(nint display);

        [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
        private static extern nuint XDefaultRootWindow(nint display);

        [DllImport("libX11.so.6", EntryPoint = "XCreateSimpleWindow")]
        private static extern nuint XCreateSimpleWindow(
            nint display,
            nuint parent,
            int x,
            int y,
            uint width,
            uint height,
            uint borderWidth,
            nuint border,
            nuint background);

        [DllImport("libX11.so.6", EntryPoint = "XInternAtom")]
        private static extern nuint XInternAtom(
            nint display,
            string name,
            bool onlyIfExists);

        [DllImport("libX11.so.6", EntryPoint = "XGetSelectionOwner")]
        private static extern nuint XGetSelectionOwner(nint display, nuint selection);

        [DllImport("libX11.so.6", EntryPoint = "XSync")]
        private static extern int XSync(
            nint display,
            bool discard);

        [DllImport("libX11.so.6", EntryPoint = "XPending")]
        private static extern int XPending(nint display);

        [DllImport("libX11.so.6", EntryPoint = "XNextEvent")]
        private static extern int XNextEvent(nint display, out SelectionEvent ev);

        [DllImport("libXfixes.so.3", EntryPoint = "XFixesQueryExtension")]
        private static extern bool XFixesQueryExtension(
            nint display,
            out int eventBase,
            out int errorBase);

        [DllImport("libXfixes.so.3", EntryPoint = "XFixesQueryVersion")]
        private static extern bool XFixesQueryVersion(
            nint display,
            ref int major,
            ref int minor);

        [DllImport("libXfixes.so.3", EntryPoint = "XFixesSelectSelectionInput")]
        private static extern void XFixesSelectSelectionInput(
            nint display,
            nuint window,
            nuint selection,
            nuint mask);

        /// <summary>
        /// Serializes every read, because the Xlib connection, the atom, the event base and the
        /// counter are shared static state.
        /// </summary>
        private static readonly object Gate = new();
        private static nint _display;
        private static nuint _window;
        private static nuint _selection;
        private static int _eventBase;
        /// <summary>
        /// Number of CLIPBOARD selection events seen since the connection opened; it only grows.
        /// </summary>
        private static long _revision;

        internal static ClipboardRevision? Read()
        {
            lock (Gate)
            {
                try
                {
                    // _display stays zero after a failed setup, so setup is retried on each call
                    // until it succeeds.
                    if (_display == nint.Zero && !Initialize())
                    {
                        return null;
                    }

                    // The owner is authoritative and an owner's destruction can
                    // be lost after owner death; fetch it independently of the
                    // owner-change notification counter.
                    var owner = XGetSelectionOwner(_display, _selection);
                    // XSync makes the server handle earlier requests and deliver events it has
                    // already generated, so the queue drained below is current as of this call.
                    XSync(_display, false);

                    while (XPending(_display) > 0)
                    {
                        XNextEvent(_display, out var ev);
                        // XFixes selection-notify events carry a type equal to the extension's
                        // event base; each one for CLIPBOARD bumps the counter, so three copies
                        // between reads advance it by three.
                        if (ev.Type == _eventBase && ev.Selection == _selection)
                        {
                            _revision++;
                        }
                    }

                    // Example: a read returns (0, A); another client copies twice, taking
                    // ownership; the next read returns (2, B), unequal in both fields.
                    return new ClipboardRevision(_revision, owner);
                }
                catch (DllNotFoundException)
                {
                    return null;
                }
                catch (EntryPointNotFoundException)
                {
                    return null;
                }
            }
        }

        private static bool Initialize()
        {
            // Opens a dedicated connection to the default display; without one the platform
            // reports no revision.
            var display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
            {
                return false;
            }

            try
            {
                // Requests version 1.0; XFixesQueryVersion overwrites these with the server's
                // version, and a major below 1 rejects the extension.
                var major = 1;
                var minor = 0;
                if (!XFixesQueryExtension(display, out _eventBase, out _) ||
                    !XFixesQueryVersion(display, ref major, ref minor) ||
                    major < 1)
                {
                    return false;
                }

                const uint XfixesSetSelectionOwnerNotifyMask = 1;
                const uint XfixesSelectionWindowDestroyNotifyMask = 2;
                const uint XfixesSelectionClientCloseNotifyMask = 4;
                // The CLIPBOARD atom is created if it does not exist yet, since onlyIfExists is
                // false.
                _selection = XInternAtom(display, "CLIPBOARD", false);
                // An unmapped 1x1 child of the root window exists only to receive the selection
                // events.
                _window = XCreateSimpleWindow(
                    display,
                    XDefaultRootWindow(display),
                    0,
                    0,
                    1,
                    1,
                    0,
                    0,
                    0);

                // Subscribes to a new owner, destruction of the owner's window and disconnection
                // of the owner's client, so each way the CLIPBOARD owner can change raises an
                // event.
                XFixesSelectSelectionInput(
                    display,
                    _window,
                    _selection,
                    XfixesSetSelectionOwnerNotifyMask |
                        XfixesSelectionWindowDestroyNotifyMask |
                        XfixesSelectionClientCloseNotifyMask);

                // Flushes the subscription to the server before the connection is published to
                // Read.
                XSync(display, false);
                _display = display;
                return true;
            }
            finally
            {
                // The display is stored only on success, so every failing path, including
                // exceptions from missing libraries, closes the connection here.
                if (_display != display)
                {
                    XCloseDisplay(display);
                }
            }
        }
    }
}
