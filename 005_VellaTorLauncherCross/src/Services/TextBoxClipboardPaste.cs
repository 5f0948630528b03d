/*
 * Takes over TextBox paste in every Window so that the clipboard is read asynchronously and the
 * text is inserted only if nothing about the box changed during the read. Install registers the
 * class handler once, and Register adds the handler itself. The handler claims the event and then
 * calls PasteAsync with a clipboard reader, an ownership check and a failure reporter. MainWindow
 * supplies the ownership check and receives the failure notice. PasteAsync snapshots the box
 * before awaiting the read and compares against that snapshot afterward.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System.Runtime.InteropServices;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal static class TextBoxClipboardPaste
{
    private static IDisposable? _registration;

    internal static void Install()
    {
        // ??= keeps the first registration, so repeated Install calls add no second handler,
        // whereas each direct Register call adds one.
        _registration ??= Register();
    }

    internal static IDisposable Register() =>
        TextBox.PastingFromClipboardEvent.AddClassHandler<Window>(
            async (window, args) =>
            {
                // Only the window that actually hosts the source TextBox handles the event, and
                // events already handled are left alone.
                if (args.Handled
                    || args.Source is not TextBox target
                    || TopLevel.GetTopLevel(target) != window)
                {
                    return;
                }

                // The event is claimed before the checks below, so a read-only or disabled box, or
                // a missing clipboard, gets no paste at all rather than the default one.
                args.Handled = true;
                if (target.IsReadOnly || !target.IsEffectivelyEnabled
                    || window.Clipboard is not { } clipboard)
                {
                    return;
                }

                // Outside MainWindow the ownership check always passes.
                var currentOwner = window is MainWindow main
                    ? main.CaptureTextPasteLifetime()
                    : static () => true;
                await PasteAsync(
                    target,
                    window,
                    () => ClipboardReadScope.ReadTextAsync(clipboard),
                    currentOwner,
                    error =>
                    {
                        DiagLog.Warn(
                            "PASTE",
                            $"Clipboard read unavailable: {error.GetType().Name} HRESULT=0x{error.HResult:X8}");
                        if (window is MainWindow mainWindow)
                        {
                            mainWindow.ReportTextPasteUnavailable();
                        }
                    });
            },
            handledEventsToo: false);

    internal static async Task PasteAsync(
        TextBox target,
        Window window,
        Func<Task<string?>> readText,
        Func<bool> currentOwner,
        Action<Exception> reportReadFailure)
    {
        // The text, selection, DataContext and focus are all captured before the await, because
        // the read can take arbitrarily long.
        var originalText = target.Text;
        var start = target.SelectionStart;
        var end = target.SelectionEnd;
        var context = target.DataContext;
        var focus = window.FocusManager?.GetFocusedElement();
        // Passes only if the owner is still current and the box is still in this window, visible,
        // enabled, writable, bound to the same DataContext, with unchanged text and selection.
        // Focus must also be where it was or on the box. For example, typing one character during
        // the read changes Text and drops the paste.
        bool Stable()
        {
            if (!currentOwner()
                || TopLevel.GetTopLevel(target) != window
                || !target.IsEffectivelyVisible
                || !target.IsEffectivelyEnabled
                || target.IsReadOnly
                || !ReferenceEquals(target.DataContext, context)
                || target.Text != originalText
                || target.SelectionStart != start
                || target.SelectionEnd != end)
            {
                return false;
            }
            var currentFocus = window.FocusManager?.GetFocusedElement();
            return ReferenceEquals(currentFocus, focus)
                || ReferenceEquals(currentFocus, target);
        }
        string? text;
        try
        {
            text = await readText();
        }
        catch (Exception ex) when (ex is COMException or TimeoutException)
        {
            // A read failure is reported only while the state is still stable, so a user who has
            // moved on sees no stale warning.
            if (Stable())
            {
                reportReadFailure(ex);
            }
            return;
        }
        // Null or empty clipboard text inserts nothing.
        if (string.IsNullOrEmpty(text) || !Stable())
        {
            return;
        }
        target.SelectedText = text;
    }
}
