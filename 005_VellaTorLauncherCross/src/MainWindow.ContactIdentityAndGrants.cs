/*
 * Manages the contact clipboard for the signed-in account. It clears every offer projection once
 * the clipboard is proven unavailable. It maps contact user ids to participant GUIDs and back. It
 * builds clipboard coordinators bound to one server, owner, device and account generation, and it
 * recovers and acknowledges prepared device grants. Each async path first captures the lifecycle
 * token and generation through CaptureContactClipboardLifecycle. After every await it checks
 * IsCurrentContactClipboardLifecycle again, so results from a retired account or server are
 * dropped. Participant resolution always comes before ReadPreparedParticipantBearer, whose bearer
 * then feeds a fresh ContactClipboardWireClient and coordinator.
 */
using System.Collections;
using System.Text.Json;
using System.Web;
using System.Linq;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Models;
using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // Clears every clipboard offer/outbox projection once clipboard
    // availability has been proven unavailable.
    private void ClearContactClipboardProjectionIfUnsupported()
    {
        // Any capability value other than exactly false returns here, so only a proven-unavailable
        // clipboard clears state.
        if (_contactClipboardCapability != false)
            return;
        // Outstanding operations are cancelled before the collections are emptied, so they stop
        // before the maps below are cleared.
        CancelContactClipboardOperations();
        // The coordinator's static offer cache is cleared as well as the per-window maps below, so
        // neither copy keeps stale offers.
        VellaTor.Launcher.Cross.Services.ContactClipboard.
            ContactClipboardCoordinator.ClearCachedOffers();
        _contactClipboardOffers.Clear();
        _contactClipboardOfferRows.Clear();
        _contactClipboardOfferLabels.Clear();
        _contactClipboardOfferStatus.Clear();
        _contactClipboardOfferStatusRevision.Clear();
        _contactClipboardAuthoritativeSafetyStatus.Clear();
        _contactClipboardStorageUnavailableOffers.Clear();
        _contactClipboardProcessedOffers.Clear();
        _contactClipboardOfferCanAccept.Clear();
        _contactClipboardOfferAckOnly.Clear();
        _contactClipboardOfferActions.Clear();
        _contactClipboardUnreadableFormatNoticed.Clear();
        _contactClipboardSecurity.Clear();
        _contactClipboardSentRows.Clear();
        _contactClipboardSentOffers.Clear();
        // Both owner markers are reset to null so the next load does not treat the old rows or
        // incoming list as belonging to the current owner.
        _contactClipboardRowsOwner = null;
        _contactClipboardIncomingOwner = null;
        // The offer list is reloaded only after every collection is empty, so it is rebuilt from
        // the cleared state.
        LoadAllContactOffers();
    }

    /// <summary>
    /// Convenience form for callers that do not need to tell storage failure apart from an unknown
    /// contact.
    /// </summary>
    private bool
        TryResolveParticipantId(
            string contactUserId, out Guid participantId) =>
        TryResolveParticipantIdWithStorageState(
            contactUserId, out participantId, out _);

    /// <summary>
    /// Returns true with a participant GUID for the owner's own id or for a single active contact.
    /// It returns false, with storageUnavailable set, only when the custody-bound account read
    /// reports storage unavailable.
    /// </summary>
    private bool TryResolveParticipantIdWithStorageState(
        string contactUserId, out Guid participantId,
        out bool storageUnavailable)
    {
        participantId = Guid.Empty;
        storageUnavailable = false;
        // A null id becomes an empty string and whitespace is trimmed, so " alice " and "alice"
        // resolve the same way.
        var value = (contactUserId ?? string.Empty).Trim();
        // The binding is read once through a volatile read, and all checks below use that one
        // reference even if another thread swaps the field.
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is null || !ParticipantBindingLifetimeCurrent(binding))
            return false;
        var (session, unavailable) =
            _auth.ReadCustodyBoundAccountContext();
        // The lifetime is checked again because the custody read above can outlast the binding
        // captured before it.
        if (!ParticipantBindingLifetimeCurrent(binding))
            return false;
        // The storage flag is raised only on this path, so callers can tell custody failure apart
        // from a missing contact.
        if (unavailable) { storageUnavailable = true; return false; }
        if (!ParticipantBindingMatchesSession(binding, session))
            return false;
        // The account's own user id maps straight to the bound participant without touching the
        // contact snapshot.
        if (value == binding.Owner)
        { participantId = binding.Participant; return true; }
        // A contact snapshot that is not Fresh is never used for resolution, even if it contains
        // the contact.
        if (_contactStore.Health !=
            ContactSnapshotHealth.Fresh) return false;
        var matches = _contactStore.Current.Contacts.Where(
            contact => contact.ContactUserId == value).ToArray();
        // Exactly one match that is also Active is required. Zero matches, duplicate rows for the
        // same id, or a non-active contact all return false.
        if (matches.Length == 1
            && matches[0].Status == ContactStatus.Active)
            return TryParseParticipantId(
                matches[0].ParticipantId ?? string.Empty,
                out participantId);
        return false;
    }

    /// <summary>
    /// Only the 32-character "N" form or the 36-character hyphenated "D" form is accepted, and the
    /// empty GUID is rejected. A braced 38-character GUID therefore fails.
    /// </summary>
    private static bool TryParseParticipantId(string value, out Guid participantId)
    {
        participantId = Guid.Empty;
        return ((value.Length == 32
            && Guid.TryParseExact(value, "N", out participantId))
            || (value.Length == 36
                && Guid.TryParseExact(value, "D", out participantId)))
            && participantId != Guid.Empty;
    }

    /// <summary>
    /// Tries the display-name map keyed by the participant id first, in lowercase "D" and then "N"
    /// text form. After that it resolves every contact key, and it returns null when nothing
    /// matches.
    /// </summary>
    private string? LookupContactNameByParticipantId(Guid participantId)
    {
        var hex = participantId.ToString("D").ToLowerInvariant();
        var hexN = participantId.ToString("N").ToLowerInvariant();
        if (_contactDisplayNames.TryGetValue(hex, out var name) ||
            _contactDisplayNames.TryGetValue(hexN, out name))
            return name;

        // Linear search: resolve each contact key and compare its
        // participant ID.
        foreach (var (contactUserId, displayName) in _contactDisplayNames)
        {
            // Each candidate goes through the full resolution, including a custody-bound account
            // read, so cost grows with the number of named contacts. The first match in dictionary
            // enumeration order wins.
            if (TryResolveParticipantId(contactUserId, out var candidateParticipant)
                && candidateParticipant == participantId)
            {
                return displayName;
            }
        }

        return null;
    }

    // Reverse lookup: participantId → contact-user-id. Returns the empty
    // string unless exactly one contact matches.
    private string ResolveContactUserId(Guid participantId)
    {
        // Resolving each contact also lets the owner's own id match the bound participant. More
        // than one matching contact yields the empty string, the same as none.
        var matches = _contactStore.Current.Contacts.Where(contact =>
            TryResolveParticipantId(contact.ContactUserId, out var candidate)
            && candidate == participantId).ToArray();
        return matches.Length == 1 ? matches[0].ContactUserId : string.Empty;
    }

    /// <summary>
    /// Builds a coordinator tied to one server, owner, device, generation and participant. Its
    /// cancellation callback throws once the lifecycle token is cancelled. Its publish callback
    /// only publishes a cached snapshot while the lifecycle and generation are still current, so a
    /// retired account cannot overwrite shared offer state.
    /// </summary>
    private VellaTor.Launcher.Cross.Services.ContactClipboard.
        ContactClipboardCoordinator CreateOwnerBoundContactCoordinator(
            VellaTor.Launcher.Cross.Services.ContactSecurity.
                ContactSecurityStore store,
            VellaTor.Launcher.Cross.Services.ContactClipboard.
                ContactClipboardWireClient wire,
            string server,
            string owner,
            string device,
            long generation,
            Guid participant,
            CancellationTokenSource lifecycle)
    {
        var scope = new TransferOperationContext(
            server, owner, device, generation);
        // The lambda reads _contactClipboardCapability and the offer ids when it is invoked, not
        // when it is attached, so it sees later capability changes.
        wire.QaAcknowledgementFilter = (src, result) =>
            ContactClipboardDurableAckQaFilter.HideAcknowledgement(
                scope, src, result,
                _contactClipboardCapability,
                _contactClipboardOperations.AnyOfferIds(src.ContactId),
                TransferOperationContext.CaptureFaultInjection());
        // AnyOfferIds is passed as a method group, so the filter queries live operation state for
        // each page.
        wire.QaIncomingFilter = page => TargetOwnerContactClipboardFilter.Filter(
            scope,
            _contactClipboardCapability,
            page,
            _contactClipboardOperations.AnyOfferIds,
            TransferOperationContext.CaptureFaultInjection());
        // `participant` is the account participant ID verified for this
        // account-generation.
        return new(
            store, wire, server, participant,
            cancellation => lifecycle.Token.ThrowIfCancellationRequested(),
            mutation => IsCurrentContactClipboardLifecycle(lifecycle, generation)
                && VellaTor.Launcher.Cross.Services.ContactClipboard.
                    ContactClipboardCoordinator.PublishCachedSnapshot(mutation))
        {
            QaBeforeReceiptSigning = async (offerId, ct) =>
            {
                // The QA checkpoint signal is raised before the optional fault-injection pause,
                // letting a harness observe the point just before receipt signing.
                QaLabSignals.TryPauseAfterCheckpoint(
                    QaLabSignals.AwaitingReceiptSigning);
                await ContactClipboardQaFaults.MaybePauseBeforeReceiptSigningAsync(
                    QaWorkspaceProbe.Read(),
                    TransferOperationContext.CaptureFaultInjection(), ct);
            }
        };
    }

    // Creates the coordinator only behind explicit server/account generation
    // guards.
    private async Task<VellaTor.Launcher.Cross.Services.ContactClipboard.
        ContactClipboardCoordinator?> CreateContactClipboardCoordinatorAsync(
            CancellationToken cancellationToken,
            ContactSecurityReviewOrigin origin =
                ContactSecurityReviewOrigin.Clipboard) =>
        (await TryCreateContactClipboardCoordinatorAsync(
            cancellationToken, origin)).Coordinator;

    /// <summary>
    /// Reasons a coordinator could not be produced. None means success. In this file,
    /// SupervisorUnavailable, Unauthenticated and FailedUnreported are not returned directly and
    /// can arrive only through ClassifyContactClipboardBearerMiss.
    /// </summary>
    internal enum ContactClipboardCoordinatorMiss
    {
        None,
        NotReady,
        Retired,
        SupervisorUnavailable,
        FailedReported,
        Unavailable,
        Unauthenticated,
        FailedUnreported
    }

    // Precise miss reasons let a Contacts entry point distinguish correctable
    // readiness or custody problems from account/server retirement.
    private async Task<(
        VellaTor.Launcher.Cross.Services.ContactClipboard.
            ContactClipboardCoordinator? Coordinator,
        ContactClipboardCoordinatorMiss Miss)>
        TryCreateContactClipboardCoordinatorAsync(
            CancellationToken cancellationToken,
            ContactSecurityReviewOrigin origin =
                ContactSecurityReviewOrigin.Clipboard)
    {
        // The lifecycle and generation are captured before any await, so every later currency
        // check compares against this account generation.
        var lifecycle = CaptureContactClipboardLifecycle(
            out var accountGeneration);
        // Cancellation or an account teardown in progress ends the attempt as Retired before any
        // network or storage work.
        if (cancellationToken.IsCancellationRequested
            || Volatile.Read(ref _accountTeardownInProgress))
            return (null, ContactClipboardCoordinatorMiss.Retired);
        // A proven-unavailable local clipboard must not become available just
        // because a later Contacts review is opened.
        if (ContactSecurityReview.RequiresClipboardCapability(origin)
            && !ContactSecurityReview.CanOpen(
                supportsContactClipboard: true,
                _contactClipboardCapability)
            || string.IsNullOrWhiteSpace(_verifiedUserId))
            return (null, ContactClipboardCoordinatorMiss.NotReady);
        // Keep the same URL scheme/host-port identity as Invite.cs.
        var serverUrl = VellaTor.Launcher.Cross.Services.RelayEndpointResolver
            .ResolveApiBaseUrl(
                (UiThreadMarshal.Run(() => ServerUrlTextBox.Text) ?? string.Empty).Trim().TrimEnd('/'));
        // In the readiness check above, && binds before ||, so a blank verified user id returns
        // NotReady whatever the origin. A blank resolved server URL is likewise NotReady.
        if (string.IsNullOrWhiteSpace(serverUrl))
            return (null, ContactClipboardCoordinatorMiss.NotReady);
        // An injected factory skips token, participant and store resolution entirely and is only
        // judged on cancellation and lifecycle currency.
        if (ContactClipboardCoordinatorFactoryOverride is { } factory)
        {
            var coordinator = await factory(cancellationToken);
            // A cancellation/retirement never publishes coordinator success
            // from a stale account-generation.
            cancellationToken.ThrowIfCancellationRequested();
            // If the generation moved on during the await, the result is discarded as Retired.
            // Otherwise a null coordinator maps to Unavailable.
            return IsCurrentContactClipboardLifecycle(
                       lifecycle, accountGeneration)
                ? (coordinator,
                   coordinator is null
                       ? ContactClipboardCoordinatorMiss
                           .Unavailable
                       : ContactClipboardCoordinatorMiss.None)
                : (null, ContactClipboardCoordinatorMiss.Retired);
        }
        // Owner and device are read once here, so every later step uses the values current when
        // the lifecycle was captured.
        var owner = _verifiedUserId;
        var device = _deviceId;
        // The cached relay token is tried first, and a refresh is attempted only when it is blank.
        var accessToken = _auth.GetAccountAccessTokenForRelay(serverUrl);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // The mutation guard lets the refresh persist session changes only while this
            // lifecycle and generation remain current.
            var attempt = await _auth.ResolveFreshAccountAccessTokenAttemptAsync(
                serverUrl,
                BuildSessionCandidateFolders(),
                cancellationToken,
                mutation =>
                    IsCurrentContactClipboardLifecycle(
                        lifecycle, accountGeneration) && mutation());
            accessToken = attempt.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The bearer miss is classified only for a still-current lifecycle. A stale one
                // reports Retired instead of a misleading authentication reason.
                return IsCurrentContactClipboardLifecycle(
                    lifecycle, accountGeneration)
                    ? (null, ClassifyContactClipboardBearerMiss(
                        attempt, _auth.ReadAccountSession(),
                        DateTimeOffset.UtcNow))
                    : (null, ContactClipboardCoordinatorMiss.Retired);
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // This check is repeated because the token refresh awaited and the account may have
        // changed meanwhile.
        if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            return (null, ContactClipboardCoordinatorMiss.Retired);
        try
        {
            // The server confirms which participant this bearer belongs to for the owner before
            // any coordinator is built.
            var participantId = await ResolveOwnParticipantAsync(
                serverUrl, accessToken, owner, cancellationToken);
            if (!IsCurrentContactClipboardLifecycle(
                    lifecycle, accountGeneration))
                return (null, ContactClipboardCoordinatorMiss.Retired);
            // The generic account token is replaced with the bearer prepared for this participant
            // and generation, and that bearer is the one the wire client uses.
            accessToken = ReadPreparedParticipantBearer(
                serverUrl, owner, device, accountGeneration, participantId);
            // The security store is only created while the captured lifetime
            // is still current.
            var store = _contactClipboardSecurityStore.GetOrCreate(
                () => !cancellationToken.IsCancellationRequested
                    && IsCurrentContactClipboardLifecycle(
                        lifecycle, accountGeneration));
            // The null-forgiving operators assert that the bearer and device are set at this
            // point.
            var wire = new ContactClipboardWireClient(
                serverUrl, accessToken!, device!,
                BuildAccountBearerClient);
            return (CreateOwnerBoundContactCoordinator(
                    store, wire, serverUrl, owner, device,
                    accountGeneration, participantId, lifecycle),
                ContactClipboardCoordinatorMiss.None);
        }
        catch (VellaTor.Core.Transfers.ManualTransferE2eException e)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD",
                "start account-participant unavailable");
            // Only the session-changed code counts as retirement. Any other end-to-end failure is
            // Unavailable.
            return (null, e.Code == "manual_e2e_session_changed"
                ? ContactClipboardCoordinatorMiss.Retired
                : ContactClipboardCoordinatorMiss.Unavailable);
        }
        catch (SecureStoreException protectedStore)
        {
            // Preserve an existing custody/token slot for recovery.
            DiagLog.Fail("CONTACT-CLIPBOARD", "start",
                $"coordinator protected store {protectedStore.State}; existing device custody was preserved",
                protectedStore);
            // FailedReported marks that the failure has already been logged here.
            return (null, ContactClipboardCoordinatorMiss.FailedReported);
        }
        catch (VellaTor.Launcher.Cross.Services.ContactSecurity.
            ContactSecurityStorageUnavailableException unavailable)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD",
                "start local security storage unavailable (" + unavailable.Cause + ")");
            return (null, ContactClipboardCoordinatorMiss.FailedReported);
        }
        catch (System.Exception exception) when (
            exception is ArgumentException
            || exception is FormatException
            || exception is InvalidOperationException)
        {
            // These exception types may come from cancellation or a retired lifecycle, which is
            // logged as a skipped step and not as a failure.
            if (IsExpectedContactClipboardRetirement(
                exception,
                IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration),
                cancellationToken))
            {
                DiagLog.Step("CONTACT-CLIPBOARD",
                    "start skipped: operation cancelled or lifecycle retired");
                return (null, ContactClipboardCoordinatorMiss.Retired);
            }
            DiagLog.Fail("CONTACT-CLIPBOARD", "start",
                "coordinator unavailable", exception);
            return (null, ContactClipboardCoordinatorMiss.FailedReported);
        }
    }

    /// <summary>
    /// Returns null when the request fails or returns no value, and a possibly empty set on
    /// success, so callers can tell "unknown" from "none pending".
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>?>
        ListPendingJoinRequestIdsAsync(
            string serverUrl,
            string accessToken,
            CancellationToken cancellationToken)
    {
        var result = await new InviteService(
                serverUrl, string.Empty, AppendLog).ListPendingJoinRequestsAsync(
                    accessToken, cancellationToken);
        return result.IsSuccess && result.Value is not null
            ? PendingJoinRequestIds(result.Value.Requests)
            : null;
    }

    /// <summary>
    /// Ids that do not parse, or that parse to the empty GUID, are dropped, and repeats collapse in
    /// the hash set. Inputs "x", A, A yield {A}.
    /// </summary>
    private static IReadOnlyCollection<Guid> PendingJoinRequestIds(
        IEnumerable<PendingJoinRequest> requests) => requests
        .Select(request =>
            Guid.TryParse(request.JoinRequestId, out var id) ? id : Guid.Empty)
        .Where(id => id != Guid.Empty)
        .ToHashSet();

    /// <summary>
    /// The flag stays set for the whole dialog and is cleared in finally even if showing the code
    /// throws.
    /// </summary>
    private async Task ShowRecoveredContactDeviceGrantCodeAsync(string securityCode)
    {
        _showingRecoveredContactDeviceGrantCode = true;
        try
        {
            await ShowContactDeviceGrantCodeAsync(
                securityCode, requireConfirmation: false);
        }
        finally
        {
            _showingRecoveredContactDeviceGrantCode = false;
        }
    }

    // Shows the security code of a previously prepared device grant when the
    // coordinator reports that it still needs acknowledgement.
    private async Task TryShowRecoveredContactDeviceGrantCodeAsync(
        string serverUrl,
        string accessToken,
        IReadOnlyCollection<Guid>? pendingJoinRequestIds,
        CancellationToken cancellationToken)
    {
        var owner = _verifiedUserId;
        var device = _deviceId;
        // The lifecycle is captured before the guards so the later currency checks refer to the
        // state at entry.
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        // Recovery is skipped while a code is already shown, the device-key gate is busy, the
        // approval overlay is open, or no owner is verified.
        if (_showingRecoveredContactDeviceGrantCode
            || _ownDeviceKeyGate.Busy
            || ApproveJoinOverlay.IsVisible
            || string.IsNullOrWhiteSpace(owner))
            return;
        try
        {
            // Re-attest first: the bearer must still own participant,
            // account, server, and generation.
            var participantId = await ResolveOwnParticipantAsync(
                serverUrl, accessToken, owner, cancellationToken);
            accessToken = ReadPreparedParticipantBearer(
                serverUrl, owner, device,
                generation, participantId);
            // A lifecycle retired during participant resolution ends recovery before the security
            // store is touched.
            if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
            {
                DiagLog.Step("CONTACT-CLIPBOARD",
                    "prepared approval recovery skipped: account lifecycle retired");
                return;
            }
            // This path obtains the store through the helper rather than the lifecycle-guarded
            // GetOrCreate used when starting a coordinator.
            var store = GetOrCreateContactClipboardSecurityStore(cancellationToken);
            var coordinator = CreateOwnerBoundContactCoordinator(
                store,
                new ContactClipboardWireClient(
                    serverUrl, accessToken, device!, BuildAccountBearerClient),
                serverUrl, owner, device!, generation, participantId, lifecycle);
            // The coordinator decides, using the pending join request ids, whether a prepared
            // grant still needs its code acknowledged.
            var outcome = await coordinator.ResolvePreparedDeviceGrantAsync(
                pendingJoinRequestIds, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
                return;
            // The returned bearer is discarded, so this call serves only as the re-attestation
            // that participant, account, server and generation still hold. Anything it throws
            // falls to the catch blocks below.
            ReadPreparedParticipantBearer(
                serverUrl, owner, device, generation, participantId);
            // Only a grant that needs acknowledgement and has a security code goes on to be shown.
            if (outcome.Status
                    != ContactClipboardDeviceGrantStatus.NeedsAcknowledgement
                || string.IsNullOrWhiteSpace(outcome.SecurityCode))
                return;
            // The gate and overlay are checked again because they may have become active during
            // the awaits above.
            if (_ownDeviceKeyGate.Busy || ApproveJoinOverlay.IsVisible)
                return;
            // Setting the flag blocks a second recovery from showing a code while this one is
            // open.
            _showingRecoveredContactDeviceGrantCode = true;
            try
            {
                var joinRequestId = outcome.JoinRequestId;
                // Passing the join request id lets the dialog close when that joiner completes.
                await ShowContactDeviceGrantCodeAsync(
                    outcome.SecurityCode!,
                    requireConfirmation: false,
                    closeWhenJoinerCompletes: joinRequestId,
                    grantServerUrl: serverUrl);
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
                    return;
                // Re-attest before acknowledging the prepared grant.
                ReadPreparedParticipantBearer(
                    serverUrl, owner, device, generation, participantId);
                // A false result leaves the grant pending, and only a warning is logged.
                if (!coordinator.AcknowledgePreparedDeviceGrant())
                    DiagLog.Warn("CONTACT-CLIPBOARD",
                        "device grant code acknowledgement remains pending");
            }
            finally
            {
                _showingRecoveredContactDeviceGrantCode = false;
            }
        }
        catch (VellaTor.Core.Transfers.ManualTransferE2eException)
        {
            DiagLog.Step("CONTACT-CLIPBOARD",
                "prepared approval recovery retired");
        }
        catch (SecureStoreException protectedStore)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "device-grant",
                $"import protected store {protectedStore.State}; no replacement device identity was published",
                protectedStore);
        }
        catch (VellaTor.Launcher.Cross.Services.ContactSecurity.
            ContactSecurityStorageUnavailableException unavailable)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD",
                "prepared approval recovery: local security storage unavailable (" + unavailable.Cause + ")");
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or FormatException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException)
        {
            // Recovery must not fail ordinary app use; cancellation or a
            // retired lifecycle only ends this attempt.
            if (IsExpectedContactClipboardRetirement(
                exception,
                IsCurrentContactClipboardLifecycle(lifecycle, generation),
                cancellationToken))
            {
                DiagLog.Step("CONTACT-CLIPBOARD",
                    "prepared approval recovery skipped: cancelled or account lifecycle retired");
                return;
            }
            DiagLog.Fail("CONTACT-CLIPBOARD", "device-grant",
                "prepared approval recovery unavailable", exception);
        }
    }

    /// <summary>
    /// Uses only an already existing security store and never creates one. It returns false if
    /// there is none or the lifecycle is no longer current. Otherwise it acknowledges the grant for
    /// the given join request through a new owner-bound coordinator.
    /// </summary>
    private bool AcknowledgeContactDeviceGrant(
        string serverUrl, string owner, string device,
        long generation, Guid participant,
        CancellationTokenSource lifecycle, Guid joinRequestId)
    {
        var store = _contactClipboardSecurityStore.Current;
        if (store is null
            || !IsCurrentContactClipboardLifecycle(lifecycle, generation))
            return false;
        // The participant bearer is read after the currency check, so a stale generation never
        // reaches the wire client.
        var accessToken = ReadPreparedParticipantBearer(
            serverUrl, owner, device, generation, participant);
        return CreateOwnerBoundContactCoordinator(
            store,
            new ContactClipboardWireClient(
                serverUrl, accessToken, device, BuildAccountBearerClient),
            serverUrl, owner, device, generation, participant, lifecycle)
            .AcknowledgePreparedDeviceGrant(joinRequestId);
    }
}
