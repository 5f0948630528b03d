/*
 * Handles the case where this device needs the account's contact key approved from another device.
 * A notification captures the account generation and posts to the UI thread, where the request is
 * dropped if the window is closing or the account has changed. Otherwise it starts an observed
 * request that sends any exception to the diagnostic log and telemetry. Automatic requests are
 * throttled and run one at a time through a gate. The coordinator and saved request records run
 * their work only while the captured generation is current, and they recheck the process custody,
 * the prepared bearer and the own E2E key first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using System.Threading;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private void NoteOwnDeviceKeyApprovalRequired(bool fromUserAction = false)
    {
        // The generation is captured before posting, so a sign-out or account switch before the
        // posted callback runs turns it into a no-op.
        var generation = _accountGeneration.Capture();
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !_accountGeneration.IsCurrent(generation)) return;
            // The task is fire-and-forget, and the observed wrapper catches every exception so
            // none goes unobserved.
            _ = RequestOwnDeviceKeyApprovalObservedAsync(fromUserAction);
        });
    }

    private async Task RequestOwnDeviceKeyApprovalObservedAsync(bool fromUserAction, bool fromActivation = false)
    {
        try { await RequestOwnDeviceKeyApprovalAsync(fromUserAction, fromActivation); }
        catch (Exception ex)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-request", "request unavailable", ex);
            Telemetry.CaptureError("This device needs the account's contact key set from another device, but the approval request threw.", ex);
        }
    }

    private ContactClipboardCoordinator OwnDeviceKeyCoordinator(OwnDeviceKeyContext context)
    {
        Func<string, TimeSpan, HttpClient> buildClient = BuildAccountBearerClient;
        var wire = new ContactClipboardWireClient(context.Server, context.Token, context.Device, buildClient);
        // The coordinator gets two callbacks: a plain context check, and an executor that runs an
        // action only if the context's generation is still current.
        return new(
            GetOrCreateContactClipboardSecurityStore(CancellationToken.None),
            wire,
            context.Server,
            context.Participant,
            ct => CheckOwnDeviceKeyContext(context, ct),
            action => _accountGeneration.TryExecuteIfCurrent(context.Generation, () =>
            {
                // The context is checked again inside the executor, so a change between scheduling
                // and running throws instead of acting on a stale session.
                CheckOwnDeviceKeyContext(context, CancellationToken.None);
                return action();
            }));
    }

    private void CheckOwnDeviceKeyContext(OwnDeviceKeyContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!MacOwnKeyCustody.IsCurrentProcessCustody()) throw new ManualTransferE2eException("manual_e2e_session_changed");
        ReadPreparedParticipantBearer(context.Server, context.Owner, context.Device, context.Generation, context.Participant);
        // If this process's own E2E public key differs from the one captured in the context, the
        // session counts as changed.
        if (TryGetOwnE2ePublicKey() != context.E2eKey) throw new ManualTransferE2eException("manual_e2e_session_changed");
    }

    private bool SaveOwnDeviceKeyRequest(OwnDeviceKeyContext context, OwnDeviceKeyRequestRecord record)
    {
        return _accountGeneration.TryExecuteIfCurrent(context.Generation, () =>
        {
            CheckOwnDeviceKeyContext(context, CancellationToken.None);
            return OwnDeviceKeyRequestRecord.Save(context.Directory, record);
        });
    }

    private async Task RequestOwnDeviceKeyApprovalAsync(bool fromUserAction, bool fromActivation = false)
    {
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || _ownDeviceKeyGate.Busy) return;
        var now = DateTimeOffset.UtcNow;
        // User-triggered and activation-triggered calls bypass the throttle. An automatic call
        // arriving sooner than OwnDeviceKeyApprovalAutoRetry after the last attempt returns
        // without doing anything.
        if (!fromUserAction && !fromActivation && now - _ownDeviceKeyApprovalLastAutoAttempt < OwnDeviceKeyApprovalAutoRetry) return;
        // The timestamp is updated for every attempt that passes, user-triggered ones included, so
        // they also delay the next automatic attempt.
        _ownDeviceKeyApprovalLastAutoAttempt = now;
        // Queued activation runs in the finally block, so it happens whether the gated raise
        // completes, throws, or is refused by the gate.
        try { await _ownDeviceKeyGate.TryRunAsync(() => RaiseOwnDeviceKeyRequestAsync(fromUserAction, fromActivation, now)); }
        finally { RunQueuedOwnDeviceKeyActivation(); }
    }
}
