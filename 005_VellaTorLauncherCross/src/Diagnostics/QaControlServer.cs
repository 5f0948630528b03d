/*
 * Runs a loopback HTTP listener on a background thread that takes one request at a time, routes it
 * by path and HTTP method, and answers with JSON or PNG bytes. Handlers never touch controls from
 * the listener thread. They marshal that work onto the Avalonia UI thread with Dispatcher.Invoke,
 * or with InvokeAsync whose task the listener thread then blocks on. Controls are found by
 * automation id or Name through one enumeration over every open window's visual tree, with visible
 * controls walked first. The click, text, focus and selection helpers act on what that enumeration
 * finds and record successful actions through QaLogMirror. TryStart is the entry point, and Stop
 * or a listener failure ends the loop and releases the activity guard taken in Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Loopback control channel used by the system-GUI QA runner. It is
/// deliberately small and dependency free: inspect the real visual tree, drive
/// it like a user, and capture the window. This is the launcher side of the
/// "do stuff in the real app and confirm it did it" loop.
///
/// It never runs in a production profile: it only starts when a QA control
/// port is configured, and it refuses to start against an un-isolated profile
/// (see LauncherRuntimeOptions). User-driving actions are mirrored into the
/// launcher's log so the agent can correlate what it drove with what the app saw.
/// </summary>
internal sealed class QaControlServer
{
    /// <summary>
    /// Shared by every response; case-insensitive matching only affects deserialization, so
    /// serialized property names keep the spelling of the anonymous objects.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly int _port;
    /// <summary>
    /// Created with the instance but only listens once Start has added the prefix and started it.
    /// </summary>
    private readonly HttpListener _listener = new();
    private Thread? _thread;
    /// <summary>
    /// Written by Stop on the caller's thread and by Loop on the listener thread, hence volatile.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Held from Start until Stop, or until Loop exits after a listener failure.
    /// </summary>
    private readonly MacAppNapGuard _activity;

    internal bool IsRunning => _running;

    internal QaControlServer(int port, MacAppNapGuard? activity = null)
    {
        _port = port;
        // Tests may inject their own guard; the default follows the current platform.
        _activity = activity ?? MacAppNapGuard.ForCurrentPlatform();
    }

    /// <summary>
    /// Returns a started server or null. Null covers three cases: no port configured, a
    /// non-isolated profile, or a failed start. The caller only needs a null check.
    /// </summary>
    public static QaControlServer? TryStart()
    {
        var port = LauncherRuntimeOptions.QaControlPort;
        if (port == null)
        {
            return null;
        }

        if (!LauncherRuntimeOptions.HasIsolatedQaStorage)
        {
            DiagLog.Step("QA", "QA control port set but profile is not isolated; refusing to start channel");
            return null;
        }

        var server = new QaControlServer(port.Value);
        try
        {
            server.Start();
            return server;
        }
        catch (Exception ex)
        {
            // Releases whatever Start got through. For example, if the prefix was registered but
            // the port was already taken, this closes the listener and drops the guard.
            server.Stop();
            DiagLog.Fail("QA", "QaControlServer.Start", $"port {port}", ex);
            return null;
        }
    }

    /// <summary>
    /// The listener is started before _running is set and the thread launched, so Loop never calls
    /// GetContext on an unstarted listener. If Prefixes.Add or Start throws, _running stays false
    /// and no thread exists.
    /// </summary>
    internal void Start()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        _activity.SetHeld(true);
        _running = true;
        // A background thread does not keep the process alive at shutdown.
        _thread = new Thread(Loop) { IsBackground = true, Name = "qa-control" };
        _thread.Start();
        DiagLog.Ok("QA", $"QA control channel listening on http://127.0.0.1:{_port}/qa/");
        QaLogMirror.Write($"QA control channel listening on 127.0.0.1:{_port}");
    }

    /// <summary>
    /// The listener calls swallow their own exceptions, so Stop can follow a failed Start or be
    /// called twice. Stopping the listener makes a pending GetContext throw, which ends Loop
    /// through its catch path.
    /// </summary>
    public void Stop()
    {
        _running = false;
        try { _listener.Stop(); } catch { /* ignore */ }
        try { _listener.Close(); } catch { /* ignore */ }
        _activity.SetHeld(false);
    }

    /// <summary>
    /// Requests are served strictly one after another. A slow handler, such as the capture-size
    /// poll that can wait about three seconds, delays every request queued behind it.
    /// </summary>
    private void Loop()
    {
        while (_running)
        {
            HttpListenerContext ctx;
            try
            {
                // Blocks until a request arrives, and throws once the listener is stopped or
                // closed.
                ctx = _listener.GetContext();
            }
            catch
            {
                // Any GetContext failure ends the loop for good and drops the guard, so IsRunning
                // reports false even if Stop was never called.
                _running = false;
                _activity.SetHeld(false);
                break;
            }

            try
            {
                // An exception from a handler becomes a 500 carrying its message. If the handler
                // had already written a response, the second write fails and TryWriteJson swallows
                // the error.
                Handle(ctx);
            }
            catch (Exception ex)
            {
                TryWriteJson(ctx, 500, new { ok = false, error = ex.Message });
            }
        }
    }

    /// <summary>
    /// Matching is on the exact path plus, for most endpoints, the method. Health, state,
    /// screenshot, notification-tree, control and log accept any method. A known path with the
    /// wrong method falls through to the default 404.
    /// </summary>
    private void Handle(HttpListenerContext ctx)
    {
        // Only the path is matched here; query-string values are read per endpoint.
        var path = ctx.Request.Url?.AbsolutePath ?? "";
        var method = ctx.Request.HttpMethod;

        switch (path)
        {
            case "/qa/contact-clipboard-lifecycle" when method == "GET":
            {
                // The window call starts on the UI thread, but its task is waited on here on the
                // listener thread, so the UI thread stays free to finish it.
                var task = Dispatcher.UIThread.Invoke(() =>
                    Windows().OfType<MainWindow>().FirstOrDefault()?.QaContactClipboardLifecycleStateAsync());
                // A null task means no MainWindow was open.
                if (task is null)
                {
                    WriteJson(ctx, 404, new { ok = false, error = "no-main-window" });
                    return;
                }
                WriteJson(ctx, 200, task.GetAwaiter().GetResult());
                return;
            }
            case "/qa/contact-clipboard-lifecycle" when method == "POST":
            {
                var body = ReadBody(ctx);
                // JsonField returns string-valued properties only, so clockOffsetUnixMs must be
                // sent as a JSON string; a bare number arrives as an empty string. Missing fields
                // also become empty strings, and the window method decides what is valid.
                var action = JsonField(body, "action") ?? string.Empty;
                var offerId = JsonField(body, "offerId") ?? string.Empty;
                var offset = JsonField(body, "clockOffsetUnixMs") ?? string.Empty;
                var ok = Dispatcher.UIThread.Invoke(() =>
                    Windows().OfType<MainWindow>().FirstOrDefault()?.QaConfigureContactClipboardLifecycle(
                        action, offerId, offset) ?? false);
                WriteJson(ctx, ok ? 200 : 400, new { ok });
                return;
            }
            case "/qa/rehome-release-failure" when method == "POST":
            {
                // A missing window and a rejected request both yield false and so the same 400.
                var ok = Dispatcher.UIThread.Invoke(() =>
                    Windows().OfType<MainWindow>().FirstOrDefault()?.QaShowDeviceRehomeReleaseFailure() ?? false);
                WriteJson(ctx, ok ? 200 : 400, new { ok });
                return;
            }
            case "/qa/health":
            {
                // Never touches the UI thread, so it answers even while the UI thread is busy.
                WriteJson(ctx, 200, new { ok = true, pid = Environment.ProcessId, port = _port });
                break;
            }
            case "/qa/state":
            {
                // The whole snapshot is built inside one UI-thread call, so the tree cannot change
                // partway through the walk.
                WriteJson(ctx, 200, Dispatcher.UIThread.Invoke(ReadState));
                break;
            }
            case "/qa/screenshot":
            {
                // Rendering and encoding happen on the UI thread; only the finished bytes or an
                // error string come back.
                var png = Dispatcher.UIThread.Invoke(CaptureScreenshot);
                if (png.bytes is null)
                {
                    WriteJson(ctx, 404, new { ok = false, error = png.error });
                    break;
                }
                WriteBytes(ctx, 200, "image/png", png.bytes);
                break;
            }
            case "/qa/notification" when method == "POST":
            {
                // Drives a real notification card render with a known kind so the
                // QA agent can inspect what the card actually became.
                var kind = ReadBodyField(ctx, "kind");
                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    return window is null
                        ? (false, "no MainWindow")
                        : window.QaShowNotificationCard(kind);
                });
                // Item1 and Item2 are the success flag and error text returned by the window or by
                // the no-window branch.
                WriteJson(ctx, result.Item1 ? 200 : 400, new { ok = result.Item1, error = result.Item2, kind });
                break;
            }
            case "/qa/banner" when method == "POST":
            {
                // Forces a slot banner render through the main window so the QA
                // agent can inspect the real banner UI.
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                // visible is true unless the field is exactly "false" in any case, and mandatory
                // is false unless it is "true". The values must be JSON strings: a JSON boolean
                // false reads as null, which leaves visible true.
                var visible = !string.Equals(JsonField(body, "visible"), "false", StringComparison.OrdinalIgnoreCase);
                var mandatory = string.Equals(JsonField(body, "mandatory"), "true", StringComparison.OrdinalIgnoreCase);
                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    return window is null
                        ? (false, "no MainWindow")
                        : window.QaSetSlotBanner(id, visible, mandatory);
                });
                WriteJson(ctx, result.Item1 ? 200 : 400, new { ok = result.Item1, error = result.Item2, id });
                break;
            }
            case "/qa/culture" when method == "POST":
            {
                // Flips Loc.Instance.SetCulture so the QA agent can confirm the
                // UI re-resolves its text after a language change.
                var code = ReadBodyField(ctx, "code");
                var ok = Dispatcher.UIThread.Invoke(() =>
                {
                    // A blank code is rejected before Loc is touched and yields 400.
                    if (string.IsNullOrWhiteSpace(code)) return false;
                    VellaTor.Core.Localization.Loc.Instance.SetCulture(code, false);
                    return true;
                });
                WriteJson(ctx, ok ? 200 : 400, new { ok, code });
                break;
            }
            case "/qa/notification-tree":
            {
                WriteJson(ctx, 200, Dispatcher.UIThread.Invoke(ReadNotificationTree));
                break;
            }
            case "/qa/control":
            {
                // Here the id comes from the query string, while click, set-text, focus and select
                // read it from the JSON body.
                var id = ctx.Request.QueryString["id"] ?? "";
                var info = Dispatcher.UIThread.Invoke(() => ReadControl(id));
                if (info is null)
                {
                    WriteJson(ctx, 404, new { ok = false, error = $"no control '{id}'" });
                    break;
                }
                WriteJson(ctx, 200, info);
                break;
            }
            case "/qa/click" when method == "POST":
            {
                var id = ReadBodyField(ctx, "id");
                // A missing control and a non-clickable control both map to 404; the error text
                // tells them apart.
                var result = Dispatcher.UIThread.Invoke(() => Invoke(id));
                WriteJson(ctx, result.Item1 ? 200 : 404, new { ok = result.Item1, error = result.Item2, invoked = result.Item3 });
                break;
            }
            case "/qa/accept-membership" when method == "POST":
            {
                // InvokeAsync lets the window's async method await on the UI thread without
                // blocking it; only the listener thread blocks in GetResult.
                var result = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (window is null)
                    {
                        return (false, "no MainWindow");
                    }

                    return await window.QaAcceptPendingMembershipAsync();
                }).GetAwaiter().GetResult();
                WriteJson(ctx, result.Item1 ? 200 : 404, new
                {
                    ok = result.Item1,
                    error = result.Item2
                });
                break;
            }
            case "/qa/folder-invite" when method == "POST":
            {
                var body = ReadBody(ctx);
                var folderId = JsonField(body, "folderId");
                var result = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (window is null)
                    {
                        // The explicit string? cast gives both branches the same tuple type.
                        return (false, "no MainWindow", (string?)null);
                    }

                    return await window.QaCreateFolderInviteAsync(folderId);
                }).GetAwaiter().GetResult();
                WriteJson(ctx, result.Item1 ? 200 : 404, new
                {
                    ok = result.Item1,
                    error = result.Item2,
                    joinUrl = result.Item3
                });
                break;
            }
            case "/qa/join-folder" when method == "POST":
            {
                var body = ReadBody(ctx);
                var joinUrl = JsonField(body, "joinUrl");
                var localPath = JsonField(body, "localPath");
                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    return window is null ? (false, "no MainWindow") : window.QaStartFolderJoin(joinUrl, localPath);
                });
                // 202 means the join was started, not that it has finished.
                WriteJson(ctx, result.Item1 ? 202 : 404, new { ok = result.Item1, error = result.Item2 });
                break;
            }
            case "/qa/contact-folder-state" when method == "POST":
            {
                // Asks the main window for the requested capture size, polls until
                // the native resize has landed, then applies the requested
                // contact-folder visual state.
                var body = ReadBody(ctx);
                var state = JsonField(body, "state");
                // JsonInt accepts a JSON number or a numeric string. A missing or unparsable value
                // passes through as null.
                var width = JsonInt(body, "width");
                var height = JsonInt(body, "height");
                var request = Dispatcher.UIThread.Invoke(() =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    return window is null ? (false, "no MainWindow", false) : window.QaRequestCaptureSize(width, height);
                });
                if (!request.Item1)
                {
                    WriteJson(ctx, 400, new { ok = false, error = request.Item2, state, width = 0, height = 0 });
                    break;
                }

                // Polls at most 150 times at 20 ms, about three seconds, until the window reports
                // the size has landed (Item3). When polling runs out, the state is still applied
                // and the response reports the size actually used. If the window disappears
                // mid-poll, Item3 stays false and polling runs to the limit.
                for (var polls = 0; polls < 150 && !request.Item3; polls++)
                {
                    Thread.Sleep(20);
                    request = Dispatcher.UIThread.Invoke(() =>
                    {
                        var window = Windows().OfType<MainWindow>().FirstOrDefault();
                        return window is null ? (false, "no MainWindow", false) : window.QaRequestCaptureSize(width, height);
                    });
                }

                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    return window is null
                        ? (false, "no MainWindow", 0d, 0d)
                        : window.QaApplyContactFolderVisualState(state, width, height);
                });
                WriteJson(ctx, result.Item1 ? 200 : 400, new
                {
                    ok = result.Item1,
                    error = result.Item2,
                    state,
                    width = result.Item3,
                    height = result.Item4
                });
                break;
            }
            case "/qa/set-text" when method == "POST":
            {
                var body = ReadBody(ctx);
                // An empty id never matches, because EnumerateNamedControls skips controls without
                // an id, so it ends as a 404.
                var id = JsonField(body, "id") ?? "";
                var text = JsonField(body, "text") ?? "";
                var result = Dispatcher.UIThread.Invoke(() => SetText(id, text));
                WriteJson(ctx, result.Item1 ? 200 : 404, new { ok = result.Item1, error = result.Item2, invoked = result.Item3 });
                break;
            }
            case "/qa/focus" when method == "POST":
            {
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                // Unlike set-text, a missing text stays null, which means focus only and leaves
                // the content alone.
                var text = JsonField(body, "text");
                var result = Dispatcher.UIThread.Invoke(() => FocusControl(id, text));
                WriteJson(ctx, result.Item1 ? 200 : 404, new { ok = result.Item1, error = result.Item2, invoked = result.Item3, focused = result.Item4 });
                break;
            }
            case "/qa/log":
            {
                // A missing or non-numeric tail defaults to 200 lines. TailLog raises anything
                // below 1 to one line.
                var tital = int.TryParse(ctx.Request.QueryString["tail"], out var n) ? n : 200;
                WriteJson(ctx, 200, new { ok = true, lines = TailLog(tital) });
                break;
            }
            case "/qa/pick" when method == "POST":
            {
                // Queues the path(s) that the next folder/file picker will return.
                QaPickerBridge.PickKind kind;
                IReadOnlyList<string> localPaths;
                string? pickerError;
                if (!QaPickerBridge.TryParseRequest(ReadBody(ctx), out kind, out localPaths, out pickerError))
                {
                    WriteJson(ctx, 400, new { ok = false, error = pickerError });
                    break;
                }

                var pickerKind = kind == QaPickerBridge.PickKind.Folder ? "folder" : "file";
                // Several file paths are queued as one multi-file pick. A folder request, or a
                // single file, queues only the first path. Indexing localPaths[0] relies on a
                // successful parse yielding at least one path.
                if (kind == QaPickerBridge.PickKind.File && localPaths.Count > 1)
                {
                    QaPickerBridge.EnqueueFiles(localPaths);
                }
                else
                {
                    QaPickerBridge.Enqueue(kind, localPaths[0]);
                }

                WriteJson(ctx, 200, new
                {
                    ok = true,
                    kind = pickerKind,
                    localPath = localPaths.Count == 1 ? localPaths[0] : null,
                    localPaths
                });
                break;
            }
            case "/qa/open-recover" when method == "POST":
            {
                var body = ReadBody(ctx);
                var folderId = JsonField(body, "folder");
                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var window = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (window is null)
                    {
                        return (false, "no MainWindow");
                    }

                    // The window method returns nothing, so any open MainWindow counts as success,
                    // even with a null folder.
                    window.QaOpenRecoverDeleted(folderId);
                    return (true, (string?)null);
                });
                WriteJson(ctx, result.Item1 ? 200 : 404, new { ok = result.Item1, error = result.Item2, folder = folderId });
                break;
            }
            case "/qa/select" when method == "POST":
            {
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                var value = JsonField(body, "value");
                var indexRaw = JsonField(body, "index");
                // Both index and value are read as strings. For a ComboBox a valid index wins; for
                // a ListBox value is only a fallback index.
                var result = Dispatcher.UIThread.Invoke(() => SelectComboItem(id, value, indexRaw));
                WriteJson(ctx, result.Item1 ? 200 : 404,
                    new { ok = result.Item1, error = result.Item2, invoked = result.Item3, selected = result.Item4 });
                break;
            }
            case "/qa/clipboard" when method == "GET":
            {
                // The async path lets the clipboard read complete through later UI-thread work;
                // only the listener thread blocks. Any failure maps to 500.
                var read = Dispatcher.UIThread.InvokeAsync(ReadClipboardTextAsync).GetAwaiter().GetResult();
                WriteJson(ctx, read.ok ? 200 : 500, new
                {
                    ok = read.ok,
                    text = read.text,
                    error = read.error
                });
                break;
            }
            case "/qa/clipboard" when method == "POST":
            {
                // A missing text field becomes an empty string, which is what gets written to the
                // clipboard.
                var text = ReadBodyField(ctx, "text");
                var write = Dispatcher.UIThread.InvokeAsync(() => SetClipboardTextAsync(text)).GetAwaiter().GetResult();
                WriteJson(ctx, write.ok ? 200 : 500, new
                {
                    ok = write.ok,
                    error = write.error
                });
                break;
            }
            default:
            {
                WriteJson(ctx, 404, new { ok = false, error = $"unknown endpoint {method} {path}" });
                break;
            }
        }
    }

    // --- UI-thread controllers (the caller marshals via Dispatcher) ----------

    private static object ReadState()
    {
        // EnumerateNamedControls has already dropped duplicate ids, so each key maps to the first
        // control found with that id, preferring a visible one.
        var controls = new Dictionary<string, object?>();
        foreach (var (id, control) in EnumerateNamedControls())
        {
            controls[id] = Describe(control);
        }

        var windows = new List<object>();
        foreach (var window in Windows())
        {
            windows.Add(new
            {
                title = window.Title ?? "",
                active = window.IsActive,
                visible = window.IsVisible
            });
        }

        // route is null when no control is named Shell or it has no readable CurrentRoute.
        // statusTruth is null when no MainWindow is open.
        return new
        {
            ok = true,
            route = CurrentRoute(),
            windows,
            controls,
            statusTruth = Windows().OfType<MainWindow>().FirstOrDefault()?.CaptureStatusTruthEvidence()
        };
    }

    /// <summary>
    /// Choose the live window for a real-application screenshot: a visible
    /// window, preferring the active one and, among those, one with an owner,
    /// so an open modal dialog is captured rather than the shell beneath it.
    /// </summary>
    internal static Window? SelectScreenshotWindow(IEnumerable<Window> windows)
    {
        // true sorts before false, and the sorts are stable, so ties keep the lifetime's window
        // order. For example, an inactive main window and an active owned dialog yield the dialog.
        // With both inactive, the owned window wins. Null means nothing is visible.
        return windows
            .Where(w => w.IsVisible)
            .OrderByDescending(w => w.IsActive)
            .ThenByDescending(w => w.Owner is not null)
            .FirstOrDefault();
    }

    private static (byte[]? bytes, string? error) CaptureScreenshot()
    {
        // Prefer the visible + active top-level window so an open modal dialog
        // gets captured rather than the main shell that sits beneath it.
        var preferred = SelectScreenshotWindow(Windows());

        if (preferred is null)
        {
            return (null, "no visible window");
        }

        // Rendering at 96 DPI maps one device-independent unit to one pixel. The ceiling and the
        // floor of 1 cover fractional and zero sizes: a 799.5 by 0 client area becomes an 800 by 1
        // bitmap.
        var size = preferred.ClientSize;
        using var bitmap = new RenderTargetBitmap(
            new PixelSize(
                Math.Max(1, (int)Math.Ceiling(size.Width)),
                Math.Max(1, (int)Math.Ceiling(size.Height))),
            new Avalonia.Vector(96, 96));
        bitmap.Render(preferred);

        using var stream = new MemoryStream();
        // The endpoint sends these bytes as image/png.
        bitmap.Save(stream);
        return (stream.ToArray(), null);
    }

    /// <summary>
    /// Scans the same enumeration as Find, so it describes the same first match Find would act on.
    /// </summary>
    private static object? ReadControl(string id)
    {
        foreach (var (name, control) in EnumerateNamedControls())
        {
            if (name != id)
            {
                continue;
            }

            return Describe(control);
        }

        return null;
    }

    private static object ReadNotificationTree()
    {
        // Keeps every visual across all windows whose own type, or any ancestor's type, has a full
        // name containing "Notification". Results come in window order, then tree order.
        var visuals = Windows()
            .SelectMany(window => window.GetVisualDescendants())
            .Where(visual => HasNotificationAncestor(visual))
            .Select(DescribeVisual)
            .ToList();

        return new
        {
            ok = true,
            visuals
        };
    }

    private static bool HasNotificationAncestor(Visual visual)
    {
        var type = visual.GetType();
        // The match is ordinal and case-sensitive on the full name including the namespace, so a
        // namespace segment containing the word also qualifies.
        return type.FullName?.Contains("Notification", StringComparison.Ordinal) == true ||
               visual.GetVisualAncestors().Any(ancestor => ancestor.GetType().FullName?.Contains("Notification", StringComparison.Ordinal) == true);
    }

    private static object DescribeVisual(Visual visual)
    {
        var control = visual as Control;
        // For content controls, text repeats content; visuals that are neither type report null
        // text.
        var text = visual switch
        {
            TextBlock t => t.Text,
            ContentControl c => c.Content?.ToString(),
            _ => null
        };

        return new
        {
            type = visual.GetType().FullName,
            text,
            content = (visual as ContentControl)?.Content?.ToString(),
            opacity = visual.Opacity,
            visible = visual.IsVisible,
            bounds = new { x = visual.Bounds.X, y = visual.Bounds.Y, width = visual.Bounds.Width, height = visual.Bounds.Height },
            foreground = ReadVisualProperty(visual, "Foreground"),
            background = ReadVisualProperty(visual, "Background")
        };
    }

    private static string? ReadVisualProperty(Visual visual, string propertyName)
    {
        // Looks the property up by reflection on the runtime type. Null when the type has no such
        // public property or its value is null.
        return visual.GetType().GetProperty(propertyName)?.GetValue(visual)?.ToString();
    }

    private static object Describe(Control c)
    {
        // The order of cases matters. A ComboBox or ListBox is an ItemsControl and reports its
        // visible child text, while a Button falls to the ContentControl case and reports its
        // content's ToString.
        var text = c switch
        {
            TextBox tb => tb.Text,
            TextBlock tx => tx.Text,
            // Items controls expose their user-visible value through child
            // TextBlocks; join the effectively visible, non-empty ones.
            ItemsControl ic => string.Join("\n", ic.GetVisualDescendants()
                .OfType<TextBlock>()
                .Where(t => t.IsEffectivelyVisible)
                .Select(t => t.Text)
                .Where(t => !string.IsNullOrEmpty(t))),
            ContentControl cc => cc.Content?.ToString(),
            _ => null
        };

        // A ToggleButton can report null when indeterminate. Controls that are neither a
        // ToggleButton nor a TetherSwitch also report null.
        bool? on = c is ToggleButton tbn ? tbn.IsChecked : (c is TetherSwitch ts ? ts.IsOn : null);

        // type is the short name here, unlike DescribeVisual's full name.
        return new
        {
            type = c.GetType().Name,
            visible = c.IsEffectivelyVisible,
            enabled = c.IsEffectivelyEnabled,
            text,
            isOn = on
        };
    }

    /// <summary>
    /// Drives a control the way a user would, by identity rather than by
    /// coordinates so it survives layout changes:
    /// a TetherSwitch flips, a ToggleButton toggles, a
    /// Button fires Click / its command.
    /// </summary>
    private static (bool ok, string? error, string? invoked) Invoke(string id)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id);
        }

        // ToggleButton is itself a Button, so its case must come before Button. Otherwise check
        // boxes and toggles would only raise Click instead of flipping IsChecked.
        switch (control)
        {
            case TetherSwitch sw:
                sw.IsOn = !sw.IsOn;
                break;
            case ToggleButton tb:
                // An indeterminate null counts as false, so it becomes true.
                tb.IsChecked = !(tb.IsChecked ?? false);
                break;
            case Button btn:
                // Raising ClickEvent directly reaches Click handlers only, so the bound command is
                // run separately, and only if CanExecute agrees with the same parameter.
                btn.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                if (btn.Command is { } cmd && cmd.CanExecute(btn.CommandParameter))
                {
                    cmd.Execute(btn.CommandParameter);
                }
                break;
            default:
                return (false, $"control '{id}' is {control.GetType().Name}, not clickable", id);
        }

        // Only successful actions reach the mirror log.
        QaLogMirror.Write($"QA click -> {id}");
        return (true, null, id);
    }

    /// <summary>
    /// Enters text into a named TextBox by assigning its Text, which raises the
    /// control's normal change and binding-update paths.
    /// </summary>
    private static (bool ok, string? error, string? invoked) SetText(string id, string text)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id);
        }
        if (control is not TextBox tb)
        {
            return (false, $"control '{id}' is {control.GetType().Name}, not a TextBox", id);
        }

        tb.Text = text;
        // The mirror records the length rather than the text itself.
        QaLogMirror.Write($"QA set-text -> {id} ({text.Length} chars)");
        return (true, null, id);
    }

    /// <summary>
    /// Moves keyboard focus to a named control. An optional <c>text</c> is
    /// also written into it when the control is a TextBox, with the caret
    /// placed at the end.
    /// </summary>
    private static (bool ok, string? error, string? invoked, bool focused) FocusControl(string id, string? text)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id, false);
        }
        // Non-input controls are refused before any focus attempt.
        if (control is not InputElement focusable)
        {
            return (false, $"control '{id}' is {control.GetType().Name}, not focusable", id, false);
        }
        // Focus can fail without throwing, so ok stays true while focused reports the actual
        // IsFocused afterwards.
        focusable.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        if (text is not null && control is TextBox tb)
        {
            tb.Text = text;
            // The text is written after focusing, and the caret is moved to the end of the new
            // text.
            tb.CaretIndex = text.Length;
        }
        QaLogMirror.Write($"QA focus -> {id} (focused={focusable.IsFocused})");
        return (true, null, id, focusable.IsFocused);
    }

    /// <summary>
    /// Selects an item of a named ListBox (by index) or ComboBox (by index, or
    /// by tag or content match). Assigning the selection drives the same
    /// SelectionChanged and binding path a user's pick travels; the popup is
    /// never opened.
    /// </summary>
    private static (bool ok, string? error, string? invoked, string? selected) SelectComboItem(
        string id, string? value, string? indexRaw)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id, null);
        }
        if (control is ListBox lb)
        {
            // For a ListBox, value serves as the index when index is absent: {"value":"2"} selects
            // item 2. An out-of-range or non-numeric index is an error.
            if (!int.TryParse(indexRaw ?? value, out var listIndex) ||
                !TrySelectListBoxItem(lb, listIndex))
            {
                return (false, $"invalid ListBox index for '{id}'", id, null);
            }

            return (true, null, id, lb.SelectedItem?.ToString());
        }
        if (control is not ComboBox combo)
        {
            return (false, $"control '{id}' is {control.GetType().Name}, not a ComboBox or ListBox", id, null);
        }

        // A valid index wins. An out-of-range index falls back to matching by value: index "9" on
        // a three-item box with value "Dark" selects by value, and without a value it is an error.
        if (int.TryParse(indexRaw, out var index) && index >= 0 && index < combo.ItemCount)
        {
            combo.SelectedIndex = index;
        }
        else if (!string.IsNullOrEmpty(value))
        {
            var match = -1;
            for (var i = 0; i < combo.ItemCount; i++)
            {
                var item = combo.Items[i];
                // Tag comes from ComboBoxItem-style items or any Control, and content falls back
                // to the item's ToString for plain data items. The match is ordinal and
                // case-sensitive, and the first match wins.
                var tag = (item as ContentControl)?.Tag?.ToString() ?? (item as Control)?.Tag?.ToString();
                var content = (item as ContentControl)?.Content?.ToString() ?? item?.ToString();
                if (string.Equals(tag, value, StringComparison.Ordinal) ||
                    string.Equals(content, value, StringComparison.Ordinal))
                {
                    match = i;
                    break;
                }
            }

            if (match < 0)
            {
                return (false, $"no ComboBox item on '{id}' with tag/content == '{value}'", id, null);
            }

            combo.SelectedIndex = match;
        }
        else
        {
            return (false, "provide 'index' or 'value'", id, null);
        }

        // Reports the item's content text when the item is a ContentControl, otherwise its
        // ToString.
        var selected = (combo.SelectedItem as ContentControl)?.Content?.ToString() ?? combo.SelectedItem?.ToString();
        QaLogMirror.Write($"QA select -> {id} index={combo.SelectedIndex}");
        return (true, null, id, selected);
    }

    private static Task<(bool ok, string? text, string? error)> ReadClipboardTextAsync()
    {
        return ReadClipboardTextAsync(FirstClipboard());
    }

    /// <summary>
    /// QA's read of the platform clipboard through the same
    /// <see cref="DesktopClipboardAdapter"/> the app itself uses, with nothing
    /// layered over it. An injected <see cref="IClipboard"/> serves as a test seam.
    ///
    /// This must not synchronously block the Avalonia UI thread: a clipboard
    /// read may only complete through later UI-thread work.
    /// </summary>
    internal static async Task<(bool ok, string? text, string? error)> ReadClipboardTextAsync(IClipboard? clipboard)
    {
        // No window with a clipboard means the adapter is never called.
        if (clipboard is null)
        {
            return (false, null, "provider_unavailable");
        }

        try
        {
            // An absent data object yields success with null text, so an empty clipboard reads as
            // ok rather than an error.
            return await DesktopClipboardAdapter.Current.ReadAsync(clipboard, async read =>
            {
                var value = read.Data is null ? null : await read.Data.TryGetTextAsync();
                return (true, value, (string?)null);
            }, CancellationToken.None);
        }
        catch (TimeoutException)
        {
            // Timeouts are reported distinctly; every other exception collapses into
            // read_unavailable.
            return (false, null, "timeout");
        }
        catch
        {
            return (false, null, "read_unavailable");
        }
    }

    private static Task<(bool ok, string? error)> SetClipboardTextAsync(string? text)
    {
        return SetClipboardTextAsync(FirstClipboard(), text);
    }

    /// <summary>
    /// QA's write through the SAME <see cref="DesktopClipboardAdapter"/> seam the
    /// app itself publishes through: a bare text route over the platform IClipboard.
    /// QA and the app must not be able to publish different routes for the same scenario.
    /// </summary>
    internal static async Task<(bool ok, string? error)> SetClipboardTextAsync(IClipboard? clipboard, string? text)
    {
        // Unlike the read path, a null clipboard is handed to the adapter, which decides the
        // failure reason. A null text still produces a text item.
        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(DataFormat.Text, text));
        var result = await DesktopClipboardAdapter.Current.PublishAsync(clipboard, data);
        return (result.Succeeded, result.Reason);
    }

    /// <summary>
    /// Returns the first window, in lifetime order, that exposes a clipboard.
    /// </summary>
    private static IClipboard? FirstClipboard()
    {
        foreach (var window in Windows())
        {
            var c = window.Clipboard;
            if (c != null)
            {
                return c;
            }
        }
        return null;
    }

    private static IReadOnlyList<Window> Windows()
    {
        // Outside a classic desktop lifetime, or before an application exists, the list is empty.
        // Every control lookup then finds nothing, and endpoints that need a window report that
        // none is open.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return lifetime.Windows;
        }

        return Array.Empty<Window>();
    }

    /// <summary>
    /// Enumerates controls that carry an AutomationProperties.AutomationId
    /// (or, failing that, a Name) across all open windows.
    /// </summary>
    private static IEnumerable<(string id, Control control)> EnumerateNamedControls()
    {
        return EnumerateNamedControls(Windows());
    }

    /// <summary>
    /// Entry point for <see cref="EnumerateNamedControls()"/> over an explicit
    /// set of windows. Effectively-visible controls are walked first, so the
    /// first occurrence of a duplicate id is a visible one where there is one.
    /// </summary>
    internal static IEnumerable<(string id, Control control)> EnumerateNamedControls(IEnumerable<Window> windows)
    {
        // Ids compare ordinally and case-sensitively.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The whole tree is collected and ordered before the first yield. The stable sort keeps
        // tree order within the visible and hidden groups, so a visible "Save" is found before a
        // hidden "Save" on another page.
        foreach (var visual in windows
                     .SelectMany(w => w.GetVisualDescendants())
                     .OrderByDescending(v => v.IsEffectivelyVisible))
        {
            if (visual is not Control control)
            {
                continue;
            }

            // An automation id takes precedence over Name, so a control with both is reachable
            // only by its automation id.
            var id = AutomationProperties.GetAutomationId(control);
            if (string.IsNullOrEmpty(id))
            {
                id = control.Name;
            }

            // Controls without an id are skipped, and later controls reusing an id are dropped.
            if (string.IsNullOrEmpty(id) || !seen.Add(id))
            {
                continue;
            }

            yield return (id, control);
        }
    }

    /// <summary>
    /// Every call walks all windows again, so a lookup always sees the current tree.
    /// </summary>
    private static Control? Find(string id)
    {
        foreach (var (name, control) in EnumerateNamedControls())
        {
            if (name != id)
            {
                continue;
            }

            return control;
        }

        return null;
    }

    internal static bool TrySelectListBoxItem(ListBox list, int index)
    {
        // Negative and past-end indexes are rejected without touching the current selection.
        if (index < 0 || index >= list.ItemCount)
        {
            return false;
        }

        list.SelectedIndex = index;
        return true;
    }

    private static string? CurrentRoute()
    {
        try
        {
            // Reads CurrentRoute by reflection from whatever control carries the Shell id. Any
            // failure yields null, so /qa/state still answers.
            var shell = Find("Shell");
            return shell?.GetType().GetProperty("CurrentRoute")?.GetValue(shell)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static List<string> TailLog(int tail)
    {
        try
        {
            var path = LauncherRuntimeOptions.GetVellaTorPath("launcher-user.log");
            if (!File.Exists(path))
            {
                return new List<string>();
            }

            // The whole file is read on every request, then sliced.
            var lines = File.ReadAllLines(path);
            // With 500 lines and tail 200, start is 300. With 50 lines, start is 0. A tail of 0 or
            // below still returns the last line.
            var start = Math.Max(0, lines.Length - Math.Max(1, tail));
            return lines[start..].ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    // --- plumbing ------------------------------------------------------------

    private static string ReadBody(HttpListenerContext ctx)
    {
        // Falls back to UTF-8 when the request declares no encoding. Reading consumes the stream,
        // so each handler reads the body once and parses fields from that string.
        using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string ReadBodyField(HttpListenerContext ctx, string field)
    {
        return JsonField(ReadBody(ctx), field) ?? "";
    }

    /// <summary>
    /// Parses the body again for each field and returns string values only. A non-string value,
    /// invalid JSON or a non-object root all yield null through the catch.
    /// </summary>
    private static string? JsonField(string body, string field)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty(field, out var el) ? el.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static int? JsonInt(string body, string field)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty(field, out var el)) return null;
            // 640 and "640" both give 640; 640.5, "abc" or true give null.
            return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n) ? n
                : el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var s) ? s
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteJson(HttpListenerContext ctx, int status, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        // Content length is set before writing, and closing the output stream completes the
        // response.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    private static void WriteBytes(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Only Loop's error path uses this, where a response may already have been sent.
    /// </summary>
    private static void TryWriteJson(HttpListenerContext ctx, int status, object payload)
    {
        try
        {
            WriteJson(ctx, status, payload);
        }
        catch
        {
            // response already begun; nothing more to do
        }
    }
}
