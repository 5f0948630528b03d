/*
 * Copies the add-device sign-in link to the clipboard and shows brief "Copied" feedback on the
 * add-device overlay. The copy uses AddDeviceClipboardOverride when it is set, otherwise the
 * window clipboard. The result is dropped if the overlay, link, copy generation or account changed
 * during the await. A lazily created timer resets the feedback after each successful copy and is
 * torn down with the window.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QRCoder;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Diagnostics;
using Path = System.IO.Path;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private async Task CopyAddDeviceInviteAsync()
    {
        var text = _deviceLinkUrl;
        if (_isClosing || !((Visual)AddDeviceOverlay).IsVisible || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Feedback is reset before the copy, and the copy and account generations captured next
        // identify this attempt for the check after the await.
        ResetAddDeviceCopyFeedback();
        var copyGeneration = _addDeviceCopyGeneration;
        var accountGeneration = _accountGeneration.Capture();
        bool success;
        try
        {
            // A set override replaces the real clipboard; an exception from either path counts as
            // a failed copy.
            var clipboardOverride = AddDeviceClipboardOverride;
            success = clipboardOverride != null
                ? await clipboardOverride(text).ConfigureAwait(true)
                : await ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, text).ConfigureAwait(true);
        }
        catch
        {
            success = false;
        }
        // Any of these changes means the overlay no longer shows what was copied (the link is
        // compared ordinally), so this result is discarded without feedback or toast.
        if (_isClosing
            || !((Visual)AddDeviceOverlay).IsVisible
            || copyGeneration != _addDeviceCopyGeneration
            || !_accountGeneration.IsCurrent(accountGeneration)
            || !string.Equals(text, _deviceLinkUrl, StringComparison.Ordinal))
        {
            return;
        }

        // Success shows Main_Copied on the button, while failure keeps the Main_Copy label and
        // shows the copy-failed toast.
        _addDeviceCopyFeedbackKey = success ? "Main_Copied" : "Main_Copy";
        RefreshAddDeviceCopyFeedback();
        ShowLocalizedToast("Main_ToastTitle_AddDevice", success ? "Main_SignInLinkCopied" : "Main_CopyFailed", null, !success, true);
        if (!success)
        {
            return;
        }

        // The timer and its handlers are created once, on the first successful copy. Its 1200 ms
        // tick resets the feedback, CultureChanged re-localizes it, and Closed stops the timer and
        // unsubscribes from Loc.Instance.
        if (_addDeviceCopyFeedbackTimer == null)
        {
            _addDeviceCopyFeedbackTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1200)
            };
            _addDeviceCopyFeedbackTimer.Tick += (_, _) => ResetAddDeviceCopyFeedback();
            Loc.Instance.CultureChanged += RefreshAddDeviceCopyFeedback;
            Closed += (_, _) =>
            {
                _addDeviceCopyFeedbackTimer!.Stop();
                Loc.Instance.CultureChanged -= RefreshAddDeviceCopyFeedback;
            };
        }

        // The timer is started after every successful copy.
        _addDeviceCopyFeedbackTimer.Start();
    }
}
