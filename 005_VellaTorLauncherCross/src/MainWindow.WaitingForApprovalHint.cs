/*
 * These members of the main window report how a right-click shell send ended, snapshot the
 * presence and status shown across views, and keep the waiting-for-approval hint up to date. A
 * shell send result becomes a log line, an optional telemetry notice, and a failure or success
 * message chosen by its verdict. A paste gets a check tied to the account generation captured when
 * it starts. The hint's inputs are stored in fields so that a culture change can rebuild the text
 * on the UI thread.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Logging;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // Logs and reports the outcome of a shell menu send.
    private void ReportShellSend(ShellSendResult result, ManualSendTarget target, string sentTitle, string failedTitle)
    {
        var settled = result.Settled;
        // Busy, NoResult and NotSent each show a failure and return, and Unconfirmed only logs.
        // Any other verdict falls through to the success path below.
        switch (result.Verdict)
        {
            case Services.ShellActions.ShellSendVerdict.Busy:
                DiagLog.Warn("SHELL", "menu send refused: another send is running");
                ShowShellActionResult(failedTitle, Loc.T("Shell_Send_ComposerBusy"), true);
                return;
            case Services.ShellActions.ShellSendVerdict.Unconfirmed:
                // No message is shown here, because a newer send has taken over.
                DiagLog.Warn("SHELL", $"menu send superseded before it reported kind={target.Kind}");
                return;
            case Services.ShellActions.ShellSendVerdict.NoResult:
                DiagLog.Warn("SHELL", "menu send ended without a result");
                Telemetry.CaptureNotice($"Right-click menu send ended without a result (target kind {target.Kind})", "shell-action", "shell-send-no-result");
                ShowShellActionResult(failedTitle, Loc.T("Shell_Send_NotStarted"), true);
                return;
            case Services.ShellActions.ShellSendVerdict.NotSent:
                DiagLog.Warn("SHELL", $"menu send not sent kind={target.Kind}");
                ShowShellActionResult(failedTitle, settled.Message, true);
                return;
        }

        // Only a send that was handed over reaches this point, so only these sends are recorded as
        // recent.
        DiagLog.Ok("SHELL", $"menu send handed over kind={target.Kind}");
        NoteShellRecent(target);
        ShowShellActionResult(sentTitle, settled.Message, false);
    }

    // Snapshot of the presence and status shown across the device, clipboard, send and folder views.
    internal object CaptureStatusTruthEvidence() => new
    {
        Devices = _devices.Select(d => new { d.DeviceId, d.IsOnline, Status = d.StatusLabel }).ToArray(),
        ClipboardDevices = _clipboardDevices.Select(d => new { d.DeviceId, d.IsOnline, Status = d.StatusText }).ToArray(),
        ManualSend = _manualSendView.CapturePresenceEvidence(),
        Folders = _folderViewModels.Select(f => new
        {
            f.FolderId,
            f.StatusText,
            f.DeviceSummary,
            f.ProgressText,
            Chips = f.DeviceChips.Select(d => new { d.DeviceId, d.IsOnline, d.IsPresenceKnown }).ToArray()
        }).ToArray(),
        PresenceFacts = _presenceFacts.Facts.Select(pair => new { pair.Key, pair.Value.HeartbeatUtc, pair.Value.LearnedUtc }).ToArray(),
        ServerClockOffsetMs = _presenceFacts.ServerClockOffset.TotalMilliseconds
    };

    // Lets a paste check that the signed-in account has not changed since it started.
    internal Func<bool> CaptureTextPasteLifetime()
    {
        // The generation is captured once, now. The returned check compares it on each call, so it
        // turns false once the account generation moves on.
        var generation = _accountGeneration.Capture();
        return () => _accountGeneration.IsCurrent(generation);
    }
    internal void ReportTextPasteUnavailable() => ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Main_PasteFailed"));

    // Composes the line under the approval spinner.
    internal static string ComposeWaitingForApprovalHint(string? joiningDeviceName, bool removeOldDevice, bool notSaved)
    {
        // When notSaved is true the name is not used. For example, (null, true, true) gives the
        // not-saved line, a space, then the remove-old-device line.
        var line = notSaved
            ? Loc.T("Main_WaitingForApprovalNotSaved")
            : Loc.TF("Main_WaitingForApprovalHint", joiningDeviceName!);
        return removeOldDevice ? line + " " + Loc.T("Main_WaitingForApprovalRemoveOldDeviceHint") : line;
    }

    // Remembers the hint state so it can be redrawn when the culture changes.
    private void SetWaitingForApprovalHint(string? joiningDeviceName, bool removeOldDevice, bool notSaved = false,
        bool waitingForQuota = false)
    {
        // These fields are stored before the text is set so that a later redraw uses the same
        // inputs. waitingForQuota is not stored, so a redraw rebuilds only the approval line.
        _waitingHintDeviceName = joiningDeviceName;
        _waitingHintRemoveOldDevice = removeOldDevice;
        _waitingHintNotSaved = notSaved;
        // The flag makes the subscription happen once per window, so repeated calls do not stack
        // handlers.
        if (!_waitingHintRelocalizeHooked)
        {
            // Follow culture changes only while this window is open.
            _waitingHintRelocalizeHooked = true;
            Loc.Instance.CultureChanged += RelocalizeWaitingForApprovalHint;
            Closed += (_, _) => Loc.Instance.CultureChanged -= RelocalizeWaitingForApprovalHint;
        }
        WaitingForApprovalHintText.Text = ComposeWaitingForApprovalHint(joiningDeviceName, removeOldDevice, notSaved);
        // A join held by the plan's device limit says so after the approval line.
        if (waitingForQuota)
            WaitingForApprovalHintText.Text += " " + Loc.T("SignIn_Error_PlanDeviceLimit");
    }

    // Switches the hint to the not-saved wording, keeping the joining name and remove option.
    private void MarkWaitingForApprovalHintNotSaved()
    {
        // Passing the name back in keeps the remove option. It also drops any plan-limit suffix,
        // because waitingForQuota defaults to false.
        if (_waitingHintDeviceName is { } deviceName)
        {
            SetWaitingForApprovalHint(deviceName, _waitingHintRemoveOldDevice, notSaved: true);
            return;
        }
        // With no stored name, only the text changes: _waitingHintNotSaved is left as it was, and
        // a redraw leaves this line alone.
        WaitingForApprovalHintText.Text = Loc.T("Main_WaitingForApprovalNotSaved");
    }

    private void ClearWaitingForApprovalHint()
    {
        // A null name makes later redraws skip the hint. The other fields are overwritten on the
        // next set.
        _waitingHintDeviceName = null;
        WaitingForApprovalHintText.Text = string.Empty;
    }

    // Redraws the hint in the current culture, on the UI thread.
    private void RelocalizeWaitingForApprovalHint()
    {
        // CultureChanged may be raised off the UI thread. Posting re-runs this method on the UI
        // thread, where the check then passes.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RelocalizeWaitingForApprovalHint);
            return;
        }
        // The text is rebuilt only while a joining device name is stored, so a cleared hint stays
        // empty.
        if (_waitingHintDeviceName is { } deviceName)
            WaitingForApprovalHintText.Text = ComposeWaitingForApprovalHint(deviceName, _waitingHintRemoveOldDevice, _waitingHintNotSaved);
    }
}
