/*
 * Runs one automatic clipboard-sync pass for the partial ClipboardSyncService, either on the
 * roughly one-second timer cadence or when it is handed a retained long-poll result. A pass takes
 * the shared clipboard operation slot, settles the account session and identity, and checks E2E
 * key readiness. It then reads the local clipboard and publishes a new local copy to the relay.
 * Finally it reads the relay's latest event, applies it locally as rich text, plain text or PNG,
 * and completes it through CompleteAutomaticEventAsync. Fields such as _syncInProgress,
 * _longPollReceiveEpoch, _pendingLocalPublish, _lastLocalClipboardHash and _lastAppliedRemoteHash
 * carry state between passes and the long-poll code. The pass repeatedly checks
 * IsAutomaticRunCurrent against the generation captured at entry and returns as soon as that check
 * fails, so a pass that outlives its account stops before writing further state.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media.Imaging;
using Sentry;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Entry gates run in a fixed order: generation, backoff, cadence, then the single-pass flag.
    /// The early returns before the try block leave _nextClipboardTickDueUtc and _syncInProgress
    /// untouched. Every return after the flag is won goes through the finally, which reschedules
    /// the next pass and releases the flag.
    /// </summary>
    private async Task RunAutomaticTickAsync(ReceivedPoll? received)
    {
        // A retained poll may complete after this service has been replaced. Capture its
        // account generation before any observation, restore, user dialog, or state write.
        long runGeneration = received?.Context.Generation
            ?? Volatile.Read(ref _automaticRunGeneration);
        // A stale generation ends the call before it reads the clock, the wake flag or any
        // long-poll state.
        if (!IsAutomaticRunCurrent(runGeneration))
        {
            return;
        }

        var now = ClipboardUtcNow;
        // _clipboardBackoffUntil is pushed forward later in this method, for example by
        // SenderNotReadyRetryDelay after a sender-not-ready conflict. Until that instant passes,
        // timer calls and received polls alike return here.
        if (now < _clipboardBackoffUntil)
        {
            return;
        }

        // With the pull long-poll armed, a tick exists to rearm it and to run the restore-baseline
        // read the arm left pending. The 1-second cadence exists for the software-broadcast path,
        // which has no long-poll. Holding the tick to the cadence while the relay already knows
        // of a frame would delay arrival, so a wake releases the tick early.
        if (received is null &&
            now < _nextClipboardTickDueUtc &&
            Volatile.Read(ref _longPollWoke) == 0)
        {
            // Reached only by timer calls. Example: a pass that started at t=100.0 s set the due
            // time to 101.0 s, so a timer call at 100.4 s stops here unless _longPollWoke is
            // non-zero. A call carrying a received poll never takes this return.
            return;
        }

        // _syncInProgress is a 0/1 flag, and CompareExchange sets it to 1 only when it was 0, so
        // only one pass runs at a time. The losing call returns before the try block, so it cannot
        // run the finally and clear a flag owned by the running pass.
        if (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
        {
            return;
        }

        // The wake flag is cleared only after the gate is won. A wake raised while this pass runs
        // sets it again, which releases the next timer call early instead of making it wait out
        // the cadence.
        Interlocked.Exchange(ref _longPollWoke, 0);

        // Captured once, before any await. Later checks compare its ReceiveEpoch with the live
        // _longPollReceiveEpoch to tell whether the long-poll active at entry has since been
        // superseded, for instance by a local publication that increments the epoch.
        LongPollContext? activeOperation = _activeLongPollContext;
        // stageTimer measures the whole pass, and stageTimes records each named stage entered
        // below. The finally prints both when the pass takes 3000 ms or more, with slowTickStage
        // naming the coarse stage reached.
        var stageTimer = System.Diagnostics.Stopwatch.StartNew();
        var slowTickStage = "session";
        var stageTimes = new ClipboardTickStageTimes(stageTimer, slowTickStage);
        // operation and failureNotificationContext are updated as the pass moves through reading,
        // publishing, polling and payload reading. The outer catch classifies a failure by them,
        // so each must be set before the step it describes begins.
        string operation = OperationReadLocalClipboard;
        string? failureNotificationContext = null;
        // Stays null until admission assigns it. The catch uses it to test whether the admitted
        // operation is still current.
        var clipboardOperation = (LocalClipboardOperation?)null;

        try
        {
            try
            {
                // A received poll that carries neither a response nor a failure is only worth
                // running while its receive epoch still matches; otherwise it is dropped before
                // the operation slot is taken. This return is inside the try, so the finally still
                // reschedules and releases the flag.
                if (received is not null && received.Response is null && received.Failure is null &&
                    received.Context.ReceiveEpoch != _longPollReceiveEpoch)
                {
                    return;
                }

                // A timer pass supplies null for the session generation and the account delegate,
                // while a received poll supplies the context it was started under. The using scope
                // disposes the returned object on every exit path.
                using (BeginClipboardOperation(true, received?.Context.SessionGeneration, received?.Context.AccountCurrent))
                {
                    // Every automatic operation admitted for a paired context owns the same one-slot
                    // pipeline as manual actions. Its capture / replace / restore family check remains
                    // inside and cannot be bypassed by panel startup, identity repair, or observation.
                    await CurrentClipboardOperation.AdmitAsync();
                    // The operation is read only after AdmitAsync, so the local refers to the
                    // operation this pass was admitted as. Generation and backoff are checked
                    // again because admission may have waited behind another operation.
                    clipboardOperation = _clipboardOperation.Value;
                    if (!IsAutomaticRunCurrent(runGeneration) || ClipboardUtcNow < _clipboardBackoffUntil)
                    {
                        return;
                    }

                    string serverUrl = ServerUrl;
                    // Only an absolute URI passes this check. A relative or empty value logs a
                    // throttled idle message and ends the pass without contacting the relay.
                    if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
                    {
                        LogSyncErrorThrottled("Clipboard sync idle: Server URL is invalid.");
                        return;
                    }

                    AgentAuthSessionFile? session = await GuardClipboardOperationAsync(LoadClipboardSessionAsync);
                    if (!IsAutomaticRunCurrent(runGeneration))
                    {
                        return;
                    }

                    // With no session or a blank token, the pass tries to log in. On success it
                    // reads the account session straight from account-scoped storage rather than
                    // through the guarded loader, and a null result ends the pass.
                    if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
                    {
                        if (!await GuardClipboardOperationAsync(TryLogInForClipboardAsync))
                        {
                            return;
                        }

                        if (!IsAutomaticRunCurrent(runGeneration))
                        {
                            return;
                        }

                        session = await ClipboardStorageAsync(ReadClipboardAccountSession);
                        if (session is null)
                        {
                            return;
                        }
                    }
                    else if (session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
                    {
                        // A token expiring within a minute is refreshed first. Example: one
                        // expiring 30 s from now satisfies ExpiresAt <= now + 60 s, so
                        // RefreshClipboardSessionAsync runs, the session is reloaded, and a blank
                        // token ends the pass.
                        if (!await GuardClipboardOperationAsync(RefreshClipboardSessionAsync))
                        {
                            return;
                        }

                        session = await GuardClipboardOperationAsync(LoadClipboardSessionAsync);
                        if (!IsAutomaticRunCurrent(runGeneration))
                        {
                            return;
                        }

                        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
                        {
                            return;
                        }
                    }

                    if (!IsAutomaticRunCurrent(runGeneration))
                    {
                        return;
                    }

                    // From here on, token is bound to the session this pass settled on, and every
                    // request and stale-result comparison below uses it.
                    await RequireCurrentClipboardOperationAsync();
                    string token = session.AccessToken;
                    if (received is not null)
                    {
                        // A request that overlapped an account/token change is stale. Do not read or
                        // publish with the newer session merely because this automatic tick owns the gate.
                        if (received.Context.Server != serverUrl || received.Context.Token != token ||
                            received.Context.SessionGeneration != Interlocked.Read(ref _clipboardSessionGeneration) ||
                            !received.Context.AccountCurrent() || received.Context.AccountLifetime.IsCancellationRequested)
                        {
                            // A received result is accepted only if it was requested against the
                            // same server URL, token and session generation, and its account is
                            // still current and not cancelled. On rejection the pending slot is
                            // cleared only if it still holds this exact object, so a newer pending
                            // poll that replaced it survives.
                            if (ReferenceEquals(_pendingLongPoll, received))
                            {
                                _pendingLongPoll = null;
                            }
                            return;
                        }
                    }

                    // The device id is resolved through account-scoped storage on every pass and
                    // cached in _effectiveDeviceId for the calls that follow.
                    _effectiveDeviceId = await ClipboardStorageAsync(ResolveClipboardDeviceIdAsync);

                    // A null resolver result ends the pass; the finally still schedules the next
                    // one.
                    var clipboard = _clipboardResolver();
                    if (clipboard is null)
                    {
                        return;
                    }

                    var client = _httpClient;
                    await RequireCurrentClipboardOperationAsync();
                    // Headers are applied to the shared client only after the operation is
                    // confirmed current, so the requests below carry this pass's token.
                    ApplyClipboardHeaders(client, token);

                    // Establish this account's identity before the first relay read and before any
                    // relay-derived encrypted state can be trusted. Evidence of a different account
                    // remains a fail-closed pause rather than a transient request failure.
                    slowTickStage = "account_principal";
                    stageTimes.Enter(slowTickStage);
                    // The publish-key hint is refreshed before the principal decision, which reads
                    // _serverAccountUserId alongside the session's owner and ConfiguredUserId.
                    await GuardClipboardOperationAsync(RefreshPublishKeyHintAsync);
                    if (!IsAutomaticRunCurrent(runGeneration))
                    {
                        return;
                    }

                    ClipboardAccountPrincipalDecision principalDecision = ClipboardAccountPrincipalPolicy.Decide(
                        _serverAccountUserId,
                        session.OwnerUserId,
                        ConfiguredUserId);
                    // HoldUnresolved and HoldMismatch both stop the pass before any relay
                    // clipboard read. Only the mismatch also sends a telemetry notice, and its log
                    // points to signing in again.
                    if (principalDecision == ClipboardAccountPrincipalDecision.HoldUnresolved)
                    {
                        LogSyncErrorThrottled("Clipboard is paused until this account identity is confirmed by the relay.");
                        return;
                    }
                    if (principalDecision == ClipboardAccountPrincipalDecision.HoldMismatch)
                    {
                        LogSyncErrorThrottled("Clipboard is paused because this device has conflicting account identities. Sign in again to repair it safely.");
                        Telemetry.CaptureNotice(
                            "clipboard paused: device holds conflicting account identities",
                            "launcher",
                            "clipboard-principal-mismatch");
                        return;
                    }

                    // _accountBindingEstablished becomes true only for an exact Allow decision;
                    // every other decision that reaches this line leaves it false.
                    _accountBindingEstablished = principalDecision == ClipboardAccountPrincipalDecision.Allow;
                    if (principalDecision == ClipboardAccountPrincipalDecision.AllowAndPersistOwner)
                    {
                        await RequireCurrentClipboardOperationAsync();
                        // Preserve the other account fields exactly, but cross the same account-scoped
                        // storage boundary used everywhere else.
                        AgentAuthSessionFile verifiedSession = session with { OwnerUserId = _serverAccountUserId };
                        session = verifiedSession;
                        AuthTokenService.AccountSessionPersistRefusal verifiedPersist =
                            await ClipboardStorageAsync(() => StoreClipboardAccountSession(verifiedSession));
                        NoteOwnerStampRefused(verifiedPersist);
                    }

                    slowTickStage = "key_readiness";
                    stageTimes.Enter(slowTickStage);
                    // With a ready key, only background refresh is queued. Without one, the pass may
                    // change the account: once every clipboard device supports encryption it turns
                    // it on and makes the account key (rank and hold allowing), or recovers a lost one.
                    if (await clipboardOperation!.RunStorageReadAsync(HasReadyClipboardKey))
                    {
                        // Pulled-only key refresh for existing keys. Missing/revoked-key acquisition is the
                        // keyless pass below; unrelated accounts never enter this client-owned scope.
                        QueueReadyMaintenance(serverUrl, token);
                    }
                    else
                    {
                        await GuardClipboardOperationAsync(RefreshPublishKeyHintAsync);
                        await MaintainClipboardE2eAsync(client, serverUrl, allowAccountMutation: true, fulfillPendingGrants: false);
                        if (await clipboardOperation.RunStorageReadAsync(HasReadyClipboardKey))
                        {
                            QueueReadyMaintenance(serverUrl, token);
                        }
                        else
                        {
                            // Reconcile the relay-key hint on its own schedule while account-scoped
                            // secure key material remains unavailable.
                            _nextReadyMaintenanceUtc = ClipboardUtcNow.Add(ReadyMaintenanceInterval);
                        }
                    }
                    if (!IsAutomaticRunCurrent(runGeneration))
                    {
                        return;
                    }

                    // Restore state arrived parked on the wake socket: this tick is the one place
                    // ordered after the whole connector lifetime, so this read is the one provably after
                    // the restore the helper already performed.
                    slowTickStage = "clipboard";
                    // slowTickStage keeps the coarse name clipboard while stageTimes gets the
                    // finer local_read. The read yields the snapshot and its witness revision, and
                    // that revision later proves the clipboard did not move between this read and
                    // applying a remote event.
                    stageTimes.Enter("local_read");
                    (ClipboardSyncService.LocalClipboardSnapshot? local, ClipboardRevision? lastProcessedRevision) = await GuardClipboardOperationAsync(async () =>
                    {
                        var localSnapshot = await TryReadLocalClipboardAsync();
                        return (localSnapshot, localSnapshot?.Witness?.Revision);
                    });
                    // When the first read finds nothing, there is no earlier observation, and no
                    // read was skipped for size, one settled read is taken instead.
                    // lastProcessedRevision is cleared for it, so the revision check before
                    // applying a remote event is skipped for a snapshot obtained this way.
                    if (local is null &&
                        _longPollObservation is null &&
                        !_tooLargeReadSkipped)
                    {
                        // The capture boundary is the receiver's baseline, not a transcript of every move
                        // inside one copy. Apply one final locked read after the interval settles, only
                        // when no snapshot was available yet.
                        local = await GuardClipboardOperationAsync(ReadStableLocalClipboardSnapshotAsync);
                        lastProcessedRevision = default;
                    }

                    if (!IsAutomaticRunCurrent(runGeneration))
                    {
                        return;
                    }

                    if (local is not null)
                    {
                        // Record the same revision/content pair publication witnesses.
                        _longPollObservation = ClipboardObservation.From(local);
                    }

                    // Resolve ARM and TAKE as one atomic pair: they are the two callers that both
                    // arrive with a non-null local snapshot.
                    var postEnableBaseline = ClipboardSharingPolicy.ResolvePostEnableBaseline(
                        _baselineLocalClipboardOnNextRead, local is not null);
                    // ResolvePostEnableBaseline returns, from one call, whether the arm stays set
                    // and whether this read takes the baseline now. It is given the current arm
                    // and whether a snapshot exists, so consuming the arm and taking the baseline
                    // cannot disagree.
                    _baselineLocalClipboardOnNextRead = postEnableBaseline.StaysArmed;
                    bool shouldBaselineLocalClipboardOnNextRead = postEnableBaseline.TakeBaselineNow;
                    if (shouldBaselineLocalClipboardOnNextRead)
                    {
                        // An existing _postEnableBaseline is used when one was banked; otherwise
                        // this first usable read records it. The current fingerprint is derived
                        // from the snapshot, and ChangedSinceSharingTurnedOn compares the two to
                        // detect a copy made after sharing was turned on.
                        var taken = _postEnableBaseline ?? RecordPostEnableBaseline(local!, "first_read");
                        // RE-DERIVE, never copy. The arm could already have been re-banked from a new
                        // copy; pinning a baseline from an unrelated fingerprint would suppress that copy.
                        var currentFingerprint = PostEnableFingerprintOf(local!);
                        bool clipboardMovedSinceArming = ClipboardSharingPolicy.ChangedSinceSharingTurnedOn(
                            taken, currentFingerprint);
                        DiagLog.Step("CLIPBOARD", "post-enable first usable read: " +
                            $"armToReadMs={PostEnableArmAgeMs()}, " +
                            $"revisionMovedSinceArming={RevisionMoved(_baselineArmedRevision, local!.Witness?.Revision)}, " +
                            $"revisionMovedSinceBaseline={RevisionMoved(taken.Revision, local.Witness?.Revision)}, " +
                            $"newContent={clipboardMovedSinceArming}");

                        // Both arm fields are cleared whichever way the comparison went, so the
                        // post-enable baseline is consumed by a single read.
                        _postEnableBaseline = null;
                        _baselineArmedRevision = null;

                        // A moved clipboard cancels baselining for this pass, and the new copy
                        // goes on to the publish decision. Otherwise the current hash becomes
                        // _lastLocalClipboardHash, and the baseline flag is passed to the publish
                        // decision below.
                        if (clipboardMovedSinceArming)
                        {
                            shouldBaselineLocalClipboardOnNextRead = false;
                            Telemetry.CaptureNotice(
                                "clipboard post-enable baseline read arrived after a new copy; " +
                                "the copy is published, not baselined",
                                "launcher-clipboard",
                                "clipboard-post-enable-baseline-late");
                        }
                        else
                        {
                            _lastLocalClipboardHash = local.Hash;
                            _log("Clipboard sharing is ready. Copy something new to sync it.");
                        }
                    }

                    // A local text/PNG snapshot may publish only when it has an independently readable
                    // content identity.
                    if (local is not null && !string.IsNullOrWhiteSpace(local.HashSource))
                    {
                        string localPublishKey = GetLocalPublishSnapshotKey(local);
                        // A held publish attempt belongs to one snapshot key. When the clipboard
                        // now holds a different snapshot, the attempt and its sender-not-ready
                        // marker are discarded so its sealed body is never sent for other content.
                        if (_pendingLocalPublish is not null &&
                            !string.Equals(_pendingLocalPublish.SnapshotKey, localPublishKey, StringComparison.Ordinal))
                        {
                            _pendingLocalPublish = null;
                            _senderNotReadySince = null;
                        }

                        // One-time credentials never relay: deliberate copying stays local, and the
                        // hash records the disposition without an automatic retry loop.
                        if (local.ContentType == ContentTypeText && ClipboardSensitiveContentPolicy.IsOneTimeCredential(local.PlainText ?? local.Text))
                        {
                            _lastLocalClipboardHash = local.Hash;
                            ClearHeldPublish();
                            _log("Clipboard: a VellaTor one-time credential stays on this device.");
                        }
                        else if (!ClipboardSharingPolicy.ShouldPublishLocalClip(
                                     local.Hash,
                                     _lastLocalClipboardHash,
                                     _lastAppliedRemoteHash,
                                     false,
                                     local.HasRemoteOriginMarker,
                                     shouldBaselineLocalClipboardOnNextRead))
                        {
                            // ShouldPublishLocalClip weighs the snapshot hash against the last
                            // local and last applied remote hashes, the remote-origin marker and
                            // the baseline flag. A negative decision drops any held attempt.
                            ClearHeldPublish();
                        }
                        else if (!await ClipboardStorageAsync(() => IsLocalSnapshotPublished(localPublishKey)))
                        {
                            // A snapshot key already recorded as published in storage skips the
                            // network step. Below, publishFailure and publish tell which of three
                            // outcomes occurred: an exception, a response, or neither because the
                            // capture turned stale before dispatch.
                            Exception? publishFailure = null;
                            HttpResponseMessage? publish = null;

                            try
                            {
                                // PNG snapshots get ImagePublishTimeout and everything else gets
                                // ShortRequestTimeout. The token from publishCts is handed to the
                                // post delegate.
                                var publishTimeout = local.ContentType == ContentTypeImagePng
                                    ? ImagePublishTimeout
                                    : ShortRequestTimeout;
                                using var publishCts = new CancellationTokenSource(publishTimeout);
                                operation = OperationPublishClipboard;
                                stageTimes.Enter("publish");
                                Task<HttpResponseMessage>? publishTask = null;
                                // The write coordinator is held only while the capture is
                                // rechecked and the attempt is prepared and started. The response
                                // is awaited after this using block ends, so a slow relay does not
                                // keep the coordinator occupied.
                                using (await ClipboardWriteCoordinator.EnterAsync(default))
                                {
                                    if (await IsCaptureCurrentAsync(clipboard, local))
                                    {
                                        // At most one sealed body per snapshot. A retry with the same
                                        // inputs reuses that sealed body unless its key went stale.
                                        ClipboardPublishAttempt? existingPublish = _pendingLocalPublish;
                                        // The held sealed body is reused unless this snapshot is
                                        // already waiting for the sender to become ready and
                                        // SealedWithStaleKey reports the body stale against the
                                        // current policy key version. A missing policy counts as
                                        // version 0. Clearing existingPublish makes
                                        // BeginClipboardPublish produce a fresh attempt.
                                        if (_senderNotReadySince?.SnapshotKey == existingPublish?.SnapshotKey
                                            && SealedWithStaleKey(existingPublish!, _policy?.KeyVersion ?? 0))
                                        {
                                            existingPublish = null;
                                        }

                                        ClipboardPublishAttempt pendingPublish =
                                            await ClipboardStorageAsync(() => BeginClipboardPublish(
                                                local, existingPublish));

                                        // _pendingLocalPublish is assigned under
                                        // _automaticConsentGate, after a final generation check,
                                        // so a pass that went stale while the attempt was prepared
                                        // never installs it.
                                        lock (_automaticConsentGate)
                                        {
                                            if (!IsAutomaticRunCurrent(runGeneration))
                                            {
                                                return;
                                            }

                                            CurrentClipboardOperation.CheckMemory();
                                            _pendingLocalPublish = pendingPublish;
                                        }

                                        // The task is started inside the coordinator scope but
                                        // awaited outside it. The second delegate posts a body
                                        // with the publish timeout. The third receives a body from
                                        // the helper and records it against pendingPublish through
                                        // NotePlainFallbackPublish.
                                        publishTask = PostAutomaticClipboardWithPlainFallbackAsync(
                                            pendingPublish.Body,
                                            body => PostClipboardPublishAsync(client, serverUrl, body, publishCts.Token),
                                            body => NotePlainFallbackPublish(pendingPublish, body));
                                    }
                                    else
                                    {
                                        // The clipboard changed between the read and dispatch, so
                                        // nothing is sent. publishTask stays null, and neither the
                                        // failure block nor the response block below runs.
                                        LogOriginSuppression("dispatch", "snapshot_changed");
                                    }
                                }

                                publish = publishTask is null ? null : await publishTask;
                                // After the response arrives, the pass is checked by generation
                                // and by IsCurrentAsync on the admitted operation. A stale pass
                                // disposes the response and returns without touching the hashes or
                                // the held attempt.
                                bool publishStale = !IsAutomaticRunCurrent(runGeneration);
                                if (!publishStale)
                                {
                                    publishStale = clipboardOperation is not null && !await clipboardOperation.IsCurrentAsync();
                                }

                                if (publishStale)
                                {
                                    publish?.Dispose();
                                    return;
                                }
                            }
                            catch (Exception) when (!IsAutomaticRunCurrent(runGeneration))
                            {
                                // The exception filter is evaluated before unwinding. Any failure
                                // of a pass that is no longer current is dropped silently instead
                                // of being logged or counted as a connectivity failure.
                                return;
                            }
                            catch (Exception ex)
                            {
                                // The operation is required to be current before the failure is
                                // recorded, logged and turned into a pause below.
                                await RequireCurrentClipboardOperationAsync();
                                publishFailure = ex;
                                LogSyncErrorThrottled(FormatPublishExceptionLog(ex));
                                publish = null;
                            }

                            // On a publish exception, _pendingLocalPublish is kept, so the next
                            // pass for the same snapshot key can reuse its sealed body. The
                            // sender-not-ready marker is reset and the connectivity pause applies.
                            if (publish is null && publishFailure is not null)
                            {
                                _senderNotReadySince = null;
                                NotifyExceptionHint(publishFailure, OperationPublishClipboard);
                                PauseAfterConnectivityFailure();
                                return;
                            }

                            if (publish is not null)
                            {
                                try
                                {
                                    // A 2xx response must yield a positive event ID. A null, zero
                                    // or negative value throws JsonException; the finally disposes
                                    // the response, and the outer catch handles the exception with
                                    // operation still set to the publish step and no failure
                                    // context.
                                    if (publish.IsSuccessStatusCode)
                                    {
                                        TargetedClipboardPublishResult published =
                                            await GuardClipboardOperationAsync(() =>
                                                ReadCommittedLocalPublicationAsync(publish));
                                        if (!IsAutomaticRunCurrent(runGeneration))
                                        {
                                            return;
                                        }

                                        if (published.EventId is not > 0L)
                                        {
                                            throw new JsonException(
                                                "Clipboard publish response has no event ID.");
                                        }

                                        long publishedEventId = published.EventId.Value;
                                        // The publication is stamped with this pass's generation
                                        // and the current session generation. A later remote event
                                        // is therefore compared against it only within the same
                                        // account and session, as hasNewerLocalPublication does.
                                        _lastLocalPublication = new LocalPublication(
                                            publishedEventId,
                                            runGeneration,
                                            Interlocked.Read(ref _clipboardSessionGeneration));
                                        // Any push event with a newer event id is at least as
                                        // new as this copy, so one already in flight on the
                                        // wake socket must not ride it out.
                                        Interlocked.Increment(ref _longPollReceiveEpoch);
                                        CancelLongPollRequest();
                                        MarkRelayHealthy();
                                        NoteAuthSuccess();
                                        // Success records the hash as handled and clears the held
                                        // attempt and the sender-not-ready marker, so the same
                                        // content is not posted again.
                                        _lastLocalClipboardHash = local.Hash;
                                        _pendingLocalPublish = null;
                                        _senderNotReadySince = null;
                                    }
                                    else
                                    {
                                        // A 401 first tries recovery. When
                                        // RecoverFromUnauthorizedAsync returns true the pass ends;
                                        // otherwise the 401 falls through to the generic handling
                                        // with its response text.
                                        if (publish.StatusCode == HttpStatusCode.Unauthorized)
                                        {
                                            if (await RecoverFromUnauthorizedAsync(serverUrl, token))
                                            {
                                                return;
                                            }
                                        }

                                        string responseText = await GuardClipboardOperationAsync(() =>
                                            ExchangeResponseTextAsync(publish));
                                        if (!IsAutomaticRunCurrent(runGeneration))
                                        {
                                            return;
                                        }

                                        if (await HandleDeviceRevokedAsync(publish.StatusCode, responseText))
                                        {
                                            return;
                                        }

                                        if (publish.StatusCode == HttpStatusCode.Conflict)
                                        {
                                            // RetryWhenSenderReady keeps the held attempt and
                                            // backs off, and RefreshPolicyForMissingBody drops the
                                            // attempt so the next one is sealed afresh. Any other
                                            // result marks the hash as handled until the clipboard
                                            // changes. TrackSenderNotReady can replace a
                                            // sender-not-ready result with another one and reports
                                            // whether it logged.
                                            ClipboardPublishConflictResolution conflictResolution = ResolveClipboardPublishConflict(responseText);
                                            bool loggedSenderNotReady = false;
                                            if (conflictResolution == ClipboardPublishConflictResolution.RetryWhenSenderReady)
                                            {
                                                conflictResolution = TrackSenderNotReady(
                                                    _pendingLocalPublish?.SnapshotKey,
                                                    out loggedSenderNotReady);
                                            }
                                            else
                                            {
                                                _senderNotReadySince = null;
                                            }

                                            if (conflictResolution == ClipboardPublishConflictResolution.RetryWhenSenderReady)
                                            {
                                                // Until ClipboardUtcNow passes this instant, every
                                                // call returns at the backoff check at entry. The
                                                // held attempt stays in place for the retry.
                                                _clipboardBackoffUntil = ClipboardUtcNow.Add(SenderNotReadyRetryDelay);
                                                if (loggedSenderNotReady)
                                                {
                                                    _log("Clipboard sender not ready (account key not acknowledged yet); will retry.");
                                                }
                                            }
                                            else if (conflictResolution == ClipboardPublishConflictResolution.RefreshPolicyForMissingBody)
                                            {
                                                _pendingLocalPublish = null;
                                                FolderKeyStore? store = _keyStore;
                                                // A store that exists but reports its secure store
                                                // unavailable goes through
                                                // ReportClipboardKeyStoreUnavailable with the
                                                // publish context. A missing store, or one whose
                                                // secure store is available, only logs the
                                                // encryption requirement.
                                                if (store is not null && !store.IsSecureStoreAvailable)
                                                {
                                                    // A missing encrypted body while the account key is
                                                    // unreadable is the same failure as every other wait
                                                    // path here, so it is reported through the shared path.
                                                    ReportClipboardKeyStoreUnavailable("publish");
                                                }
                                                else
                                                {
                                                    _log("Clipboard publish requires encryption; retrying after the E2E key is ready.");
                                                }
                                            }
                                            else
                                            {
                                                _pendingLocalPublish = null;
                                                _lastLocalClipboardHash = local.Hash;
                                                _log("Clipboard publish conflict; retry suppressed until clipboard changes.");
                                            }
                                        }
                                        else
                                        {
                                            _log($"Clipboard publish failed: HTTP {(int)publish.StatusCode} ({DescribeClipboardResponse(responseText)}).");
                                            // A 400 is treated as a rejected payload: the hash is
                                            // marked handled, and the held attempt and
                                            // sender-not-ready marker are cleared. Other
                                            // non-conflict failures keep them, so a later pass
                                            // retries.
                                            if (publish.StatusCode == HttpStatusCode.BadRequest)
                                            {
                                                _lastLocalClipboardHash = local.Hash;
                                                _pendingLocalPublish = null;
                                                _senderNotReadySince = null;
                                                _log("Clipboard: payload rejected by server; retry suppressed until clipboard changes.");
                                            }
                                        }

                                        // These two calls run for every non-success response that
                                        // reaches this point, including conflicts and 400s.
                                        await HandleDeviceSessionMismatchAsync(publish.StatusCode, responseText);

                                        await NotifyStatusHintAsync(publish.StatusCode);
                                    }

                                    string publishedContentType = local.ContentType == ContentTypeImagePng ? "image" : "text";
                                    // The toast block runs after success and failure responses
                                    // alike, unless an earlier return ended the pass. A null
                                    // CanPublish does not suppress it; only an explicit false
                                    // does.
                                    var deliveryState = ClipboardSyncService.LocalClipboardDeliveryState.Waiting;
                                    await RequireCurrentClipboardOperationAsync();
                                    lock (_automaticConsentGate)
                                    {
                                        if (!IsAutomaticRunCurrent(runGeneration) || clipboardOperation?.CanPublish == false)
                                        {
                                            return;
                                        }

                                        CurrentClipboardOperation.CheckMemory();
                                        TryShowLocalPublishToast(publish, deliveryState, publishedContentType, _platformName, _showToast);
                                    }
                                }
                                finally
                                {
                                    // The response is disposed here on every path out of the inner
                                    // try, including the early returns and the missing event ID
                                    // throw.
                                    publish.Dispose();
                                }
                            }
                        }
                    }

                    // Content without an independent identity is never published. Once no attempt
                    // is held, its hash is recorded as handled.
                    if (local is not null && string.IsNullOrWhiteSpace(local.HashSource) && _pendingLocalPublish is null)
                    {
                        _lastLocalClipboardHash = local.Hash;
                    }

                    ClipboardCaptureWitness? localWitness = local?.Witness;
                    // The processed revisions advance only when no publish attempt is held and the
                    // snapshot either matches the last handled hash or was written by the app
                    // itself. They feed the own-revision check made before applying a remote
                    // event.
                    if (localWitness is not null && _pendingLocalPublish is null &&
                        (local!.Hash == _lastLocalClipboardHash || local.Origin == ClipboardOrigin.AppWritten))
                    {
                        _processedLocalRevision = localWitness.Revision;
                        _processedOwnRevision = localWitness.OwnRevision;
                    }

                    if (!IsAutomaticRunCurrent(runGeneration))
                    {
                        return;
                    }

                    // The same epoch test as at the start of the pass. It is repeated because the
                    // publish step above may have incremented _longPollReceiveEpoch.
                    if (received is not null && received.Response is null && received.Failure is null &&
                        received.Context.ReceiveEpoch != _longPollReceiveEpoch)
                    {
                        // The pulled body was invalidated by key/account/transport generation before this
                        // point; it cannot provide the next cursor.
                        return;
                    }

                    // For a timer pass, the pass also ends before the latest read when the
                    // long-poll active at entry has lost its epoch.
                    if (received is null && activeOperation is not null &&
                        activeOperation.ReceiveEpoch != _longPollReceiveEpoch)
                    {
                        return;
                    }

                    // A timer pass leaves the latest read to the long-poll when
                    // ShouldLeaveLatestPollToLongPoll reports so for this server. A received poll
                    // always continues.
                    if (received is null && ShouldLeaveLatestPollToLongPoll(serverUrl))
                    {
                        return;
                    }

                    // The poll time is recorded before the request goes out.
                    // failureNotificationContext is set only until a response is in hand, which
                    // limits which failures the catch treats as latest-poll failures.
                    _lastLatestPollUtc = ClipboardUtcNow;
                    using var latestCts = new CancellationTokenSource(LatestRequestTimeoutForQa);
                    operation = OperationPollLatestClipboard;
                    stageTimes.Enter("poll");
                    failureNotificationContext = "[clipboard] latest-poll failed";
                    // The pending slot is released only if it still points at this received
                    // object.
                    if (ReferenceEquals(_pendingLongPoll, received))
                    {
                        _pendingLongPoll = null;
                    }

                    Exception? receivedFailure = received?.Failure;
                    // A failure captured by the long-poll is rethrown only after operation and the
                    // failure context are set. The outer catch therefore classifies it as a
                    // latest-poll failure of this pass.
                    if (receivedFailure is not null)
                    {
                        throw receivedFailure;
                    }

                    HttpResponseMessage? receivedResponse = received?.Response;
                    // A failed long-poll response is handled directly. With no received response,
                    // or a successful one, the latest event is fetched by a fresh request under
                    // latestCts, so a successful long-poll serves only as a trigger.
                    HttpResponseMessage latest = receivedResponse is not null && !receivedResponse.IsSuccessStatusCode
                        ? receivedResponse
                        : await GuardClipboardOperationAsync(() =>
                            GetLatestClipboardEventAsync(client, serverUrl, latestCts.Token));

                    // The using disposes whichever response was chosen, a received one included,
                    // on every exit.
                    using (latest)
                    {
                        failureNotificationContext = null;
                        if (!IsAutomaticRunCurrent(runGeneration))
                        {
                            return;
                        }

                        // 204 means the relay has no newer event. The unauthorized counter is
                        // reset, both poll metrics count as recovered, and the long-poll wake is
                        // armed from _lastClipboardEventId for this generation.
                        if (latest.StatusCode == HttpStatusCode.NoContent)
                        {
                            _unauthorizedSinceAuthSuccess = 0;
                            Telemetry.RecordNetworkRecovery("clipboard-latest-poll");
                            Telemetry.RecordNetworkRecovery("clipboard-latest-payload");
                            MarkRelayHealthy();
                            ArmLongPollWake(serverUrl, token, _lastClipboardEventId, runGeneration);
                            return;
                        }

                        // The order of these steps matters: unauthorized recovery first, then the
                        // response text for the revocation check, then the transient
                        // classification. Only after those come the generic log, the
                        // session-mismatch handling and the status hint.
                        if (!latest.IsSuccessStatusCode)
                        {
                            if (latest.StatusCode == HttpStatusCode.Unauthorized &&
                                await RecoverFromUnauthorizedAsync(serverUrl, token))
                            {
                                return;
                            }

                            string pollResponseText = await GuardClipboardOperationAsync(() =>
                                ExchangeResponseTextAsync(latest));
                            if (!IsAutomaticRunCurrent(runGeneration))
                            {
                                return;
                            }

                            if (await HandleDeviceRevokedAsync(latest.StatusCode, pollResponseText))
                            {
                                return;
                            }

                            if (IsTransientPollStatusFailure(latest.StatusCode, operation))
                            {
                                HandleTransientPollStatusFailure(latest.StatusCode, pollResponseText);
                                return;
                            }

                            _log($"Clipboard poll failed: HTTP {(int)latest.StatusCode} ({DescribeClipboardResponse(pollResponseText)}).");
                            await HandleDeviceSessionMismatchAsync(latest.StatusCode, pollResponseText);
                            await NotifyStatusHintAsync(latest.StatusCode);
                            return;
                        }

                        NoteAuthSuccess();
                        Telemetry.RecordNetworkRecovery("clipboard-latest-poll");
                        operation = OperationReadLatestPayload;
                        stageTimes.Enter("payload_apply");
                        failureNotificationContext = "[clipboard] latest-payload failed";
                        // While the payload is read, operation and failureNotificationContext
                        // describe the payload step. A cancellation here is sent by the catch to
                        // the transient poll timeout handling.
                        ClipboardEventPayload? payload = await GuardClipboardOperationAsync(() =>
                            ReadClipboardEventPayloadAsync(latest));
                        failureNotificationContext = null;
                        if (!IsAutomaticRunCurrent(runGeneration))
                        {
                            return;
                        }

                        // An empty payload is neither acknowledged nor completed, so the event
                        // cursor stays put and the same event can be read again on a later pass.
                        if (payload is null)
                        {
                            _log("Clipboard: relay returned an empty latest-event payload; event cursor is held.");
                            Telemetry.CaptureNotice(
                                "clipboard latest-event response was empty",
                                "launcher-clipboard",
                                "clipboard-empty-latest-response");
                            return;
                        }

                        MarkRelayHealthy();
                        Telemetry.RecordNetworkRecovery("clipboard-latest-payload");
                        // The flag is kept here because payload is replaced by the opened copy
                        // further down.
                        bool remoteWasEncrypted = payload.Encrypted;
                        // An event this device published itself is completed without being applied
                        // or acknowledged. The device id comparison ignores case.
                        if (string.Equals(payload.OriginDeviceId, DeviceId, StringComparison.OrdinalIgnoreCase))
                        {
                            await CompleteAutomaticEventAsync(runGeneration, payload.Id, null, null, null);
                            return;
                        }

                        // When the first local read yielded a revision, the event is applied only
                        // if the clipboard revision and the coordinator's own revision are
                        // unchanged and a fresh read still carries that revision. Any movement
                        // ends the pass without completing the event, which leaves it for a later
                        // pass.
                        if (lastProcessedRevision is { } readRevision)
                        {
                            ClipboardRevision? currentRevision = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
                            if (currentRevision != readRevision ||
                                ClipboardWriteCoordinator.Revision != _processedOwnRevision)
                            {
                                return;
                            }

                            local = await GuardClipboardOperationAsync(TryReadLocalClipboardAsync);
                            if (local?.Witness?.Revision != readRevision)
                            {
                                return;
                            }
                        }

                        // DecidePlaintextEventDecision is told whether a relay policy was fetched
                        // and whether it enables E2E. HoldUntilPolicyConfirmed ends the pass
                        // without acknowledgement, RejectE2ePlaintext acknowledges and completes,
                        // and any other decision lets the event be applied.
                        if (!payload.Encrypted && E2eActive)
                        {
                            ClipboardE2ePolicyDto? relayPolicy = await GuardClipboardOperationAsync(() =>
                                FetchClipboardE2ePolicyAsync(client, serverUrl));
                            if (!IsAutomaticRunCurrent(runGeneration))
                            {
                                return;
                            }

                            PlaintextClipboardEventDecision plaintextDecision = DecidePlaintextEventDecision(
                                true,
                                relayPolicy is not null,
                                relayPolicy?.ClipboardE2eEnabled ?? false);
                            if (plaintextDecision == PlaintextClipboardEventDecision.HoldUntilPolicyConfirmed)
                            {
                                _log("Clipboard: received plaintext while E2E policy is unconfirmed; holding until the relay confirms the account state.");
                                return;
                            }

                            if (plaintextDecision == PlaintextClipboardEventDecision.RejectE2ePlaintext)
                            {
                                _log("Clipboard: plaintext event rejected because this account requires E2E.");
                                Telemetry.CaptureNotice(
                                    $"clipboard rejected plaintext event {payload.Id} while E2E is enabled",
                                    "launcher-clipboard",
                                    "clipboard-plaintext-rejected-e2e");
                                // Completion follows only a successful acknowledgement.
                                if (await GuardClipboardOperationAsync(() =>
                                        AcknowledgeClipboardEventAsync(client, serverUrl, payload.Id)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, null, null, null);
                                }

                                return;
                            }
                        }

                        if (payload.Encrypted)
                        {
                            (EncryptedOpenResult openResult, ClipboardEventPayload openedPayload) =
                                await ClipboardStorageAsync(() => OpenEncryptedClipboardEvent(payload));
                            // Only Opened continues to the apply steps. Invalid is acknowledged
                            // and completed so it stops blocking later events. Any other result
                            // returns without acknowledgement unless the wait policy retires the
                            // event.
                            switch (openResult)
                            {
                                case EncryptedOpenResult.Opened:
                                    payload = openedPayload;
                                    break;
                                case EncryptedOpenResult.Invalid:
                                    if (await GuardClipboardOperationAsync(() =>
                                            AcknowledgeClipboardEventAsync(client, serverUrl, payload.Id)))
                                    {
                                        await CompleteAutomaticEventAsync(runGeneration, payload.Id, null, null, null);
                                    }

                                    return;
                                default:
                                    // The first KeyNotHeld for a given event, when the cached
                                    // policy predates the event's key version, records that event
                                    // id and resets _policyFetchedAtUtc to DateTime.MinValue.
                                    // Because of the event id check this happens once per event.
                                    if (openResult == EncryptedOpenResult.KeyNotHeld &&
                                        _policyRefreshedForEventId != payload.Id &&
                                        CachedPolicyPredates(payload.KeyVersion))
                                    {
                                        _policyRefreshedForEventId = payload.Id;
                                        _policyFetchedAtUtc = DateTime.MinValue;
                                    }

                                    // DecideUndecryptableEventAction tracks when this event was
                                    // first seen through the two ref fields.
                                    // ShouldReportUndecryptableWait counts attempts per event and
                                    // decides whether this attempt sends a notice, and
                                    // HoldForKeyStore changes only that notice's wording.
                                    UndecryptableEventAction undecryptableAction = DecideUndecryptableEventAction(
                                        openResult,
                                        payload.Id,
                                        DateTime.UtcNow,
                                        ref _undecryptableFirstSeenEventId,
                                        ref _undecryptableFirstSeenUtc);
                                    if (ShouldReportUndecryptableWait(payload.Id, ref _undecryptableEventId, ref _undecryptableEventAttempts))
                                    {
                                        bool heldForKeyStore = undecryptableAction == UndecryptableEventAction.HoldForKeyStore;
                                        Telemetry.CaptureNotice(
                                            heldForKeyStore
                                                ? $"clipboard event {payload.Id} is held because the protected key store is unreachable on this device; nothing is being skipped or acknowledged while it stays that way"
                                                : $"clipboard event {payload.Id} is still waiting for its account key after {_undecryptableEventAttempts} polls",
                                            "launcher-clipboard",
                                            heldForKeyStore
                                                ? "clipboard-event-held-key-store-unavailable"
                                                : "clipboard-event-waiting-for-key");
                                    }

                                    // Retiring acknowledges the event after the
                                    // UndecryptableWaitLimit window so later events are not
                                    // blocked. The event is completed only if the acknowledgement
                                    // succeeds.
                                    if (undecryptableAction == UndecryptableEventAction.Retire)
                                    {
                                        Telemetry.CaptureNotice(
                                            $"clipboard event {payload.Id} was retired after waiting {UndecryptableWaitLimit.TotalMinutes:0} minutes for its account key",
                                            "launcher-clipboard",
                                            "clipboard-event-key-wait-expired");
                                        _log("Clipboard: event could not be decrypted within the key-wait window; retiring it so later clips are not blocked.");
                                        if (await GuardClipboardOperationAsync(() =>
                                                AcknowledgeClipboardEventAsync(client, serverUrl, payload.Id)))
                                        {
                                            await CompleteAutomaticEventAsync(runGeneration, payload.Id, null, null, null);
                                        }
                                    }

                                    return;
                            }
                        }

                        // Reaching here means the event is plaintext or was opened, so all
                        // undecryptable-wait tracking is reset for the next event.
                        _undecryptableEventId = 0;
                        _undecryptableEventAttempts = 0;
                        _undecryptableFirstSeenEventId = 0;
                        _undecryptableFirstSeenUtc = default;

                        // The diagnostic label and applyObservation follow the same precedence:
                        // the received poll's observation, then the entry-time long-poll
                        // observation if its epoch still matches, then an observation of this
                        // pass's local snapshot, else none.
                        string applyBaselineScope = received?.Context.Observation is not null
                            ? "long_poll"
                            : activeOperation?.ReceiveEpoch == _longPollReceiveEpoch &&
                              activeOperation.Observation is not null
                                ? "parked_wait"
                                : local is not null ? "this_tick" : "none";

                        ClipboardObservation? applyObservation =
                            received?.Context.Observation
                            ?? (activeOperation?.ReceiveEpoch == _longPollReceiveEpoch
                                    ? activeOperation.Observation
                                    : null)
                            ?? (local is not null ? ClipboardObservation.From(local) : null);

                        // Example: this pass published local event 42, and the relay's latest
                        // remote event is 40 under the same generation and session generation.
                        // Since 40 < 42, hasNewerLocalPublication is true and the apply helpers
                        // are told so.
                        bool hasNewerLocalPublication = _lastLocalPublication is not null &&
                            _lastLocalPublication.Generation == runGeneration &&
                            _lastLocalPublication.SessionGeneration == Interlocked.Read(ref _clipboardSessionGeneration) &&
                            payload.Id < _lastLocalPublication.EventId;
                        DiagLog.Step("CLIPBOARD", $"remote event {payload.Id} received: baseline={applyBaselineScope} " +
                            $"newerLocalPublication={(hasNewerLocalPublication ? "yes" : "no")}");

                        // A pulled-only plain-text event with the optional envelope is deliberately
                        // advisory. The visible text/hash remains the delivery and compatibility authority
                        // unless one complete hash-addressed envelope validates against that exact text.
                        ClipboardRichBundle? richBundle = null;
                        // The rich envelope is considered only for events that arrived encrypted
                        // and carry a decrypted rich bundle, and it is decoded only for text. If
                        // TryDecodeMatchingRichExtension does not validate it against the event
                        // text, richBundle stays null and the ordinary path below is used.
                        bool hasPlaintextRichEnvelope =
                            remoteWasEncrypted &&
                            !string.IsNullOrWhiteSpace(payload.DecryptedRichBundleBase64);
                        if (hasPlaintextRichEnvelope &&
                            string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal) &&
                            !TryDecodeMatchingRichExtension(
                                payload.DecryptedRichBundleBase64!,
                                payload.Text,
                                out richBundle))
                        {
                            _log("Clipboard: optional Rich extension could not be validated against its authenticated plain text; applying plain text only.");
                        }
                        if (richBundle is not null)
                        {
                            // The using disposes the bundle on every return from this branch.
                            using var richBundleOwner = richBundle;
                            string richHash = richBundle.BundleSha256;
                            string plainText = hasPlaintextRichEnvelope ? payload.Text! : richBundle.PlainText;
                            // plainHash and plainScope identify the plain text for the apply
                            // proof. An unavailable proof ends the pass with the event
                            // unacknowledged. A non-null proof skips the rich attempt and goes
                            // straight to the plain-text apply.
                            string plainHash = LauncherHelpers.ComputeHash(plainText);
                            string plainScope = ClipboardApplyScope;
                            (bool applyProofAvailable, ClipboardApplyProof? applyProof) = await ClipboardStorageAsync(() =>
                                TryCreateClipboardApplyProof(plainScope, plainHash));
                            if (!applyProofAvailable)
                            {
                                _log("Clipboard: plain-fallback proof is unavailable; event remains unacknowledged.");
                                return;
                            }

                            ClipboardAutomaticApplyOutcome richApply = ClipboardAutomaticApplyOutcome.Waiting;
                            if (applyProof is null)
                            {
                                richApply = await GuardClipboardOperationAsync(() => ApplyClipboardRichBundleAsync(
                                    richBundle,
                                    richHash,
                                    applyObservation,
                                    hasNewerLocalPublication));
                                if (!IsAutomaticRunCurrent(runGeneration))
                                {
                                    return;
                                }

                                // AcknowledgementOnly and Applied acknowledge through the
                                // plain-text fallback call, Skipped records a receipt for the rich
                                // hash, and any other outcome falls through to the plain-text
                                // apply. Completion here passes the rich hash first and the plain
                                // hash second.
                                if (richApply.Kind == ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly)
                                {
                                    if (await GuardClipboardOperationAsync(() => AcknowledgePlaintextPlainTextFallbackAsync(
                                            token)))
                                    {
                                        await CompleteAutomaticEventAsync(runGeneration, payload.Id, ContentTypeText, richHash, plainHash);
                                    }
                                    return;
                                }

                                if (richApply.Kind == ClipboardAutomaticApplyOutcomeKind.Skipped)
                                {
                                    if (await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(
                                            token, ContentTypeText, richHash)))
                                    {
                                        await CompleteAutomaticEventAsync(runGeneration, payload.Id, ContentTypeText, richHash, plainHash);
                                    }
                                    return;
                                }

                                if (richApply.Kind == ClipboardAutomaticApplyOutcomeKind.Applied)
                                {
                                    // The exact raw hash of validated Rich delivery is its own authority,
                                    // so it seeds both loop guards directly.
                                    _lastAppliedRemoteHash = richHash;
                                    _lastLocalClipboardHash = richHash;
                                    _showArrivalToast("Clipboard", "Pasted formatted text from " + payload.OriginPlatform + ".");
                                    if (await GuardClipboardOperationAsync(() => AcknowledgePlaintextPlainTextFallbackAsync(
                                            token)))
                                    {
                                        await CompleteAutomaticEventAsync(runGeneration, payload.Id, ContentTypeText, richHash, plainHash);
                                    }
                                    return;
                                }
                            }

                            ClipboardAutomaticApplyOutcome plainApply = await GuardClipboardOperationAsync(() =>
                                ApplyClipboardTextAsync(
                                    plainText,
                                    plainHash,
                                    plainScope,
                                    applyObservation,
                                    hasNewerLocalPublication));
                            if (!IsAutomaticRunCurrent(runGeneration))
                            {
                                return;
                            }

                            // For the plain apply, completion passes the plain hash first and the
                            // rich hash second, and Applied also seeds both loop guards with
                            // plainHash. An outcome other than Applied, AcknowledgementOnly or
                            // Skipped ends the pass with the event left in place.
                            if (plainApply.Kind is ClipboardAutomaticApplyOutcomeKind.Applied
                                or ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly)
                            {
                                if (plainApply.Kind == ClipboardAutomaticApplyOutcomeKind.Applied)
                                {
                                    _lastAppliedRemoteHash = plainHash;
                                    _lastLocalClipboardHash = plainHash;
                                    _showArrivalToast("Clipboard", Loc.T("Clipboard_PastedPlainTextFallback"));
                                }

                                if (await GuardClipboardOperationAsync(() => AcknowledgePlaintextPlainTextFallbackAsync(
                                        token)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, ContentTypeText, plainHash, richHash);
                                }

                                return;
                            }

                            if (plainApply.Kind == ClipboardAutomaticApplyOutcomeKind.Skipped &&
                                await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(
                                    token, ContentTypeText, plainHash)))
                            {
                                await CompleteAutomaticEventAsync(runGeneration, payload.Id, ContentTypeText, plainHash, richHash);
                            }

                            return;
                        }

                        // A blank content type means text. The hash input is the base64 string for
                        // PNG and the text otherwise, so an image hash covers the encoded form
                        // rather than the decoded bytes.
                        string remoteContentType = string.IsNullOrWhiteSpace(payload.ContentType) ? ContentTypeText : payload.ContentType!;
                        string rawPayload = remoteContentType == ContentTypeImagePng ? payload.PayloadBase64 ?? string.Empty : payload.Text ?? string.Empty;
                        // Malformed events, and images or text whose body is blank, go to
                        // RejectWorkingMismatchAsync, and the pass ends without calling
                        // CompleteAutomaticEventAsync.
                        if (IsMalformedClipboardEvent(payload))
                        {
                            await GuardClipboardOperationAsync(() => RejectWorkingMismatchAsync(payload));
                            return;
                        }

                        string remoteHash = LauncherHelpers.ComputeHash(rawPayload);
                        if (remoteContentType == ContentTypeImagePng)
                        {
                            if (string.IsNullOrWhiteSpace(payload.PayloadBase64))
                            {
                                await GuardClipboardOperationAsync(() => RejectWorkingMismatchAsync(payload));
                                return;
                            }

                            // An image that cannot be decoded is acknowledged and completed like
                            // any skipped event, so it does not hold back later events.
                            if (!TryDecodeImagePayload(payload.PayloadBase64, out var decodedBitmap, out var imageBytes))
                            {
                                _log("Clipboard: remote image payload could not be decoded; event skipped.");
                                if (await GuardClipboardOperationAsync(() =>
                                        AcknowledgeClipboardEventAsync(client, serverUrl, payload.Id)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, null, null, null);
                                }

                                return;
                            }

                            // The decoded bitmap and bytes are wrapped for the apply and disposed
                            // when this branch ends.
                            using var image = new ClipboardImagePublication(decodedBitmap, imageBytes, null, 512 * 1024 * 1024);
                            ClipboardAutomaticApplyOutcome imageApply =
                                await GuardClipboardOperationAsync(() => ApplyClipboardImageAsync(
                                    image,
                                    remoteHash,
                                    applyObservation,
                                    hasNewerLocalPublication));
                            if (!IsAutomaticRunCurrent(runGeneration))
                            {
                                return;
                            }

                            // For images and ordinary text, AcknowledgementOnly and Skipped both
                            // record a receipt for the remote hash. Only Applied continues to the
                            // read-back below, and any other outcome leaves the event for a later
                            // pass.
                            if (imageApply.Kind == ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly)
                            {
                                if (await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(token, remoteContentType, remoteHash)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, remoteContentType, remoteHash, null);
                                }
                                return;
                            }

                            if (imageApply.Kind == ClipboardAutomaticApplyOutcomeKind.Skipped)
                            {
                                if (await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(token, remoteContentType, remoteHash)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, remoteContentType, remoteHash, null);
                                }
                                return;
                            }

                            if (imageApply.Kind != ClipboardAutomaticApplyOutcomeKind.Applied)
                            {
                                return;
                            }
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(payload.Text))
                            {
                                await GuardClipboardOperationAsync(() => RejectWorkingMismatchAsync(payload));
                                return;
                            }

                            ClipboardAutomaticApplyOutcome textApply = await GuardClipboardOperationAsync(() =>
                                ApplyClipboardTextAsync(
                                    payload.Text!,
                                    remoteHash,
                                    ClipboardApplyScope,
                                    applyObservation,
                                    hasNewerLocalPublication));
                            if (!IsAutomaticRunCurrent(runGeneration))
                            {
                                return;
                            }

                            if (textApply.Kind == ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly)
                            {
                                if (await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(token, remoteContentType, remoteHash)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, remoteContentType, remoteHash, null);
                                }
                                return;
                            }

                            if (textApply.Kind == ClipboardAutomaticApplyOutcomeKind.Skipped)
                            {
                                if (await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(token, remoteContentType, remoteHash)))
                                {
                                    await CompleteAutomaticEventAsync(runGeneration, payload.Id, remoteContentType, remoteHash, null);
                                }
                                return;
                            }

                            if (textApply.Kind != ClipboardAutomaticApplyOutcomeKind.Applied)
                            {
                                return;
                            }
                        }

                        // The clipboard is read back after writing, so the loop guards below can
                        // be seeded from what the platform actually stored.
                        LocalClipboardSnapshot? appliedLocal = await GuardClipboardOperationAsync(TryReadLocalClipboardAsync);
                        if (!IsAutomaticRunCurrent(runGeneration))
                        {
                            return;
                        }

                        // Seed the loop guard from the value the write actually produced — the
                        // normalized text or the read-back content hash for an image. An unknown
                        // read-back keeps the previous guard unchanged.
                        var (appliedHash, appliedLocalHash) = ClipboardSharingPolicy.ComputePostApplyHashes(
                            remoteHash, appliedLocal?.Hash);
                        _lastAppliedRemoteHash = appliedHash;
                        _lastLocalClipboardHash = appliedLocalHash;
                        string appliedContentType = remoteContentType == ContentTypeImagePng ? "image" : "text";
                        // A text event flagged RichFormatExpected reached here without a usable
                        // rich bundle, so the toast announces the plain-text fallback. Other
                        // events name the content kind and the origin platform.
                        _showArrivalToast("Clipboard", remoteContentType == ContentTypeText && payload.RichFormatExpected
                            ? Loc.T("Clipboard_PastedPlainTextFallback")
                            : $"Pasted {appliedContentType} from {payload.OriginPlatform}.");

                        // The receipt uses the remote hash, not the read-back hash, and completion
                        // follows only when that call succeeds.
                        if (await GuardClipboardOperationAsync(() => RecordRemoteApplyReceiptAndMaybeAcknowledgeAsync(token, remoteContentType, remoteHash)))
                        {
                            await CompleteAutomaticEventAsync(runGeneration, payload.Id, remoteContentType, remoteHash, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A pass whose generation or admitted operation is no longer current ends
                // silently. So does an OperationCanceledException raised while clipboardOperation
                // is still null.
                bool runStale = !IsAutomaticRunCurrent(runGeneration);
                if (!runStale)
                {
                    runStale = clipboardOperation is not null &&
                        !await IsReenteredOperationCurrentAsync(clipboardOperation);
                }

                if (runStale || ex is OperationCanceledException && clipboardOperation is null)
                {
                    return;
                }

                // Only failures raised while failureNotificationContext was set, during the latest
                // request or the payload read, can count as transient and go to CaptureError with
                // that context. Other failures skip this telemetry.
                string? telemetryContext = failureNotificationContext;
                bool transientNetworkFailure = telemetryContext is not null &&
                    Telemetry.IsTransientNetworkFailure(telemetryContext, ex);
                bool transientFailure = telemetryContext is not null &&
                    (transientNetworkFailure ||
                     IsTransientPollTimeout(ex, operation) ||
                     IsTransientPollHttpFailure(ex, operation));
                if (transientFailure)
                {
                    Telemetry.CaptureError(telemetryContext!, ex);
                }

                // The condition reads as: a transient poll timeout, or a cancellation during the
                // payload read while its context is set. Either one takes the timeout handling and
                // returns before the generic pause below.
                if (IsTransientPollTimeout(ex, operation) ||
                    failureNotificationContext is not null &&
                    operation == OperationReadLatestPayload &&
                    ex is OperationCanceledException)
                {
                    HandleTransientPollTimeout();
                    return;
                }

                if (IsTransientPollHttpFailure(ex, operation))
                {
                    HandleTransientPollHttpFailure(ex, transientFailure);
                    return;
                }

                // Anything not classified above is logged, throttled, with the operation name. It
                // then produces a user hint and pauses sync through PauseAfterConnectivityFailure.
                LogSyncErrorThrottled(transientNetworkFailure
                    ? $"Clipboard connection interrupted during {operation}; reconnecting automatically."
                    : $"Clipboard sync error during {operation}: {FormatExceptionForLog(ex)}");
                NotifyExceptionHint(ex, operation);
                PauseAfterConnectivityFailure();
            }
        }
        finally
        {
            // Warns when the pass took 3000 ms or more, naming the last coarse stage and the
            // operation together with the per-stage timings.
            if (stageTimer.ElapsedMilliseconds >= 3000)
            {
                DiagLog.Warn("CLIPBOARD", $"slow automatic tick stage={slowTickStage} operation={operation} " +
                    $"elapsedMs={stageTimer.ElapsedMilliseconds} stages: {stageTimes.Format()}");
            }

            // The next due time is one second after this pass started, not after it ended. A pass
            // that began at t=100.0 s and took 1.5 s leaves 101.0 s already past, so the next
            // timer call proceeds at once. A stale pass leaves the schedule alone.
            if (IsAutomaticRunCurrent(runGeneration))
            {
                _nextClipboardTickDueUtc = now.AddSeconds(1);
            }

            // Released last, after scheduling, so a caller that wins the flag next sees the
            // updated due time.
            Interlocked.Exchange(ref _syncInProgress, 0);
        }
    }
}
