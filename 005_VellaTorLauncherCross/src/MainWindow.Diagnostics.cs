/*
 * Drives the in-window feedback for the Support menu's copy-logs action. ShowCopyLogsResult stores
 * a localized key, shows a result toast and restarts a 1.2-second timer whose tick calls
 * ResetCopyLogsFeedback to put the key back to idle. RefreshCopyLogsFeedback is the only place
 * that writes the button text, so culture changes and resets both redraw from the stored key.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

using JsonSerializer = System.Text.Json.JsonSerializer;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// When set, replaces the clipboard write of the Support menu's copy action.
    /// </summary>
    internal Func<string, Task<bool>>? CopyLogsClipboardOverride { get; set; }

    internal Task? PendingCopyLogs { get; private set; }

    /// <summary>
    /// Gives the Support menu's copy action visible, in-window feedback: the button text
    /// flips to the past-tense confirmation and a toast reports the result, then the
    /// button falls back to its idle state.
    /// </summary>
    private void ShowCopyLogsResult(bool copied, bool empty = false, bool noRows = false)
    {
        // An export that found no log rows has nothing to copy either.
        empty |= noRows;
        _copyLogsFeedbackKey = copied ? "Main_Copied" : "Main_Copy";
        RefreshCopyLogsFeedback();
        ShowLocalizedToast(
            "Dash_Logs",
            empty ? "Main_LogsNothingToCopy" : copied ? "Main_LogsCopied" : "Main_CopyFailed",
            null,
            !copied,
            true);
        // The timer, its tick handler and the culture subscription are created once per window, on
        // first use; later calls reuse them.
        if (_copyLogsFeedbackTimer == null)
        {
            _copyLogsFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _copyLogsFeedbackTimer.Tick += (_, _) => ResetCopyLogsFeedback();
            Loc.Instance.CultureChanged += RefreshCopyLogsFeedback;
            // A static event can outlive the window.
            Closed += (_, _) =>
            {
                _copyLogsFeedbackTimer.Stop();
                Loc.Instance.CultureChanged -= RefreshCopyLogsFeedback;
            };
        }
        // Stop then Start restarts the interval, so a second copy within 1200 ms extends the
        // confirmation instead of letting the earlier tick clear it.
        _copyLogsFeedbackTimer.Stop();
        _copyLogsFeedbackTimer.Start();
    }

    private void RefreshCopyLogsFeedback()
    {
        // Calls from another thread are re-posted to the UI thread before the button is touched.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshCopyLogsFeedback);
            return;
        }
        // Once the window is closing, the button is left untouched.
        if (!_isClosing) CopyLogsButton.Content = Loc.T(_copyLogsFeedbackKey);
    }

    private void ResetCopyLogsFeedback()
    {
        _copyLogsFeedbackTimer?.Stop();
        _copyLogsFeedbackKey = "Main_Copy";
        RefreshCopyLogsFeedback();
    }
}
