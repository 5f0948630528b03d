/*
 * Drives own-device key approval for an installation that lacks the account key, plus the
 * filtering of pending join requests and the refresh and display of outgoing folder invitations.
 * The account's device roster is fetched into a snapshot stamped with an account generation and a
 * time; the approval code dialog, the source-device picker and the join-request filters read that
 * snapshot and ignore it once the generation is no longer current. When the launcher window is
 * hidden, the code dialog is parked in the session and raised later from the Activated handler.
 * After each await, the code re-checks that the window is not closing and that the account
 * generation it captured is still current, so results for a previous account are dropped. Outgoing
 * invitation listings are fetched folder by folder, tracked with tickets and a transport-gap set,
 * then rendered into the contact book and the folder access drawer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drops the approval state tied to the previous account, so nothing from it stays on screen or
    /// keeps polling under the new one.
    /// </summary>
    private void ResetOwnDeviceKeyApprovalForAccountChange()
    {
        _ownDeviceKeySession.Reset();
        _accountKeyRecoveryDialog?.Close();
        _devicesView?.SetKeyRecoveryStatus(null);
        _ownDeviceKeyGate.CloseCode();
        // The exchange takes the running poll and leaves null in one atomic step, so two resets
        // cannot both cancel it; the null-conditional call skips Cancel when no poll was running.
        Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, null)?.Cancel();
        _ownDeviceKeyApprovalPolledId = null;
        // MinValue marks that no automatic attempt has been made for the new account.
        _ownDeviceKeyApprovalLastAutoAttempt = DateTimeOffset.MinValue;
    }

    /// <summary>Runs a code-dialog consent the window was not visible for now that
    /// it is. Shown-yet-unacknowledged consents stay blocked.</summary>
    private void RunQueuedOwnDeviceKeyActivation()
    {
        // The session reports true when a consent waited for the window and the window is now
        // visible; the request is posted rather than run inline so it starts after the current
        // work has unwound.
        if (!_isClosing && _ownDeviceKeySession.OnWorkFinished(OwnDeviceKeyWindowVisible))
        {
            Dispatcher.UIThread.Post(
                () => _ = RequestOwnDeviceKeyApprovalObservedAsync(false, true));
        }

        // Taking the queued check consumes it, so the ready notice runs once per queued check.
        if (!_isClosing && _ownDeviceKeySession.TakeQueuedReadyCheck())
        {
            NoteOwnDeviceKeyReady();
        }
    }

    /// <summary>Pure classification of own-account roster devices into approval
    /// sources: server agents are left out, online devices come first, then
    /// devices by contact-key custody.</summary>
    internal static IReadOnlyList<OwnDeviceKeySourceCandidate> BuildOwnDeviceKeySourceCandidates(
        IEnumerable<AccountDeviceInfo> accountDevices,
        string localDeviceId,
        DateTimeOffset now,
        bool requireContactKeyCustody = false)
    {
        // Maps each non-blank device id to the custody flag of its first roster row; duplicate
        // rows for an id are ignored. Ids compare ordinally.
        var deviceCustody = accountDevices
            .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
            .GroupBy(device => device.DeviceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().HasContactKeyCustody, StringComparer.Ordinal);
        // Example with custody required: online custodian A, offline device B with unknown custody
        // and online non-custodian C yield A, B, because C's explicit false is filtered out.
        // Without the requirement the order is A, C, B, since online ranks before custody. OrderBy
        // is stable, so ties keep the policy's order.
        return ManualTransferTargetPolicy.ForDevicesPage(accountDevices, localDeviceId, now)
            .Where(device => !device.IsServerAgent)
            .Select(device =>
            {
                // A device missing from the map leaves the nullable flag at null, which ranks as
                // unknown custody and survives the custody filter.
                deviceCustody.TryGetValue(device.DeviceId, out var hasContactKeyCustody);
                return new OwnDeviceKeySourceCandidate(
                    device.DeviceId,
                    device.DeviceName,
                    device.Platform,
                    device.IsOnline,
                    hasContactKeyCustody);
            })
            .Where(candidate => !requireContactKeyCustody || candidate.HasContactKeyCustody != false)
            .OrderBy(candidate => candidate.IsOnline ? 0 : 1)
            // Known custody before unknown (a pre-custody relay) before
            // non-custodians. Presence is advisory, so online and offline
            // devices are offered alike; non-custodians are hidden only when
            // custody is required.
            .ThenBy(candidate => candidate.HasContactKeyCustody == true
                ? 0
                : candidate.HasContactKeyCustody == null ? 1 : 2)
            .ToList();
    }

    /// <summary>
    /// Returns without fetching when the cached roster is non-empty and belongs to the current
    /// account generation. An empty snapshot is refetched on every call.
    /// </summary>
    private async Task EnsureOwnDeviceKeyRosterAsync(
        OwnDeviceKeyContext context,
        InviteService invites,
        bool forceRefresh)
    {
        if (!forceRefresh
            && _accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
            && _accountRosterSnapshot.Count > 0)
        {
            return;
        }

        try
        {
            // The context token lets the fetch be cancelled.
            var result = await invites.GetMyDevicesAsync(context.Token);
            // A failed or empty result is reported, and the previous snapshot stays in place.
            if (!result.IsSuccess || result.Value is null)
            {
                ReportOwnDeviceKeyRosterFetchFailure($"reason={result.FailureReason}");
                return;
            }

            // The fetch awaited the network, so the result is discarded if this process no longer
            // holds key custody, the window is closing, or the account changed meanwhile.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                || _isClosing
                || !_accountGeneration.IsCurrent(context.Generation))
            {
                return;
            }

            // A roster owned by a different account than the one this context expects is discarded
            // silently.
            if (!ManualTransferTargetPolicy.IsRosterOwnedByExpectedAccount(result.Value.UserId, context.Owner))
            {
                return;
            }

            // The three fields are written together; the generation ties the snapshot to its
            // account, and readers check it before using the devices or the time.
            _accountRosterSnapshot = result.Value.Devices;
            _accountRosterSnapshotAtUtc = DateTimeOffset.UtcNow;
            _accountRosterSnapshotGeneration = context.Generation;
        }
        catch (Exception ex)
        {
            // Example: a TaskCanceledException while the window is closing yields null and is not
            // reported. The same exception while not closing reports
            // "exception=TaskCanceledException".
            if (RosterFetchExceptionCause(ex, _isClosing) is { } cause)
            {
                ReportOwnDeviceKeyRosterFetchFailure(cause);
            }
        }
    }

    /// <summary>Classifies a failed roster fetch for reporting: the exception
    /// type, or null for a cancellation the caller caused, which is not a
    /// fetch failure.</summary>
    internal static string? RosterFetchExceptionCause(Exception error, bool callerCancelled) =>
        error is OperationCanceledException && callerCancelled
            ? null
            : $"exception={error.GetType().Name}";

    /// <summary>
    /// The cause arrives as "reason=..." for a failed result or "exception=TypeName" for a thrown
    /// one, and the same text goes into both the log and the telemetry notice.
    /// </summary>
    internal static void ReportOwnDeviceKeyRosterFetchFailure(string cause)
    {
        DiagLog.Warn(
            "OWN-KEY",
            $"source-device roster fetch failed {cause}; the device picker stays hidden");
        Telemetry.CaptureNotice(
            "The own-device key source-device roster could not be fetched (" + cause + "); the picker stays hidden.",
            "own-device-key",
            new[] { "own-device-key-roster-fetch-failed" });
    }

    private async Task RefreshOwnDeviceKeySourcesAsync(
        OwnDeviceKeyContext context,
        InviteService invites,
        bool forceRefresh)
    {
        // Only refreshes when the code dialog open now was shown for this context's code;
        // otherwise there is no picker to fill.
        if (_ownDeviceKeyGate.ActiveCodeWindow is not OwnDeviceKeyCodeWindow ownCodeWindow
            || !ownCodeWindow.MatchesCode(context.Code))
        {
            return;
        }

        // A forced refresh bypasses the cached snapshot.
        await EnsureOwnDeviceKeyRosterAsync(context, invites, forceRefresh);
        // The same checks as after the fetch: custody, closing and account generation can all
        // change during the await.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody()
            || _isClosing
            || !_accountGeneration.IsCurrent(context.Generation))
        {
            return;
        }

        // The roster fetch awaits the network; if the code dialog was closed
        // (and possibly re-shown) during that wait, the captured instance is stale
        // and refreshing it would write into a dismantled dialog.
        if (_ownDeviceKeyGate.ActiveCodeWindow is OwnDeviceKeyCodeWindow currentOwnCodeWindow
            && currentOwnCodeWindow.MatchesCode(context.Code))
        {
            currentOwnCodeWindow.RefreshSources();
        }
    }

    /// <summary>
    /// Shows the approval code dialog for this context, or refreshes the one already open for the
    /// same code. Asked calls come from an explicit request and may re-show or raise the dialog.
    /// </summary>
    private void ShowOwnDeviceKeyCodeIfDue(
        OwnDeviceKeyContext context,
        string? joinRequestId,
        bool asked)
    {
        if (_ownDeviceKeyGate.ActiveCodeWindow is OwnDeviceKeyCodeWindow ownCodeWindow
            && ownCodeWindow.MatchesCode(context.Code))
        {
            // An existing dialog for the same code is refreshed in place and not recreated; it is
            // raised only for an asked call while the window is visible.
            ownCodeWindow.RefreshSources();
            if (asked && OwnDeviceKeyWindowVisible)
            {
                ownCodeWindow.BringToFront();
            }

            return;
        }

        // The once-per-run consent rule yields only to asked retries and a
        // never-shown consent.
        if (!asked && _ownDeviceKeySession.DialogShown)
        {
            return;
        }

        // A hidden window parks the consent rather than showing a dialog nobody can see;
        // DialogShown stays unset, so the dialog is still due later.
        if (!OwnDeviceKeyWindowVisible)
        {
            DeferOwnDeviceKeyToActivation(joinRequestId);
            return;
        }

        // DialogShown is set before the dialog is created, so later unasked calls stop at the
        // once-per-run check above.
        _ownDeviceKeySession.DialogShown = true;
        // The source-list delegate is evaluated on each refresh, not once. It returns no
        // candidates when either the context or the snapshot belongs to a stale account
        // generation, and it requires contact-key custody, so explicit non-custodians are not
        // offered.
        _ownDeviceKeyGate.ShowCode(new OwnDeviceKeyCodeWindow(
            this,
            context.Code,
            () => DisplayDeviceName,
            () => RecoverOwnAccountKeysAsync(true),
            () => _accountGeneration.IsCurrent(context.Generation)
                && _accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
                    ? BuildOwnDeviceKeySourceCandidates(
                        _accountRosterSnapshot,
                        context.Device,
                        DateTimeOffset.UtcNow,
                        requireContactKeyCustody: true)
                    : Array.Empty<OwnDeviceKeySourceCandidate>(),
            () => RequestOwnDeviceKeyApprovalObservedAsync(true),
            sourceDeviceId => OwnDeviceKeyGrantCode(context, joinRequestId, sourceDeviceId)));
    }

    /// <summary>The security code of the grant transcript the chosen source device shows for this
    /// request and checks its Allow against (the same code this device compares once the grant
    /// arrives), from the source's id and E2E key in the roster; null when it cannot be worked out.</summary>
    private string? OwnDeviceKeyGrantCode(OwnDeviceKeyContext context, string? joinRequestId, string sourceDeviceId)
    {
        // The first roster row with exactly this id is the source; ids compare ordinally.
        var source = _accountRosterSnapshot.FirstOrDefault(d => string.Equals(d.DeviceId, sourceDeviceId, StringComparison.Ordinal));
        // A join request id that is not a Guid, an unknown source, or a source without an E2E key
        // yields no code.
        if (!Guid.TryParse(joinRequestId, out var id) || string.IsNullOrWhiteSpace(source?.E2ePublicKey))
            return null;
        try
        {
            // The transcript binds server, request id, participant, this device and its key to the
            // source device and its key, so both sides derive the same security code from the same
            // inputs.
            return VellaTor.Core.Crypto.ContactClipboardDeviceGrantTranscript.Create(
                context.Server, id, context.Participant, context.Device, context.E2eKey,
                source.DeviceId, source.E2ePublicKey).SecurityCode();
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            // Only malformed-format and cryptographic failures map to null; other exceptions
            // propagate to the caller.
            return null;
        }
    }

    /// <summary>Parks this run's code-dialog consent until the launcher window
    /// is activated: a native notification points to the launcher, and the
    /// Activated handler raises the queued consent. When no system notification
    /// can be raised, a telemetry notice records it.</summary>
    private void DeferOwnDeviceKeyToActivation(string? joinRequestId)
    {
        // The session records that a consent now waits for window activation.
        _ownDeviceKeySession.DeferToActivation();
        // The flag keeps the Activated handler from being attached again on later deferrals; one
        // handler serves the rest of the window's lifetime.
        if (!_ownDeviceKeyActivationHooked)
        {
            _ownDeviceKeyActivationHooked = true;
            Activated += (_, _) =>
                Dispatcher.UIThread.Post(() =>
                {
                    // Posted to the UI thread so it runs after activation settles. The session
                    // decides from the gate's busy state whether the queued consent may run now.
                    if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                        || _isClosing
                        || !_ownDeviceKeySession.OnActivated(_ownDeviceKeyGate.Busy))
                    {
                        return;
                    }

                    _ = RequestOwnDeviceKeyApprovalObservedAsync(false, true);
                });
        }

        // The session decides whether this request gets a notification; when it declines, nothing
        // is raised.
        if (!_ownDeviceKeySession.TryReserveNotification(joinRequestId))
        {
            return;
        }

        // A failed native notification leaves the user with no visible pointer, so a telemetry
        // notice records that.
        if (!NativeNotifier.TryNotify(
                Loc.T("OwnDeviceKey_Title"),
                Loc.T("OwnDeviceKey_Notification"),
                SendRoute,
                false))
        {
            Telemetry.CaptureNotice(
                "This device needs approval from another device, but the window is hidden "
                + "and no system notification could be raised.",
                "contact-clipboard",
                new[] { "own-device-key-dialog-deferred-unnotified" });
        }
    }

    /// <summary>
    /// Removes this installation's own key requests from the pending join list, so the device is
    /// not offered to approve itself.
    /// </summary>
    private IReadOnlyList<PendingJoinRequest> ExcludeOwnDeviceKeyRequests(
        IReadOnlyList<PendingJoinRequest> requests,
        string? apiServerUrl)
    {
        // Exact active device id only. A same-named physical replacement has no
        // cryptographic proof without its own joining key, so it stays visible:
        // stable naming and request state are advisory.
        if (!requests.Any(request => string.Equals(request.JoiningDeviceId, _deviceId, StringComparison.Ordinal)))
        {
            // Fast path: with no request carrying this exact device id there is nothing of our own
            // to remove.
            return requests;
        }

        // The delivered-authority marker is the strong signal (the launcher's
        // own submission); the local own-key handle only applies when its
        // public half still matches this active installation.
        var ownPublicKey = TryGetOwnE2ePublicKey();
        // The request record lives under the contact security root; without that root there is no
        // record to consult.
        var contactRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        var ownRequestRecord = contactRoot is null
            ? null
            : OwnDeviceKeyRequestRecord.Load(contactRoot);
        // The verified user id takes precedence over the stored session owner; the value is
        // trimmed before matching.
        var ownAccount = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
        var ownRequestId = ownRequestRecord?.OwnJoinRequestIdFor(
            apiServerUrl,
            ownAccount,
            _deviceId,
            ownPublicKey);
        // Drops requests proven to be ours by the device id together with the own public key or
        // the recorded request id.
        IReadOnlyList<PendingJoinRequest> stillVisible = OwnDeviceKeyApprovalRequest.ExcludeOwn(
            requests, _deviceId, ownPublicKey, ownRequestId);

        // An unreadable custody matches ONE exact row by its relay-minted id,
        // never broadly by lifecycle — a same-name peer must stay eligible.
        if (ownPublicKey is not null || ownRequestRecord is null)
        {
            // The unreadable-key fallback applies only when the public key could not be read and a
            // request record exists.
            return stillVisible;
        }

        // Removes just the rows the record matches as its own unreadable-key request, leaving
        // other requests in place.
        return stillVisible
            .Where(request => !ownRequestRecord.MatchesUnreadableOwnKeyRequest(
                request, apiServerUrl, ownAccount, _deviceId))
            .ToList();
    }

    /// <summary>Pending join requests to offer: requests from devices no longer
    /// on the account and requests replaced by a newer one are hidden, then per
    /// displayed device name the newest request — newest-first is the decide
    /// dialog's contract.</summary>
    private IReadOnlyList<PendingJoinRequest> PendingJoinRequestsToOffer(
        IReadOnlyList<PendingJoinRequest> requests)
    {
        // The snapshot time is passed only when the snapshot belongs to the current account; null
        // tells the filter it has no current roster time to rely on.
        var (visibleRequests, revokedHidden) = OwnDeviceKeyApprovalRequest
            .WithoutRevokedRequesters(
                requests,
                _accountRosterSnapshot,
                _accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
                    ? _accountRosterSnapshotAtUtc
                    : null,
                DateTimeOffset.UtcNow);
        // Adding to the reported set succeeds the first time for a key, so the log line and notice
        // are emitted once while that key remains in the set, not on every poll.
        if (revokedHidden > 0 && _pendingJoinPollFailureReported.Add("revoked-requester"))
        {
            DiagLog.Warn("JOIN", $"hid {revokedHidden} pending request(s) from a device no longer on the account");
            Telemetry.CaptureNotice(
                "The relay still lists a pending device request made by a device that has since been removed from the account; the launcher hides it.",
                "launcher-join",
                new[] { "launcher-pending-join-revoked-requester-hidden" });
        }

        // Superseded filtering runs on the requests left after revoked requesters are removed.
        var (supersededFiltered, superseded) = OwnDeviceKeyApprovalRequest.WithoutSupersededRequests(visibleRequests);
        if (superseded > 0 && _pendingJoinPollFailureReported.Add("superseded-request"))
        {
            DiagLog.Warn("JOIN", $"hid {superseded} pending request(s) replaced by a newer one from the same device");
            Telemetry.CaptureNotice(
                "The relay still lists an older pending device request that the same device replaced with a newer one (the old request was never cancelled); the launcher offers only the newest.",
                "launcher-join",
                new[] { "launcher-pending-join-superseded-hidden" });
        }

        // The final list holds the newest request per displayed device name, newest first.
        return OwnDeviceKeyApprovalRequest.NewestFirstPerDeviceName(supersededFiltered);
    }

    private OwnDeviceKeyApprovalRequest.RosterMatch ClassifyJoinRequestAgainstRoster(
        PendingJoinRequest request) =>
        OwnDeviceKeyApprovalRequest.ClassifyAgainstRoster(request, _accountRosterSnapshot);

    /// <summary>
    /// True only when the roster classification marks the request as a key request from one of the
    /// account's own devices.
    /// </summary>
    private bool IsOwnAccountDeviceKeyRequest(PendingJoinRequest request) =>
        ClassifyJoinRequestAgainstRoster(request) == OwnDeviceKeyApprovalRequest.RosterMatch.KeyRequest;

    private async Task RefreshOutgoingInvitationsAsync(long accountGeneration)
    {
        // Nothing is refreshed while the contact store is loading or unavailable, since owner
        // folders cannot be known.
        if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration)
            || _contactStore.Health is ContactSnapshotHealth.Loading or ContactSnapshotHealth.Unavailable)
        {
            return;
        }

        var ownerFolders = _contactStore.Current.Folders.Where(folder => folder.IsOwner).ToArray();
        // A confirmed server listing carries authority for all owner folders.
        if (_contactStore.Health == ContactSnapshotHealth.Fresh)
        {
            // Only a fresh store may prune: listings and transport gaps for folders no longer
            // owned are dropped. A stale store keeps them.
            _outgoingInvitations.Retain(ownerFolders.Select(folder => folder.FolderId));
            _outgoingInvitationTransportGaps.IntersectWith(
                ownerFolders.Select(folder => folder.FolderId));
        }

        // Folders refresh one at a time; before each, a closing window or an account change stops
        // the loop.
        foreach (var folder in ownerFolders)
        {
            if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration))
            {
                return;
            }

            await RefreshOutgoingInvitationFolderAsync(folder.FolderId).ConfigureAwait(true);
        }
    }

    private async Task RefreshOutgoingInvitationFolderAsync(string folderId)
    {
        // The generation and the ticket are captured before any await, so a late result can be
        // matched to the account and the request that produced it.
        var account = _accountGeneration.Capture();
        var ticket = _outgoingInvitations.Begin(folderId);
        // Read before the fetch: a stale last-known listing decides below whether a failure is
        // reported.
        var wasStale = _outgoingInvitations.Read(folderId).Stale;
        IReadOnlyList<PendingInviteViewModel>? items = null;
        string? failure = null;
        Exception? failureException = null;
        try
        {
            var serverUrl = ResolveContactApiServerUrl();
            var token = await ResolveFolderAccessTokenAsync(folderId, serverUrl).ConfigureAwait(true);
            if (_isClosing || !_accountGeneration.IsCurrent(account))
            {
                return;
            }

            // With no server URL or token, items and failure both stay null; Complete then
            // receives null items and nothing is reported.
            if (!string.IsNullOrWhiteSpace(serverUrl) && !string.IsNullOrWhiteSpace(token))
            {
                var result = await new InviteService(serverUrl, string.Empty, AppendLog)
                    .ListPendingInvitesAsync(folderId, token)
                    .ConfigureAwait(true);
                if (result.IsSuccess && result.Value is not null)
                {
                    items = result.Value.Invites
                        .Select(PendingInviteViewModel.FromDto)
                        .ToArray();
                }
                else
                {
                    // A failed result records its reason name, which the gap and reporting checks
                    // compare against ServerUnreachable.
                    failure = result.FailureReason.ToString();
                }
            }
        }
        catch (Exception ex)
        {
            failure = ex.GetType().Name;
            failureException = ex;
        }

        // After the awaits, a result for a closed window or a previous account is discarded
        // without touching state.
        if (_isClosing || !_accountGeneration.IsCurrent(account))
        {
            return;
        }

        // When Complete rejects the ticket, this result is dropped and nothing is rendered.
        if (!_outgoingInvitations.Complete(folderId, ticket, items))
        {
            return;
        }

        // The gap state is read before it is updated, so a gap that was open still triggers
        // reporting.
        var hadGap = _outgoingInvitationTransportGaps.Contains(folderId);
        // A successful listing closes the gap; an unreachable server opens one; other failures
        // leave it unchanged.
        if (items is not null)
        {
            _outgoingInvitationTransportGaps.Remove(folderId);
        }
        else if (failure == nameof(InviteFailureReason.ServerUnreachable))
        {
            _outgoingInvitationTransportGaps.Add(folderId);
        }

        // An unreachable server is a transport gap and is not reported; every
        // other failure is reported when there is no last-known listing to
        // retain or a transport gap was open.
        if (items is null
            && (!wasStale || hadGap)
            && failure is not null
            && failure != nameof(InviteFailureReason.ServerUnreachable))
        {
            // Example: a stale listing, no open gap and a non-transport failure are not reported;
            // the last-known listing is kept. The same failure with no stale listing, or with a
            // gap open, is reported: as an error when it threw, otherwise as a notice.
            if (failureException is not null)
            {
                Telemetry.CaptureError(
                    "Pending invitation refresh threw",
                    failureException);
            }
            else
            {
                Telemetry.CaptureNotice(
                    "Outstanding invitations could not be refreshed ("
                    + failure
                    + "); last-known data retained",
                    "folder-access",
                    new[] { "folder-access-invites-list-failed" });
            }
        }

        // Rendering runs after a completed refresh whether it succeeded or failed, so stale and
        // warning states show.
        RenderPendingInvitationSurfaces();
    }

    /// <summary>
    /// A store that is stale with an error overrides the listing's own warning key.
    /// </summary>
    private string? PendingInvitationWarning(PendingInvitationListing listing)
        => _contactStore.Health == ContactSnapshotHealth.StaleWithError
            ? "Invitations_Unavailable"
            : listing.WarningKey;

    private void RenderSentInvitations(ContactFolderSnapshot snapshot)
    {
        // Contact ids compare ordinally when looking up invitee labels.
        var names = snapshot.Contacts.ToDictionary(
            c => c.ContactUserId,
            c => c.DisplayLabel,
            StringComparer.Ordinal);

        // One row per owner folder. Example: two pending memberships and three invitations give a
        // total of 5, with PendingPeopleCount 2 and InvitationCount 3. The QA visual fixture
        // forces the listing to count as known, and a store error marks each row stale.
        _contactBookView.LoadSentInvitations(snapshot.Folders
            .Where(folder => folder.IsOwner)
            .Select(folder =>
            {
                var listing = _outgoingInvitations.Read(folder.FolderId);
                var pending = PendingFolderInvitations.For(folder, listing.Items);
                return new OutgoingFolderInvitationViewModel(
                    folder.FolderId,
                    folder.DisplayName,
                    pending.MembershipCount + pending.InvitationCount,
                    listing.Known || _qaVisualFixtureActive,
                    listing.Stale || _contactStore.Health == ContactSnapshotHealth.StaleWithError)
                {
                    PendingPeopleCount = pending.MembershipCount,
                    CorrelationKnown = !pending.HasUncorrelatedSources,
                    InvitationCount = pending.InvitationCount,
                    InviteeDisplayName = pending.FirstDisplayName(names),
                };
            })
            .ToArray(), _contactStore.Health);
    }

    /// <summary>
    /// Re-renders the contact book, then brings the folder access drawer in line with the latest
    /// invitation listing when the drawer is open and idle.
    /// </summary>
    private void RenderPendingInvitationSurfaces()
    {
        if (_isClosing)
        {
            return;
        }

        RenderContactBook();
        // The drawer is updated only while it is visible, not loading and not submitting, and has
        // a model.
        if (FolderAccessDrawerHost is { IsVisible: true, IsLoading: false, IsSubmitting: false, Model: { } model })
        {
            var snapshot = _contactStore.Current;
            // Folder ids are matched case-insensitively here, unlike the ordinal comparisons
            // elsewhere.
            var folder = snapshot.Folders.FirstOrDefault(
                candidate => string.Equals(
                    candidate.FolderId,
                    model.FolderId,
                    StringComparison.OrdinalIgnoreCase));
            if (folder is null)
            {
                // The folder is gone from the snapshot; the contact book was already re-rendered,
                // and the drawer is left as it is.
                return;
            }

            var listing = _outgoingInvitations.Read(folder.FolderId);
            var pending = PendingFolderInvitations.For(folder, listing.Items);
            var pendingRows = model.People.Where(person => person.IsPending).ToArray();
            // Prefixes keep membership ids and invitation ids apart, so "member:x" and "invite:x"
            // cannot collide. Example: memberships {u1} plus invitation {i7} expect {"member:u1",
            // "invite:i7"}.
            var expectedKeys = pending.Memberships
                .Select(person => "member:" + person.ContactUserId)
                .Concat(pending.Invitations.Select(invite => "invite:" + invite.InviteId))
                .ToHashSet(StringComparer.Ordinal);
            var displayedKeys = pendingRows
                .Select(person => person.IsInvitation
                    ? "invite:" + person.InviteId
                    : "member:" + person.ContactUserId)
                .ToHashSet(StringComparer.Ordinal);
            // When the displayed pending rows already match, only the warning is refreshed and the
            // drawer is not reloaded.
            if (expectedKeys.SetEquals(displayedKeys))
            {
                FolderAccessDrawerHost.SetPendingInvitationsWarning(
                    folder.IsOwner ? PendingInvitationWarning(listing) : null);
                return;
            }

            // The server owns membership and invitation authority. An equal
            // source count is not equivalence proof: simultaneous changes can
            // keep the number the same while adding the wrong invitation.
            if (FolderAccessDrawerHost.HasStagedChanges)
            {
                // Reloading would discard the user's staged edits, so the drawer only warns that
                // invitations changed.
                FolderAccessDrawerHost.SetPendingInvitationsWarning(
                    "Invitations_Changed");
                return;
            }

            // Centralized refreshes do not involve the caller's drawer action
            // capability. Resolve the current relationship authority here rather
            // than letting a fresh Load construct a blank-capability replacement
            // after a recent read-only → manage membership change.
            FolderAccessDrawerHost.Load(
                FolderAccessViewModel.FromFolder(
                    folder,
                    model.Devices.ToArray(),
                    snapshot.Contacts.ToDictionary(
                        contact => contact.ContactUserId,
                        contact => contact.DisplayLabel,
                        StringComparer.Ordinal),
                    ResolveCurrentFolderActionPolicy(folder.FolderId, false),
                    model.People.FirstOrDefault(person => person.IsHighlighted)?.ContactUserId,
                    listing.Items,
                    ContactNameDirectory.BuildEmails(snapshot.Contacts),
                    ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName)));
            // Non-owners get no invitation warning, matching the unchanged-listing path above.
            FolderAccessDrawerHost.SetPendingInvitationsWarning(
                folder.IsOwner ? PendingInvitationWarning(listing) : null);
        }
    }
}
