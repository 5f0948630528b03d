/*
 * Sends one clipboard bundle to a single target device and then waits for that device to report
 * applying it. The send first waits for exclusive use of the sync-in-progress flag. It then
 * authenticates, checks the account principal, refreshes end-to-end key state, loads the active
 * account key and the target roster, and hands encryption and posting to the targeted send
 * service. Failures come back as result codes, cancellation becomes clipboard_send_cancelled, and
 * other exceptions propagate.
 */
using Avalonia.Input.Platform;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using System.Net.Http.Json;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    internal async Task<TargetedClipboardPublishResult> PublishTargetedAsync(
        ClipboardBundle bundle,
        string targetDeviceId,
        string clientEventId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Linking with the account lifecycle token lets an account change abort the send as well
        // as the caller's token. The try below reassigns cancellationToken to the linked token so
        // every later await observes both.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _auth.CaptureAccountLifecycleToken());
        try
        {
            cancellationToken = linked.Token;
            cancellationToken.ThrowIfCancellationRequested();
            var serverUrl = ServerUrl;
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
                return TargetedClipboardPublishResult.Failure("server_url_invalid");
            using var client = CreateClipboardHttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            // The registration cancels in-flight requests as soon as either linked source fires,
            // instead of leaving them to the 30-second timeout.
            using var cancellationRegistration = cancellationToken.Register(client.CancelPendingRequests);
            // Polls every 50 ms until it swaps _syncInProgress from 0 to 1, which gives this send
            // exclusive use against other code using the same flag. The finally resets the flag to
            // 0 on every return or exception from the block.
            while (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
                await Task.Delay(50, cancellationToken);
            try
            {
                using var passiveOperation = BeginClipboardOperation();
                await CurrentClipboardOperation.AdmitAsync();
                var session = await ResolveClipboardAccountSessionAsync(serverUrl);
                cancellationToken.ThrowIfCancellationRequested();
                if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
                    return TargetedClipboardPublishResult.Failure(
                        "authentication_required");
                _effectiveDeviceId = await ClipboardStorageAsync(ResolveEffectiveDeviceId);
                var deviceId = DeviceId;
                ApplyClipboardHeaders(client, session.AccessToken);
                await EnsureAccountUserIdAsync(client, serverUrl);
                await ResolveConfiguredPairingUserIdAsync();
                // Only Accepted marks the account binding established, while ConfigUpgrade,
                // PendingRetire and Mismatch stop the send with account_identity_unavailable.
                switch (ClipboardAccountPrincipalPolicy.Decide(
                    _serverAccountUserId,
                    session.OwnerUserId,
                    ConfiguredUserId))
                {
                    case ClipboardAccountPrincipalDecision.ConfigUpgrade:
                    case ClipboardAccountPrincipalDecision.PendingRetire:
                    case ClipboardAccountPrincipalDecision.Mismatch:
                        return TargetedClipboardPublishResult.Failure(
                            "account_identity_unavailable");
                    case ClipboardAccountPrincipalDecision.Accepted:
                        _accountBindingEstablished = true;
                        break;
                }
                // Targeted delivery depends on the server's exact-device credential/grant state.
                // The background key wants do not pin a recipient fingerprint; the target rosters
                // and fail-closed account-key wrap below are what select only the requested peer.
                await MaintainClipboardE2eAsync(
                    client,
                    serverUrl,
                    allowAccountMutation: true,
                    fulfillPendingGrants: true);
                await ResolveConfiguredPairingUserIdAsync();
                var pairingUser = ConfiguredUserId;
                // Reads the key, version and id inside one storage call so they describe the same
                // active key. The version becomes -1 when no key is eligible, which the check
                // below rejects through its <= 0 test.
                var (targetEligible, targetAccountKey, targetKeyVersion, targetSuiteId) =
                    await ClipboardStorageAsync(() =>
                    {
                        var eligible = TryGetActiveAccountKey(out var key, out var keyVersion, out var accountId);
                        return (eligible, key, eligible ? keyVersion : -1, (string?)accountId);
                    });
                if (!targetEligible || targetAccountKey is null ||
                    targetKeyVersion <= 0 || string.IsNullOrWhiteSpace(targetSuiteId))
                {
                    // Unlike the other failures here, this one passes expected: false, with a code
                    // derived from the stored account E2E state.
                    return TargetedClipboardPublishResult.Failure(
                        await ClipboardStorageAsync(ResolveTargetedAccountE2eFailure),
                        expected: false);
                }
                var roster = await ResolveClipboardTargetRosterAsync(
                    client, serverUrl, cancellationToken);
                await ClipboardStorageAsync(ResolveEffectiveDeviceId);
                // An incompatible target is reported before a pending-envelope one. A target in
                // neither set still proceeds, even when it is missing from the eligible platforms,
                // and then targetPlatform keeps its default.
                if (roster.IncompatibleDeviceIds.Contains(targetDeviceId))
                    return TargetedClipboardPublishResult.Failure(
                        "target_e2e_incompatible");
                if (roster.PendingDeviceIds.Contains(targetDeviceId))
                    return TargetedClipboardPublishResult.Failure(
                        "account_key_envelope_pending");
                var eligibleDeviceIds = roster.EligiblePlatforms.Keys
                    .ToHashSet(StringComparer.Ordinal);
                roster.EligiblePlatforms.TryGetValue(targetDeviceId, out var targetPlatform);
                // Posting goes through the lambda, so the send service builds the payload while
                // this method supplies the client and server URL, with requireSameOwner false.
                var sendResult = await _targetedClipboardSend.SendAsync(
                    new TargetedClipboardSendCommand(
                        bundle,
                        targetDeviceId,
                        eligibleDeviceIds,
                        _platformToken,
                        deviceId,
                        targetAccountKey,
                        targetKeyVersion,
                        targetSuiteId,
                        clientEventId,
                        targetPlatform,
                        serverUrl),
                    cancellationToken,
                    (payload, ct) => PostClipboardAsync(
                        client, serverUrl, payload, bundle, requireSameOwner: false, ct));
                await ClipboardStorageAsync(ResolveEffectiveDeviceId);
                // Only a successful send that returned an event id goes on to wait for the target;
                // any other send result is returned as is.
                if (!sendResult.Succeeded || sendResult.EventId is not { } eventId)
                    return sendResult;
                var media = await WaitForTargetedClipboardApplyAsync(
                    client,
                    serverUrl,
                    eventId,
                    targetDeviceId,
                    includeMedia: bundle.IsRich || Services.TargetedClipboardSendService.HasRichIntent(clientEventId),
                    cancellationToken);
                // The operation is completed only after a successful apply, so a failed wait
                // leaves it open in the send service.
                if (media.Succeeded)
                    _targetedClipboardSend.CompleteOperation(clientEventId);
                return media;
            }
            finally { Interlocked.Exchange(ref _syncInProgress, 0); }
        }
        catch (Exception ex) when (ClipboardOperationCancellationPolicy.IsCancellation(
            ex, cancellationToken, linked.Token))
        {
            // Source admission/detach and the account/replacement lifecycle token can
            // stop an in-flight send before endpoint or target observation.
            return TargetedClipboardPublishResult.Failure("clipboard_send_cancelled");
        }
    }

}
