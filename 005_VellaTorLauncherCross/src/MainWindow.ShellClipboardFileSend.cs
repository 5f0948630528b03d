/*
 * Sends a file's clipboard text to a contact target picked from the shell. ShellSendFlow first
 * admits the send by checking whether the composer holds a draft and waiting for the expected
 * target among the available contact targets. If admission fails, a failure result with a reason
 * is shown. Otherwise the file is read off the UI thread, wrapped in a contact clipboard request
 * and sent through RunShellSendAsync, which makes it the pending contact clipboard send. After
 * reporting, the pending state is cleared only when nothing was sent and this request is still the
 * pending one; every path returns 0.
 */
using Avalonia.Controls;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async Task<int> RunShellClipboardFileSendAsync(string failedTitle, string filePath,
        ManualSendTarget expected)
    {
        if (_isClosing) return 0;
        // Evaluated on each call; yields an empty set while the contact clipboard is unavailable.
        Func<IEnumerable<ManualSendTarget>> contacts = () =>
            !_manualSendView.ContactClipboardAvailable
                ? Array.Empty<ManualSendTarget>()
                : _manualSendView.ContactSendTargets;
        var (admission, admittedTarget) = await VellaTor.Launcher.Cross.Services.ShellActions.ShellSendFlow
            .AdmitAsync(() => _manualSendView.HoldsDraft,
                () => WaitForShellTargetAsync(expected, contacts));
        if (admission != VellaTor.Launcher.Cross.Services.ShellActions.
            ShellSendAdmission.Ready || admittedTarget is not { } target)
        {
            // A busy composer is reported first; otherwise clipboard availability separates a
            // vanished target from an unavailable clipboard.
            ShowShellActionResult(failedTitle, admission ==
                Services.ShellActions.ShellSendAdmission.ComposerBusy
                    ? VellaTor.Core.Localization.Loc.T("Shell_Send_ComposerBusy")
                    : _manualSendView.ContactClipboardAvailable
                        ? VellaTor.Core.Localization.Loc.T("Shell_Send_TargetGone")
                        : VellaTor.Core.Localization.Loc.T("Shell_Clip_Unavailable"), true);
            return 0;
        }
        // Runs on the thread pool so file reading does not block the UI; clipboardReady later
        // picks the success message.
        var (text, clipboardReady) = await System.Threading.Tasks.Task.Run(() =>
            VellaTor.Launcher.Cross.Services.ShellActions.ShellClipboardText.Read(filePath));
        var fileName = Path.GetFileName(filePath);
        var request = new ContactClipboardSendRequest(
            ClipboardBundle.Create(text, null), target.Id, target.DisplayName, false);
        var result = await RunShellSendAsync(fileName, async () =>
        {
            // Retires any earlier pending request's lease and drops the targeted send before this
            // request takes their place.
            _pendingContactClipboardSend?.SendLease.Retire();
            _pendingTargetedClipboardSend = null;
            _manualSendOperation = ManualSendOperation.Clipboard;
            _pendingContactClipboardSend = request;
            await SendContactClipboardAsync(request, BeginTargetedClipboardOperation());
            return VellaTor.Launcher.Cross.Services.ShellActions.ManualSendEnd.Settled;
        });
        // Only a settled result with Sent true gets a message naming the target and file; other
        // outcomes pass through unchanged.
        var settled = result.Settled is { Sent: true } r
            ? r with
            {
                Message = VellaTor.Core.Localization.Loc.TF(
                    clipboardReady ? "Shell_Clip_ContentBody" : "Shell_Clip_NameBody",
                    target.DisplayName, fileName)
            }
            : result.Settled;
        ReportShellSend(result with { Settled = settled },
            target,
            VellaTor.Core.Localization.Loc.TF(
                "Shell_Clip_SentTitle",
                target.DisplayName),
            failedTitle);
        // Reads as (NotSent or NoResult) && still pending; the identity check stops a newer
        // request that started meanwhile from being torn down.
        if (result.Verdict is
            VellaTor.Launcher.Cross.Services.ShellActions.ShellSendVerdict.NotSent or
            VellaTor.Launcher.Cross.Services.ShellActions.ShellSendVerdict.NoResult &&
            ReferenceEquals(_pendingContactClipboardSend, request))
        {
            request.SendLease.Retire();
            _pendingContactClipboardSend = null;
            _manualSendOperation = ManualSendOperation.None;
            _manualSendView.ClearSendStatus();
        }
        return 0;
    }
}
