/*
 * Coordinates this account's contact clipboard with a relay. It approves and imports device grants
 * between the account's own devices, recovers or rekeys the local key set, checks a contact's
 * served key against saved trust, seals and sends offers, and claims, opens, writes and
 * acknowledges incoming ones. Local state lives in the security store (key set, trust, the
 * prepared grant, recovery records and per-offer apply journals), relay state is read through the
 * wire client, and many writes run through GuardGrantMutation, with CheckGrantCurrent around most
 * awaits. An incoming offer's journal moves through Claimed, Ready, WriteStarted, AckPending and
 * Receipted, and acknowledgements of one offer are serialized by a static per-offer semaphore that
 * every instance shares.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed partial class ContactClipboardCoordinator
{
    /// <summary>
    /// Error codes this coordinator returns in outcomes and also compares with relay codes:
    /// ClassifyContactKeySetFailure maps a relay DeviceKeyApprovalRequired to RekeyRequired,
    /// DeviceKeyProofRequired and DeviceKeyNeedsApproval are among the 409 codes
    /// IsAuthoritativeGrantRejection treats as final, PendingLimit is matched on a 409 from offer
    /// creation, and PendingGrantConfirmation is the one code ApproveJoiningDeviceRecoveringAsync
    /// reacts to.
    /// </summary>
    internal const string DeviceKeyApprovalRequired = "device_key_approval_required";
    internal const string DeviceKeyProofRequired = "device_key_proof_required";
    internal const string DeviceKeyNeedsApproval = "device_key_needs_approval";
    internal const string PendingLimit = "pending_limit";
    internal const string PendingGrantConfirmation = "pending_grant_confirmation";
    /// <summary>
    /// Used only as the FailureCause when RetryProtectedWrites refuses in
    /// RetryProtectedStorageAndApproveAsync, so a caller can tell a failed storage retry apart from
    /// other security_unavailable results.
    /// </summary>
    internal const string ProtectedStorageRetryFailed = "protected-storage-retry-failed";

    /// <summary>
    /// Holds the local key set, contact trust records, the account's single prepared device grant,
    /// pending grant imports, key-recovery records and the per-offer apply journals; most calls
    /// pass _relayDomain and _localParticipantId as the key.
    /// </summary>
    private readonly ContactSecurityStore _securityStore;
    /// <summary>
    /// Every relay request goes through this client; its DeviceId is the id this device is known by
    /// in grant transcripts and grant recipients.
    /// </summary>
    private readonly ContactClipboardWireClient _wire;
    /// <summary>
    /// Normalized once with the same routine CachedResult applies to a caller's URL, so plain
    /// string equality is used against it throughout, for offers, history records and cached
    /// lookups.
    /// </summary>
    private readonly string _relayDomain;
    private readonly Guid _localParticipantId;
    /// <summary>
    /// Optional currency check that CheckGrantCurrent runs after the cancellation check; being an
    /// Action, it can only stop a flow by throwing, which aborts the flow between awaits and just
    /// before guarded store writes.
    /// </summary>
    private readonly Action<CancellationToken>? _checkGrantCurrent;
    /// <summary>
    /// Receives every store mutation routed through GuardGrantMutation, with CheckGrantCurrent
    /// already folded into the delegate; a false result from the guard is handled exactly like a
    /// refused write.
    /// </summary>
    private readonly Func<Func<bool>, bool> _grantMutationGuard;

    internal string AuthenticationStamp => _wire.AuthenticationStamp;
    /// <summary>
    /// Awaited in AcknowledgeAsync with the offer id right before a new receipt is signed; it is
    /// not called when the journal already holds a receipt signature, so it sees only first
    /// signings.
    /// </summary>
    internal Func<Guid, CancellationToken, Task>? QaBeforeReceiptSigning { get; set; }

    public ContactClipboardCoordinator(
        ContactSecurityStore securityStore,
        ContactClipboardWireClient wire,
        string relayDomain,
        Guid localParticipantId,
        Action<CancellationToken>? checkGrantCurrent = null,
        Func<Func<bool>, bool>? grantMutationGuard = null)
    {
        _checkGrantCurrent = checkGrantCurrent;
        // The default guard just invokes the action, so without an injected guard
        // GuardGrantMutation reduces to CheckGrantCurrent followed by the store call.
        _grantMutationGuard = grantMutationGuard ?? (static action => action());
        _securityStore = securityStore ?? throw new ArgumentNullException(nameof(securityStore));
        _wire = wire ?? throw new ArgumentNullException(nameof(wire));
        _relayDomain = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        // An empty local id is refused at construction, so every transcript, scope and store key
        // built later names a non-empty participant.
        _localParticipantId = localParticipantId == Guid.Empty
            ? throw new ArgumentException("Local participant id is required.")
            : localParticipantId;
    }

    /// <summary>
    /// Static, so it retires cached send leases without regard to which coordinator instance
    /// created them.
    /// </summary>
    public static void ClearCachedOffers() => ContactClipboardSendLease.RetireAll();

    /// <summary>
    /// One static lock for all instances: grant mutations published through PublishCachedSnapshot
    /// run one at a time across the whole process.
    /// </summary>
    private static readonly object CachedSnapshotGate = new();

    /// <summary>
    /// Runs one device-grant mutation and publishes it to the cached send snapshots: mutations
    /// run one at a time, and a mutation that took effect retires every cached offer lease so
    /// the next send reads the changed security state instead of the cached one.
    /// </summary>
    internal static bool PublishCachedSnapshot(Func<bool> mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        lock (CachedSnapshotGate)
        {
            // A mutation returning false leaves cached leases alone; retiring inside the same lock
            // means no other published mutation can run between the write and the retire.
            if (!mutation())
                return false;
            ClearCachedOffers();
            return true;
        }
    }

    /// <summary>
    /// The locally cached apply result of an incoming offer, read from this installation's apply
    /// journal without any relay request. Asked for another relay, or by a transport with no
    /// identity, the journal counts as unreadable, so nothing cached under another owner is used.
    /// </summary>
    internal ContactClipboardCachedApply CachedResult(
        string relayBaseUrl,
        ContactClipboardOfferDto offer,
        string transportIdentity)
    {
        string relay;
        try
        {
            // A relay URL that fails normalization with FormatException or ArgumentException is
            // answered as unavailable rather than thrown, the same as any relay other than this
            // coordinator's.
            relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayBaseUrl);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return new ContactClipboardCachedApply(false, null);
        }
        // A blank transport identity counts like a foreign relay; the identity is only tested for
        // blankness, never compared with anything.
        if (relay != _relayDomain || string.IsNullOrWhiteSpace(transportIdentity))
            return new ContactClipboardCachedApply(false, null);
        // TryGetApplyJournal can succeed with a null entry when no apply has started, so
        // availability and journal travel separately: (true, null) means readable and empty,
        // (false, null) means unreadable, another account or relay, or another envelope under the
        // same offer id.
        var available = TryGetApplyJournal(offer, out var journal);
        return new ContactClipboardCachedApply(available, available ? journal : null);
    }

    /// <summary>
    /// The apply-journal state of an incoming offer for the QA lab: null for an offer not
    /// addressed to this participant on this relay, "unavailable" when its journal cannot be
    /// read (or names another envelope), "none" before any apply, else the journal state.
    /// </summary>
    internal string? QaOfferJournalState(ContactClipboardOfferDto offer)
    {
        // The account check mirrors TryGetApplyJournal, but a foreign offer yields null here
        // rather than "unavailable". A journal in state AckPending prints as "ackpending", because
        // the enum name is just lowercased.
        if (offer.ParsedRecipientId != _localParticipantId || offer.RelayDomain != _relayDomain)
            return null;
        if (!TryGetApplyJournal(offer, out var entry))
            return "unavailable";
        return entry is null ? "none" : entry.State.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The security code the approver compares for a joining device: the code of the grant
    /// transcript ApproveJoiningDeviceAsync checks, which the joining device shows too.
    /// </summary>
    internal string JoiningDeviceSecurityCode(
        Guid joinRequestId, string joiningDeviceId, string joiningDevicePublicKeyBase64, DeviceKeyPair grantingDevice)
        => JoiningDeviceTranscript(joinRequestId, joiningDeviceId, joiningDevicePublicKeyBase64, grantingDevice).SecurityCode();

    /// <summary>
    /// Binds relay, join request, this account, the joining device's id and public key, this
    /// device's wire id and the granting public key into one transcript; both the displayed code
    /// and the approval derive from it, so changing any input changes the code the user compares.
    /// </summary>
    private ContactClipboardDeviceGrantTranscript JoiningDeviceTranscript(
        Guid joinRequestId, string joiningDeviceId, string joiningDevicePublicKeyBase64, DeviceKeyPair grantingDevice)
        => ContactClipboardDeviceGrantTranscript.Create(
            _relayDomain, joinRequestId, _localParticipantId, joiningDeviceId,
            joiningDevicePublicKeyBase64, _wire.DeviceId, grantingDevice.PublicKeyBase64);

    public async Task<ContactClipboardDeviceGrantOutcome> ApproveJoiningDeviceAsync(
        Guid joinRequestId,
        string joiningDeviceId,
        string joiningDevicePublicKeyBase64,
        string comparedJoiningDeviceCode,
        DeviceKeyPair grantingDevice,
        CancellationToken cancellationToken,
        bool isMembershipApproval = false)
    {
        // Checked before any store read and again after every await below, so a flow that became
        // stale stops before it touches the prepared grant.
        CheckGrantCurrent(cancellationToken);
        // An already prepared grant is resent instead of building a new one. Only one prepared
        // grant exists per account, and one that belongs to a different join request blocks this
        // approval until it is acknowledged.
        var prepared = _securityStore.LoadDeviceGrantApproval(_relayDomain, _localParticipantId);
        // Only a missing row builds a new grant. A Ready row skips this whole branch and is resent
        // as stored, so the code comparison, legacy check and directory check here apply only when
        // a grant is first built.
        if (prepared.Status == ContactSecurityLoadStatus.Missing)
        {
            var transcript = JoiningDeviceTranscript(joinRequestId, joiningDeviceId, joiningDevicePublicKeyBase64, grantingDevice);
            // The typed code is normalized to the transcript's spelling before an ordinal compare;
            // "abcd-1234-…" in lowercase with dashes becomes "ABCD 1234 …", while an input with
            // one digit missing stays unspaced and cannot match.
            if (!transcript.SecurityCode().Equals(NormalizeSecurityCode(comparedJoiningDeviceCode), StringComparison.Ordinal))
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_code_mismatch");
            // Membership approvals skip this check. The block reuses PendingGrantConfirmation, so
            // ApproveJoiningDeviceRecoveringAsync tries recovery; with no prepared row the
            // resolver answers NoGrantNeeded, and its second approval returns this same block.
            if (!isMembershipApproval && _securityStore.LegacyRecoveryRequired(_relayDomain, _localParticipantId))
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Blocked, PendingGrantConfirmation);

            var keySet = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
            if (keySet.Status != ContactSecurityLoadStatus.Ready || keySet.KeySet is null)
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
            // Disposed when the Missing branch ends; the private key set is needed only to build
            // the envelope.
            using var localPrivateKey = keySet.KeySet;

            // A grant is minted only when the relay's served key set hashes to this device's own
            // public key set; a failed read or any other key set fails with
            // device_key_active_list_unavailable. The directory state itself is not tested here.
            var directory = await _wire.GetOwnKeySetAsync(cancellationToken);
            CheckGrantCurrent(cancellationToken);
            if (!directory.Succeeded || !directory.Value.ToPublicKeySet().Hash().SequenceEqual(localPrivateKey.ExportPublic().Hash()))
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "device_key_active_list_unavailable");

            var envelope = ContactClipboardDeviceGrantEnvelope.Create(transcript, directory.Value, grantingDevice, localPrivateKey);
            // The directory revision observed now is stored as the expected revision that
            // PutPreparedGrantCoreAsync sends with every put and resend of this envelope, and that
            // ReconcilePreparedGrantAuthority compares after a key-set publish.
            var record = new ContactDeviceGrantApprovalRecord(directory.Value.DirectoryRevision, envelope, isMembershipApproval);
            // The envelope is a one-time authority token and cannot be rebuilt from the
            // observed directory: confirm the prepared row landed before sending, and
            // fail closed when storage refused it.
            if (!GuardGrantMutation(cancellationToken, () =>
                    _securityStore.PrepareDeviceGrantApproval(_relayDomain, _localParticipantId, record)))
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
            // Treated as freshly loaded so the checks and the send below follow the same path as a
            // grant found already prepared.
            prepared = new ContactDeviceGrantApprovalLoadResult(ContactSecurityLoadStatus.Ready, record);
        }
        // An unreadable row fails. Any status other than Missing, Unavailable or Ready ends as
        // NoGrantNeeded without a send.
        if (prepared.Status == ContactSecurityLoadStatus.Unavailable)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        if (prepared.Status != ContactSecurityLoadStatus.Ready)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.NoGrantNeeded);

        // A grant prepared for another join request is left untouched and this approval ends
        // Blocked; AcknowledgePreparedDeviceGrant or ResolvePreparedDeviceGrantAsync must clear it
        // before this request can be approved.
        if (prepared.Record.Envelope.Transcript.JoinRequestId != joinRequestId)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Blocked, PendingGrantConfirmation);

        // A grant for this same request is sent as stored; a successful outcome carries the code
        // of the stored transcript.
        return await PutPreparedGrantAsync(prepared.Record, cancellationToken);
    }

    public async Task<ContactClipboardDeviceGrantOutcome> ResumePreparedDeviceGrantAsync(CancellationToken cancellationToken)
    {
        CheckGrantCurrent(cancellationToken);
        // Resends whichever grant is prepared, for any join request; no code comparison happens
        // here because ApproveJoiningDeviceAsync compared the code before
        // PrepareDeviceGrantApproval stored it.
        var prepared = _securityStore.LoadDeviceGrantApproval(_relayDomain, _localParticipantId);
        if (prepared.Status == ContactSecurityLoadStatus.Missing)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.NoGrantNeeded);
        // Only an Unavailable read gets the prepared-grant-read-unavailable cause; other unready
        // statuses fail without a cause.
        if (prepared.Status != ContactSecurityLoadStatus.Ready)
            return new ContactClipboardDeviceGrantOutcome(
                ContactClipboardDeviceGrantStatus.Failed, "security_unavailable",
                FailureCause: prepared.Status == ContactSecurityLoadStatus.Unavailable
                    ? "prepared-grant-read-unavailable" : null);
        return await PutPreparedGrantAsync(prepared.Record, cancellationToken);
    }

    /// <summary>
    /// Removes the prepared grant only if it still belongs to the given join request.
    /// </summary>
    public bool AcknowledgePreparedDeviceGrant(Guid joinRequestId)
        => GuardGrantMutation(CancellationToken.None, () =>
            _securityStore.ClearDeviceGrantApproval(_relayDomain, _localParticipantId, joinRequestId));

    /// <summary>
    /// Clears whichever grant is prepared: a missing row already counts as acknowledged and returns
    /// true, a Ready row is cleared under the guard by its own join request id, and an unreadable
    /// row returns false.
    /// </summary>
    public bool AcknowledgePreparedDeviceGrant()
    {
        CheckGrantCurrent(CancellationToken.None);
        var prepared = _securityStore.LoadDeviceGrantApproval(_relayDomain, _localParticipantId);
        return prepared.Status == ContactSecurityLoadStatus.Missing ||
            (prepared.Status == ContactSecurityLoadStatus.Ready &&
             GuardGrantMutation(CancellationToken.None, () =>
                 _securityStore.ClearDeviceGrantApproval(
                     _relayDomain, _localParticipantId, prepared.Record.Envelope.Transcript.JoinRequestId)));
    }

    /// <summary>
    /// Recovers a prepared grant that blocks a new approval, shows its code once,
    /// acknowledges it and then approves again. <paramref name="listPendingJoinRequestIds"/>
    /// decides whether a refused prepared grant may be cleared.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> ApproveJoiningDeviceRecoveringAsync(
        Guid joinRequestId,
        string joiningDeviceId,
        string joiningDevicePublicKeyBase64,
        string comparedJoiningDeviceCode,
        DeviceKeyPair grantingDevice,
        Func<CancellationToken, Task<IReadOnlyCollection<Guid>>> listPendingJoinRequestIds,
        Func<string, Task> showRecoveredCode,
        CancellationToken cancellationToken,
        bool isMembershipApproval = false)
    {
        ArgumentNullException.ThrowIfNull(listPendingJoinRequestIds);
        ArgumentNullException.ThrowIfNull(showRecoveredCode);
        var outcome = await ApproveJoiningDeviceAsync(
            joinRequestId,
            joiningDeviceId,
            joiningDevicePublicKeyBase64,
            comparedJoiningDeviceCode,
            grantingDevice,
            cancellationToken,
            isMembershipApproval);
        // Any other outcome, success or failure, is returned untouched; recovery runs only for the
        // PendingGrantConfirmation block.
        if (outcome.ErrorCode != PendingGrantConfirmation)
            return outcome;

        Telemetry.CaptureNotice(
            "Allow was blocked by an earlier device grant that was never acknowledged; recovering it.",
            "contact-clipboard",
            ["approver-pending-grant-confirmation"]);
        CheckGrantCurrent(cancellationToken);
        // The caller's list of still-pending join requests lets the resolver decide whether a
        // refused prepared grant may be erased; currency is checked on both sides of the await.
        var pending = await listPendingJoinRequestIds(cancellationToken);
        CheckGrantCurrent(cancellationToken);
        var recovery = await ResolvePreparedDeviceGrantAsync(pending, cancellationToken);
        // A resend the relay accepted yields the code the other device will show; the user sees it
        // first and only then is the row cleared. If clearing fails, the first blocked outcome is
        // returned and no new grant is built.
        if (recovery.Status == ContactClipboardDeviceGrantStatus.ApprovedByGrant && !string.IsNullOrWhiteSpace(recovery.SecurityCode))
        {
            await showRecoveredCode(recovery.SecurityCode);
            CheckGrantCurrent(cancellationToken);
            if (!AcknowledgePreparedDeviceGrant())
                return outcome;
        }
        else if (recovery.Status != ContactClipboardDeviceGrantStatus.NoGrantNeeded)
        {
            // A failed resend keeps the blocking grant, so the first blocked outcome is returned.
            // NoGrantNeeded, meaning no row or a stale row just erased, falls through to approving
            // again.
            return outcome;
        }

        // The second attempt runs once; if it is blocked again its outcome is returned as is, so
        // this method never loops.
        return await ApproveJoiningDeviceAsync(
            joinRequestId,
            joiningDeviceId,
            joiningDevicePublicKeyBase64,
            comparedJoiningDeviceCode,
            grantingDevice,
            cancellationToken,
            isMembershipApproval);
    }

    /// <summary>
    /// One user action that retries the protected storage a transient unlock refused
    /// and then approves the joining device again.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> RetryProtectedStorageAndApproveAsync(
        Guid joinRequestId,
        string joiningDeviceId,
        string joiningDevicePublicKeyBase64,
        string comparedJoiningDeviceCode,
        DeviceKeyPair grantingDevice,
        Func<CancellationToken, Task<IReadOnlyCollection<Guid>>> listPendingJoinRequestIds,
        Func<string, Task> showRecoveredCode,
        CancellationToken cancellationToken,
        bool isMembershipApproval = false)
    {
        CheckGrantCurrent(cancellationToken);
        // Protected writes are retried before anything else; if the retry fails, nothing is read
        // from the relay or sent.
        if (!_securityStore.RetryProtectedWrites())
            return new ContactClipboardDeviceGrantOutcome(
                ContactClipboardDeviceGrantStatus.Failed,
                "security_unavailable",
                FailureCause: ProtectedStorageRetryFailed);

        var outcome = await ApproveJoiningDeviceAsync(
            joinRequestId,
            joiningDeviceId,
            joiningDevicePublicKeyBase64,
            comparedJoiningDeviceCode,
            grantingDevice,
            cancellationToken,
            isMembershipApproval);
        // No recovery is attempted here, unlike ApproveJoiningDeviceRecoveringAsync; a prepared
        // grant for another request is only reported and the blocked outcome returned.
        if (outcome.ErrorCode == PendingGrantConfirmation)
        {
            Telemetry.CaptureNotice(
                "Storage retry cannot finish a prepared grant belonging to a different approval.",
                "contact-clipboard",
                ["approver-prepared-grant-request-mismatch"]);
        }

        return outcome;
    }

    public async Task<ContactClipboardDeviceGrantOutcome> ResolvePreparedDeviceGrantAsync(
        IReadOnlyCollection<Guid>? pendingJoinRequestIds,
        CancellationToken cancellationToken)
    {
        CheckGrantCurrent(cancellationToken);
        var prepared = _securityStore.LoadDeviceGrantApproval(_relayDomain, _localParticipantId);
        if (prepared.Status == ContactSecurityLoadStatus.Missing)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.NoGrantNeeded);
        if (prepared.Status != ContactSecurityLoadStatus.Ready)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        var joinRequestId = prepared.Record.Envelope.Transcript.JoinRequestId;

        // The prepared grant is resent first; an accepted resend returns its code together with
        // the join request it belonged to.
        var (outcome, error) = await PutPreparedGrantCoreAsync(prepared.Record, cancellationToken);
        if (outcome.Succeeded)
            return outcome with { JoinRequestId = joinRequestId };
        // The grant is kept unless all three hold: a pending list was supplied, its request is
        // absent from that list, and the resend failed with a final client rejection. A null list
        // therefore never erases anything here.
        if (pendingJoinRequestIds is null ||
            pendingJoinRequestIds.Contains(joinRequestId) ||
            !IsFinalClientRejection(error))
            return outcome;

        // The relay proves this prepared grant's request is not in the pending scan
        // and refuses the re-send as a final client error, so nothing of it can ever
        // be admitted. Erase it only if it still belongs to the same request.
        if (!GuardGrantMutation(cancellationToken, () =>
                _securityStore.ClearDeviceGrantApproval(
                    _relayDomain, _localParticipantId, joinRequestId)))
            return new ContactClipboardDeviceGrantOutcome(
                ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        // error is non-null here because IsFinalClientRejection returns true only for a non-null
        // error.
        Telemetry.CaptureNotice(
            "A prepared device grant for a request the relay already decided was refused on re-send " +
                $"(HTTP {(int)error!.Status} {error.Code}); it was cleared so later approvals are not blocked.",
            "contact-clipboard",
            ["approver-prepared-grant-stale"]);
        return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.NoGrantNeeded);
    }

    /// <summary>
    /// Only an explicit 400..499 rejection is authoritative; other failures keep
    /// retry semantics so an unavailable relay never destroys a prepared grant.
    /// </summary>
    private static bool IsFinalClientRejection(ContactClipboardWireError? error) =>
        error is not null &&
        !error.Retryable &&
        (int)error.Status is >= 400 and < 500 &&
        error.Status is not HttpStatusCode.RequestTimeout and not HttpStatusCode.TooManyRequests;

    /// <summary>
    /// Drops the wire error that PutPreparedGrantCoreAsync also returns; only
    /// ResolvePreparedDeviceGrantAsync needs that error to judge a final rejection.
    /// </summary>
    private async Task<ContactClipboardDeviceGrantOutcome> PutPreparedGrantAsync(
        ContactDeviceGrantApprovalRecord record,
        CancellationToken cancellationToken)
        => (await PutPreparedGrantCoreAsync(record, cancellationToken)).Outcome;

    private async Task<(ContactClipboardDeviceGrantOutcome Outcome, ContactClipboardWireError? Error)>
        PutPreparedGrantCoreAsync(
            ContactDeviceGrantApprovalRecord record,
            CancellationToken cancellationToken)
    {
        CheckGrantCurrent(cancellationToken);
        var envelope = record.Envelope;
        // The put carries the join request id, the directory revision stored in the record and the
        // envelope itself.
        var result = await _wire.PutOwnDeviceGrantAsync(
            envelope.Transcript.JoinRequestId, record.ExpectedDirectoryRevision, envelope, cancellationToken);
        CheckGrantCurrent(cancellationToken);
        // Success returns the stored transcript's code; the record stays stored until it is
        // acknowledged or cleared.
        if (result.Succeeded)
            return (new ContactClipboardDeviceGrantOutcome(
                ContactClipboardDeviceGrantStatus.ApprovedByGrant,
                SecurityCode: envelope.Transcript.SecurityCode()), null);
        // On an authoritative rejection (non-retryable 404 not_found, or a 409 with one of the
        // listed codes) the row is cleared for its own join request, and a refused clear becomes
        // security_unavailable. Other failures keep the row for a later resend.
        if (IsAuthoritativeGrantRejection(result.Error) &&
            !GuardGrantMutation(cancellationToken,
                () => _securityStore.ClearDeviceGrantApproval(
                    _relayDomain, _localParticipantId, envelope.Transcript.JoinRequestId)))
        {
            return (new ContactClipboardDeviceGrantOutcome(
                ContactClipboardDeviceGrantStatus.Failed, "security_unavailable"), result.Error);
        }
        // The failure code prefers the relay's reason, then its code, then security_unavailable
        // when no error came back.
        return (new ContactClipboardDeviceGrantOutcome(
            ContactClipboardDeviceGrantStatus.Failed,
            result.Error?.Reason ?? result.Error?.Code ?? "security_unavailable"), result.Error);
    }

    /// <summary>
    /// Needs both parts: a 404 with another code, or a not_found code on another status, is not an
    /// absent key set. Retryability is not checked.
    /// </summary>
    private static bool KeySetAbsent(ContactClipboardWireError? error) =>
        error is not null && error.Status == HttpStatusCode.NotFound && error.Code == "not_found";

    /// <remarks>429 is transient and excluded by <see cref="ContactClipboardWireError.Retryable"/>.</remarks>
    private static bool IsAuthoritativeGrantRejection(ContactClipboardWireError? error) =>
        error is not null &&
        !error.Retryable &&
        ((error.Status == HttpStatusCode.NotFound && error.Code == "not_found") ||
         (error.Status == HttpStatusCode.Conflict &&
          error.Code is "operation_conflict" or DeviceKeyProofRequired or DeviceKeyNeedsApproval));

    /// <summary>
    /// Compares two transcripts by their canonical bytes in constant time.
    /// </summary>
    private static bool SameTranscript(ContactClipboardDeviceGrantTranscript left, ContactClipboardDeviceGrantTranscript right) =>
        CryptographicOperations.FixedTimeEquals(left.CanonicalBytes(), right.CanonicalBytes());

    /// <summary>
    /// Encodes both strings as ASCII, where .NET replaces each non-ASCII character with '?', then
    /// compares in constant time; differing lengths return false, and a null actual is compared as
    /// empty. No spaces or case are adjusted, so the compared text must already be spelled like the
    /// transcript's code. Both buffers are zeroed afterwards.
    /// </summary>
    private static bool FixedTextEquals(string expected, string? actual)
    {
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var actualBytes = Encoding.ASCII.GetBytes(actual ?? string.Empty);
        try { return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedBytes);
            CryptographicOperations.ZeroMemory(actualBytes);
        }
    }

    /// <summary>
    /// The compared code in the transcript's own spelling: 40 hex digits, uppercase, in 10 groups of
    /// 4 joined by single spaces. Whitespace and dashes the user typed or pasted are dropped first;
    /// anything that is not 40 hex digits then is returned as cleaned, so it cannot match.
    /// </summary>
    private static string NormalizeSecurityCode(string? code)
    {
        var digits = new string((code ?? string.Empty)
            .Where(ch => !char.IsWhiteSpace(ch) && ch is not ('-' or '\u2010' or '\u2011' or '\u2012' or '\u2013'))
            .ToArray()).ToUpperInvariant();
        // A cleaned input of 39 or 41 characters, or one containing a non-hex letter, comes back
        // unspaced and so can never equal a spaced 49-character code.
        if (digits.Length != 40 || !digits.All(char.IsAsciiHexDigit))
            return digits;
        // Example: 40 hex digits typed as "0123-4567-89ab-…" become "0123 4567 89AB …";
        // Enumerable.Range(0, 10) gives the group offsets 0, 4, …, 36.
        return string.Join(' ', Enumerable.Range(0, 10).Select(index => digits.Substring(index * 4, 4)));
    }

    private void CheckGrantCurrent(CancellationToken ct)
    {
        // Cancellation is checked before the injected callback, so a cancelled token raises
        // OperationCanceledException before the callback runs.
        ct.ThrowIfCancellationRequested();
        _checkGrantCurrent?.Invoke(ct);
    }

    private bool GuardGrantMutation(CancellationToken ct, Func<bool> action) =>
        _grantMutationGuard(() =>
        {
            // The currency check runs inside the guard immediately before the store call, so a
            // change after the last await is still seen under whatever the guard holds.
            CheckGrantCurrent(ct);
            return action();
        });

    /// <summary>
    /// Adopts a legacy alias key set under the mutation guard; a guard refusal means
    /// the session changed underneath this coordinator.
    /// </summary>
    private ContactLegacyAliasAdoptionStatus AdoptLegacyAliasKeySet(byte[]? preferredPublicHash, CancellationToken ct)
    {
        var adopted = ContactLegacyAliasAdoptionStatus.Unavailable;
        // The lambda always returns true, so a false result can only mean the guard refused; that
        // becomes ManualTransferE2eException rather than a status. The store's adoption status is
        // captured through the closure.
        if (!GuardGrantMutation(ct, () => { adopted = _securityStore.AdoptLegacyAliasKeySet(_relayDomain, _localParticipantId, preferredPublicHash); return true; }))
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        return adopted;
    }

    /// <summary>
    /// Reads the relay-served grant for a joining device, verifies its authenticator
    /// against this account's current directory and local key set, prepares it for
    /// import and reports the claimed device id and public key.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> InspectJoiningDeviceGrantAsync(
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        // The directory must be readable, in state current and at a nonzero grant epoch before the
        // grant itself is fetched.
        CheckGrantCurrent(cancellationToken);
        var localDirectory = await _wire.GetOwnKeySetAsync(cancellationToken);
        CheckGrantCurrent(cancellationToken);
        if (!localDirectory.Succeeded || localDirectory.Value.State != "current" ||
            localDirectory.Value.GrantEpoch == 0)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        var presentation = await _wire.GetOwnDeviceGrantAsync(joinRequestId, cancellationToken);
        CheckGrantCurrent(cancellationToken);
        // RequestFinal marks a failed read that will not recover: a non-retryable 4xx other than
        // 408 and 429, or a 404 not_found even when flagged retryable.
        if (!presentation.Succeeded)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed,
                presentation.Error?.Code ?? "security_unavailable", null,
                RequestFinal: IsFinalClientRejection(presentation.Error) ||
                              KeySetAbsent(presentation.Error));
        var presented = presentation.Value;
        // The grant must be addressed to this device, under the id the relay knows it by.
        if (!presented.Grant.RecipientDeviceId.Equals(_wire.DeviceId, StringComparison.Ordinal))
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        var keySet = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        if (keySet.Status != ContactSecurityLoadStatus.Ready || keySet.KeySet is null)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        string securityCode;
        try
        {
            // The private key set is disposed as soon as the authenticator check ends, before the
            // grant is stored.
            using (var localPrivateKey = keySet.KeySet)
            {
                // ValidateAuthenticator is given this account's participant, revision, grant
                // epoch, signing key and key-set hash, the presented peer key and the local
                // private key, and returns the transcript whose code the user later compares.
                securityCode = presented.Grant.ValidateAuthenticator(
                    _relayDomain, localDirectory.Value.Participant,
                    localDirectory.Value.DirectoryRevision, localDirectory.Value.GrantEpoch,
                    localDirectory.Value.SigningKey, localDirectory.Value.ToPublicKeySet().Hash(),
                    presented.PeerPublicKeyBase64, localPrivateKey).SecurityCode();
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException
                                         or ObjectDisposedException)
        {
            // Only these four exception types become security_unavailable; anything else
            // propagates to the caller.
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        }
        var envelope = presented.Grant;
        // The grant is stored as a pending import before any result is returned;
        // ConfirmInspectedJoiningDeviceGrant later confirms it with the code the user compared.
        if (!GuardGrantMutation(cancellationToken, () =>
                _securityStore.PrepareDeviceGrantImport(_relayDomain, _localParticipantId, envelope)))
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        // The signature covers the device-grant label plus the canonical bytes after their length
        // prefix of LengthSize bytes.
        var signingInput = ContactClipboardCanonical.SigningInput(
            ContactClipboardEnvelope.DeviceGrantLabel,
            presented.Grant.CanonicalBytes().AsSpan(ContactClipboardDeviceGrantEnvelope.LengthSize));
        // The claimed device id must match the presented peer key, and the grant signature must
        // verify under the granting device's own signing key when that key matches its device id,
        // otherwise under the directory's signing key.
        var claimedKeyIsAuthentic =
            DeviceKeyRegistry.KeyMatchesDeviceId(presented.ClaimedDeviceId, presented.PeerPublicKeyBase64) &&
            ContactClipboardCanonical.VerifyWithChallenge(
                DeviceKeyRegistry.KeyMatchesDeviceId(presented.Grant.GrantingDeviceId, presented.Grant.GrantingSigningKey)
                    ? presented.Grant.GrantingSigningKey
                    : localDirectory.Value.SigningKey,
                presented.Grant.Signature, signingInput);
        // ClaimedKeyIsAuthentic is reported, not enforced. The grant awaits the user's comparison
        // of its code either way, and the caller decides what to do with it.
        return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.ConfirmationRequired, SecurityCode: securityCode)
        {
            ClaimedDeviceId = presented.ClaimedDeviceId,
            ClaimedPeerPublicKeyBase64 = presented.PeerPublicKeyBase64,
            GrantCanonicalBytes = presented.Grant.CanonicalBytes(),
            ClaimedKeyIsAuthentic = claimedKeyIsAuthentic,
        };
    }

    /// <summary>
    /// Confirms the inspected grant only after its current user compared the relay-served
    /// code with the code displayed by the device that minted it.
    /// </summary>
    public bool ConfirmInspectedJoiningDeviceGrant(Guid joinRequestId, string comparedSecurityCode)
        => GuardGrantMutation(CancellationToken.None, () =>
            _securityStore.ConfirmDeviceGrantImport(
                _relayDomain, _localParticipantId, joinRequestId, comparedSecurityCode));

    /// <summary>
    /// Completes the add-a-device path on the joining device: the relay-served grant is
    /// verified against the current directory and the local key set, the granted key set
    /// is imported while the request is still current, and completion is reported.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> ImportJoiningDeviceGrantAsync(
        Guid joinRequestId,
        DeviceKeyPair joiningDevice,
        string comparedSecurityCode,
        CancellationToken cancellationToken,
        Func<bool>? requestStillCurrent = null)
    {
        // Evaluated later inside the import guard: a cancelled token or a callback answering false
        // stops the import, and with no callback only cancellation counts.
        var observedRequestStillCurrent = () =>
            !cancellationToken.IsCancellationRequested && (requestStillCurrent?.Invoke() ?? true);

        CheckGrantCurrent(cancellationToken);
        var directory = await _wire.GetOwnKeySetAsync(cancellationToken);
        CheckGrantCurrent(cancellationToken);
        // A failed directory read returns the relay's code; unlike InspectJoiningDeviceGrantAsync,
        // no state or epoch check is made before validation.
        if (!directory.Succeeded)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, directory.Error?.Code ?? "security_unavailable");
        var presentation = await _wire.GetOwnDeviceGrantAsync(joinRequestId, cancellationToken);
        CheckGrantCurrent(cancellationToken);
        if (!presentation.Succeeded)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, presentation.Error?.Code ?? "security_unavailable");
        var presented = presentation.Value;
        var grant = presented.Grant;

        var keySet = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        if (keySet.Status != ContactSecurityLoadStatus.Ready || keySet.KeySet is null)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        ContactClipboardKeySet imported;
        try
        {
            // Disposed when the try block ends, including on the early code-mismatch return.
            using var localPrivateKey = keySet.KeySet;
            var transcript = grant.ValidateAuthenticator(
                _relayDomain, directory.Value.Participant, directory.Value.DirectoryRevision,
                directory.Value.GrantEpoch, directory.Value.SigningKey, directory.Value.ToPublicKeySet().Hash(),
                presented.PeerPublicKeyBase64, localPrivateKey);
            // The compared code is matched verbatim in constant time; FixedTextEquals explains the
            // spelling this requires.
            if (!FixedTextEquals(transcript.SecurityCode(), comparedSecurityCode))
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_code_mismatch");
            // The transcript checks the claimed device id and key against this device's own key
            // pair and yields the key set to import, disposed by the using block below.
            imported = transcript.ValidateClaimedNewDevice(presented.ClaimedDeviceId, presented.PeerPublicKeyBase64, joiningDevice);
            // A further validation against the directory's full public key set and the
            // transcript's granting device; any exception of the listed types from these checks
            // returns security_unavailable with nothing imported.
            grant.ValidateActiveCurrentKeySet(_relayDomain, directory.Value.Participant, directory.Value.DirectoryRevision,
                directory.Value.GrantEpoch, transcript.GrantingDeviceId, directory.Value.SigningKey,
                directory.Value.ToPublicKeySet(), ContactClipboardEnvelope.DeviceGrantLabel);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or ObjectDisposedException)
        {
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
        }

        // Captured under the guard before the import so the store can compare against it; the
        // lambda returns true, so false here means the guard refused.
        ContactKeySetImportCheckpoint checkpoint = default!;
        bool importedOk;
        using (imported)
        {
            if (!GuardGrantMutation(cancellationToken, () =>
                {
                    checkpoint = _securityStore.CaptureKeySetImportCheckpoint(_relayDomain, _localParticipantId);
                    return true;
                }))
                return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");
            // A superseded request's import is discarded by the checkpointed import, and
            // legacy recovery is discharged only after a concrete import outcome.
            importedOk = GuardGrantMutation(cancellationToken, () =>
                observedRequestStillCurrent() &&
                _securityStore.ImportGrantedKeySet(imported, checkpoint).Status
                    is ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Updated
                    or ContactSecurityMutationStatus.Unchanged &&
                (!_securityStore.LegacyRecoveryRequired(_relayDomain, _localParticipantId) ||
                 _securityStore.CompleteLegacyRecovery(_relayDomain, _localParticipantId)));
        }
        if (!importedOk)
            return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable");

        // Completion is reported best-effort and never changes the result: the key set is already
        // imported, so Imported is returned even when the report fails.
        await ReportDeviceGrantCompletedAsync(joinRequestId, cancellationToken);
        return new ContactClipboardDeviceGrantOutcome(ContactClipboardDeviceGrantStatus.Imported);
    }

    private async Task ReportDeviceGrantCompletedAsync(
        Guid joinRequestId, CancellationToken cancellationToken)
    {
        try
        {
            // The report gets at most five seconds, on top of the caller's own token.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            bounded.CancelAfter(TimeSpan.FromSeconds(5));
            var acknowledgement =
                await _wire.MarkOwnDeviceGrantCompletedAsync(joinRequestId, bounded.Token);
            // A null acknowledgement means the relay recorded completion.
            if (acknowledgement is null)
            {
                DiagLog.Step("CONTACT-CLIPBOARD",
                    $"device grant completion reported joinRequest={joinRequestId}");
                return;
            }
            // A client-side refusal leaves the approving device waiting, so surface it;
            // not-found, throttling and server failures stay debug-only.
            DiagLog.Step("CONTACT-CLIPBOARD",
                $"device grant completion not recorded status={(int)acknowledgement.Status} code={acknowledgement.Code}");
            // Example: a 409 or 403 raises a notice tagged device-grant-completion-refused-409 or
            // -403; 404, 429 and any 5xx stay in the diagnostic log only.
            if (acknowledgement.Status is not (HttpStatusCode.NotFound or HttpStatusCode.TooManyRequests)
                && (int)acknowledgement.Status < 500)
                Telemetry.CaptureNotice(
                    $"The relay refused this device's device-grant completion (HTTP {(int)acknowledgement.Status}, {acknowledgement.Code}); " +
                    "the approving device keeps its code window open.",
                    "contact-clipboard",
                    [$"device-grant-completion-refused-{(int)acknowledgement.Status}"]);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is swallowed here, including
            // cancellation and the five-second timeout, so the import outcome is unaffected.
            DiagLog.Step("CONTACT-CLIPBOARD",
                $"device grant completion not reported ({error.GetType().Name})");
        }
    }

    public async Task<ContactClipboardRecoveryOutcome> RecoverLocalKeySetAsync(CancellationToken cancellationToken)
    {
        // Storage writes are retried first, since the paths below may write the key set, recovery
        // records or the prepared grant.
        if (!_securityStore.RetryProtectedWrites())
            return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
        var loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        ContactClipboardWireResult<ContactClipboardKeySetDto>? observed = null;
        // With no local key set the relay directory is read now and reused below; a legacy alias
        // key set is adopted, preferring one whose hash equals the relay's current key set (null
        // when the relay is not current or its keys do not parse).
        if (loaded.Status == ContactSecurityLoadStatus.Missing)
        {
            CheckGrantCurrent(cancellationToken);
            observed = await _wire.GetOwnKeySetAsync(cancellationToken);
            CheckGrantCurrent(cancellationToken);
            var adopted = AdoptLegacyAliasKeySet(CurrentPublicHash(observed), cancellationToken);
            if (adopted == ContactLegacyAliasAdoptionStatus.Unavailable)
                return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
            if (adopted == ContactLegacyAliasAdoptionStatus.Adopted)
                NoteKeySetTrigger("t1-legacy-alias-adopted-on-repair");
            // Any adoption status besides Adopted, AlreadyPresent and Unavailable falls back to
            // creating a fresh key set, where Created or Unchanged counts as success.
            if (adopted is not (ContactLegacyAliasAdoptionStatus.Adopted
                or ContactLegacyAliasAdoptionStatus.AlreadyPresent)
                && !GuardGrantMutation(cancellationToken, () =>
                    _securityStore.InitializeKeySet(_relayDomain, _localParticipantId).Status
                        is ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Unchanged))
                return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
            // Reloaded so the rest of the method works on whatever key set adoption or
            // initialization left in the store.
            loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        }
        if (loaded.Status != ContactSecurityLoadStatus.Ready || loaded.KeySet is null)
            return new ContactClipboardRecoveryOutcome(false, "security_unavailable");

        // Disposed in the finally block on every return below; a replacement loaded during
        // rotation is disposed separately.
        VellaTor.Core.Crypto.ContactClipboardKeySet privateKey = loaded.KeySet;
        try
        {
            VellaTor.Core.Crypto.ContactClipboardPublicKeySet localPublic = privateKey.ExportPublic();
            // An unreadable recovery record stops recovery; a missing one leads to the record-less
            // paths further down.
            var recoveryResult = _securityStore.LoadKeyRecovery(_relayDomain, _localParticipantId);
            if (recoveryResult.Status == ContactSecurityLoadStatus.Unavailable)
                return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
            // The directory is read here only when the missing-key branch did not already read it.
            observed ??= await _wire.GetOwnKeySetAsync(cancellationToken);
            // The relay already serves this key set as current: only local recovery bookkeeping is
            // completed and nothing is published. The record is passed whatever its load status.
            if (MatchesCurrent(observed, localPublic))
            {
                return GuardGrantMutation(cancellationToken, () =>
                        _securityStore.CompleteLegacyRecoveryIfCurrent(
                            localPublic, observed.Value.DirectoryRevision, observed.Value.GrantEpoch,
                            recoveryResult.Record))
                    ? new ContactClipboardRecoveryOutcome(true)
                    : new ContactClipboardRecoveryOutcome(false, "security_unavailable");
            }
            // With no key set on the relay the local one is published as the first, at expected
            // revision 0 and grant epoch 1; the prepared grant is then reconciled and legacy
            // recovery completed, and any false in that chain is a failure.
            if (KeySetAbsent(observed.Error))
            {
                var created = await _wire.PublishOwnKeySetAsync(
                    localPublic,
                    expectedDirectoryRevision: 0,
                    expectedGrantEpoch: 1,
                    cancellationToken);
                return MatchesCurrent(created, localPublic) &&
                       ReconcilePreparedGrantAuthority(created.Value) &&
                       _securityStore.CompleteLegacyRecovery(_relayDomain, _localParticipantId)
                    ? new ContactClipboardRecoveryOutcome(true)
                    : new ContactClipboardRecoveryOutcome(false, created.Error?.Code ?? "security_unavailable");
            }
            // A stored publish-existing-rekey record that no longer matches the relay's
            // rekeying directory is discarded before it can drive a publish.
            if (recoveryResult.Status == ContactSecurityLoadStatus.Ready &&
                recoveryResult.Record.PublishExistingRekey &&
                observed.Succeeded &&
                PublishRekeyRecordStale(observed.Value, recoveryResult.Record))
            {
                // Only an Unavailable clear stops recovery; any other result falls through as if
                // no record existed, so a fresh record is built below.
                if (_securityStore.ClearKeyRecoveryIfUnchanged(
                        _relayDomain, _localParticipantId, recoveryResult.Record) ==
                    ContactSecurityMutationStatus.Unavailable)
                    return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
                recoveryResult = new ContactKeyRecoveryLoadResult(
                    ContactSecurityLoadStatus.Missing, null);
            }
            if (recoveryResult.Status == ContactSecurityLoadStatus.Ready)
            {
                var recovery = recoveryResult.Record;
                // A record made for another local key set cannot drive this publish.
                if (recovery.LocalKeySetId != localPublic.KeySetId)
                    return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
                if (!observed.Succeeded)
                    return new ContactClipboardRecoveryOutcome(false, observed.Error?.Code ?? "state_conflict");
                // A still-rekeying directory is valid only when it is the exact revision
                // and epoch this durable record observed before publish was interrupted.
                if (recovery.PublishExistingRekey)
                {
                    if (!string.Equals(observed.Value.State, "rekey_required", StringComparison.Ordinal) ||
                        observed.Value.DirectoryRevision != recovery.ExpectedDirectoryRevision ||
                        observed.Value.GrantEpoch != recovery.ExpectedGrantEpoch)
                        return new ContactClipboardRecoveryOutcome(false, "state_conflict");
                }
                else if (string.Equals(observed.Value.State, "current", StringComparison.Ordinal))
                {
                    // A current directory is reset only when it is still the one this
                    // record observed.
                    if (observed.Value.DirectoryRevision != recovery.ExpectedDirectoryRevision ||
                        observed.Value.GrantEpoch != recovery.ExpectedGrantEpoch)
                        return new ContactClipboardRecoveryOutcome(false, "state_conflict");
                }
                else if (!string.Equals(observed.Value.State, "rekey_required", StringComparison.Ordinal))
                {
                    // A reset record meeting any state other than current or rekey_required is a
                    // conflict. With rekey_required it falls through, and CompleteKeyRecoveryAsync
                    // sends the reset under the record's same ResetId, revision and epoch before
                    // publishing.
                    return new ContactClipboardRecoveryOutcome(false, "state_conflict");
                }
                return await CompleteKeyRecoveryAsync(recovery, localPublic, cancellationToken);
            }
            // No record from here on; a failed directory read ends recovery with the relay's code.
            if (!observed.Succeeded)
                return new ContactClipboardRecoveryOutcome(false, observed.Error?.Code ?? "security_unavailable");

            if (string.Equals(observed.Value.State, "rekey_required", StringComparison.Ordinal))
            {
                // A rekey that still names this exact key set rotates the local row to a
                // replacement first, so the old key is never published again.
                if (PublicKeysMatch(observed, localPublic) &&
                    _securityStore.RotateKeySetForRecovery(_relayDomain, _localParticipantId).Status !=
                        ContactSecurityMutationStatus.Updated)
                    return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
                // After a rotation the replacement key set is loaded, its public half replaces
                // localPublic, and the replacement is disposed at once; only public keys are
                // published.
                if (PublicKeysMatch(observed, localPublic))
                {
                    loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
                    if (loaded.Status != ContactSecurityLoadStatus.Ready || loaded.KeySet is null)
                        return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
                    using (var replacement = loaded.KeySet)
                        localPublic = replacement.ExportPublic();
                }
                // The new record pins the rekeying revision and epoch observed now and is stored
                // before publishing, so an interrupted publish resumes through the record branch
                // above.
                var recovery = new ContactKeyRecoveryRecord(
                    Guid.NewGuid(), observed.Value.DirectoryRevision, observed.Value.GrantEpoch,
                    localPublic.KeySetId, true);
                if (!_securityStore.PrepareKeyRecovery(_relayDomain, _localParticipantId, recovery))
                    return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
                return await CompleteKeyRecoveryAsync(recovery, localPublic, cancellationToken);
            }
            // Any state other than rekey_required or current is a conflict.
            if (!string.Equals(observed.Value.State, "current", StringComparison.Ordinal))
                return new ContactClipboardRecoveryOutcome(false, "state_conflict");

            // Reaching here means the relay serves a current key set other than this device's,
            // since a matching one returned at MatchesCurrent above; a reset record pinned to the
            // observed revision and epoch is stored, then the directory is reset and the local key
            // published.
            var reset = new ContactKeyRecoveryRecord(
                Guid.NewGuid(), observed.Value.DirectoryRevision, observed.Value.GrantEpoch,
                localPublic.KeySetId, false);
            if (!_securityStore.PrepareKeyRecovery(_relayDomain, _localParticipantId, reset))
                return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
            return await CompleteKeyRecoveryAsync(reset, localPublic, cancellationToken);
        }
        finally
        {
            privateKey.Dispose();
        }
    }

    /// <summary>
    /// Stale when the relay is not rekeying or its revision or epoch moved: a record for revision
    /// 7, epoch 3 against a rekeying directory at revision 8 is stale; at 7 and 3 it is kept.
    /// </summary>
    private static bool PublishRekeyRecordStale(
        ContactClipboardKeySetDto relay, ContactKeyRecoveryRecord record) =>
        !string.Equals(relay.State, "rekey_required", StringComparison.Ordinal) ||
        relay.DirectoryRevision != record.ExpectedDirectoryRevision ||
        relay.GrantEpoch != record.ExpectedGrantEpoch;

    public async Task<ContactClipboardRecoveryOutcome> TryAutoRecoverRekeyRequiredAsync(CancellationToken cancellationToken)
    {
        if (!_securityStore.RetryProtectedWrites())
            return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
        var loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        // May be null when no key set loaded; disposed in finally on every path, including the
        // delegations to RecoverLocalKeySetAsync, which loads its own copy.
        VellaTor.Core.Crypto.ContactClipboardKeySet? privateKey = loaded.KeySet;
        try
        {
            CheckGrantCurrent(cancellationToken);
            var directory = await _wire.GetOwnKeySetAsync(cancellationToken);
            CheckGrantCurrent(cancellationToken);
            if (!directory.Succeeded)
            {
                // An absent relay key set and a rekeying directory both hand over to the full
                // recovery.
                if (KeySetAbsent(directory.Error))
                    return await RecoverLocalKeySetAsync(cancellationToken);
                return new ContactClipboardRecoveryOutcome(
                    false, directory.Error?.Code ?? "security_unavailable");
            }
            var dto = directory.Value;
            if (string.Equals(dto.State, "rekey_required", StringComparison.Ordinal))
                return await RecoverLocalKeySetAsync(cancellationToken);
            if (!string.Equals(dto.State, "current", StringComparison.Ordinal))
                return new ContactClipboardRecoveryOutcome(false, "state_conflict");
            // A relay-reported current state without a local key set is the
            // lost-local-key case.
            if (loaded.Status == ContactSecurityLoadStatus.Missing)
            {
                // EnsureLocalKeySetAsync reads the directory again and creates a key set only if
                // that read finds the relay key set absent; while the relay stays current it
                // answers DeviceKeyApprovalRequired.
                var ensured = await EnsureLocalKeySetAsync(cancellationToken);
                return ensured.LocalPublic is null
                    ? new ContactClipboardRecoveryOutcome(false, ensured.LocalError ?? DeviceKeyApprovalRequired)
                    : new ContactClipboardRecoveryOutcome(true);
            }
            if (loaded.Status != ContactSecurityLoadStatus.Ready || privateKey is null)
                return new ContactClipboardRecoveryOutcome(false, "security_unavailable");
            // A current relay key set that is not this device's, or one flagged for custody
            // approval, needs another device; a matching unflagged one goes to full recovery,
            // which, if the relay is unchanged, only completes local bookkeeping without
            // publishing.
            if (!PublicKeysMatch(directory, privateKey.ExportPublic()) || dto.CustodyApprovalRequired)
                return new ContactClipboardRecoveryOutcome(false, DeviceKeyApprovalRequired);
            return await RecoverLocalKeySetAsync(cancellationToken);
        }
        finally
        {
            privateKey?.Dispose();
        }
    }

    private async Task<ContactClipboardRecoveryOutcome> CompleteKeyRecoveryAsync(
        ContactKeyRecoveryRecord recovery,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet localPublic,
        CancellationToken cancellationToken)
    {
        // Failed publish-existing records are dropped on conflict and approval errors, so the next
        // RecoverLocalKeySetAsync builds a fresh record from a new observation; the clear's own
        // result is ignored, and reset records are kept.
        var outcome = await CompleteKeyRecoveryCoreAsync(recovery, localPublic, cancellationToken);
        if (!outcome.Succeeded && recovery.PublishExistingRekey &&
            outcome.ErrorCode is "state_conflict" or DeviceKeyApprovalRequired or "needs_approval" or "proof_required")
            _securityStore.ClearKeyRecoveryIfUnchanged(_relayDomain, _localParticipantId, recovery);
        return outcome;
    }

    private async Task<ContactClipboardRecoveryOutcome> CompleteKeyRecoveryCoreAsync(
        ContactKeyRecoveryRecord recovery,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet localPublic,
        CancellationToken cancellationToken)
    {
        long revision;
        long epoch;
        // A publish-existing record publishes straight into the rekeying directory it recorded; a
        // reset record first asks the relay to reset the current directory under its ResetId and
        // expected revision and epoch.
        if (recovery.PublishExistingRekey)
        {
            revision = recovery.ExpectedDirectoryRevision;
            epoch = recovery.ExpectedGrantEpoch;
        }
        else
        {
            var reset = await _wire.ResetOwnKeySetAsync(
                _relayDomain,
                recovery.ResetId,
                recovery.ExpectedDirectoryRevision,
                recovery.ExpectedGrantEpoch,
                cancellationToken);
            if (!reset.Succeeded)
                return new ContactClipboardRecoveryOutcome(
                    false, reset.Error?.Code ?? "security_unavailable");
            // The reset must leave the directory rekeying; the revision and epoch it returns are
            // the ones the publish then names.
            if (!string.Equals(reset.Value.State, "rekey_required", StringComparison.Ordinal))
                return new ContactClipboardRecoveryOutcome(false, "state_conflict");
            revision = reset.Value.DirectoryRevision;
            epoch = reset.Value.GrantEpoch;
        }

        // The publish counts only if the relay now serves exactly this key set as current.
        var published = await _wire.PublishOwnKeySetAsync(localPublic, revision, epoch, cancellationToken);
        if (!MatchesCurrent(published, localPublic))
            return new ContactClipboardRecoveryOutcome(false, published.Error?.Code ?? "security_unavailable");
        // All three must succeed, in order: reconcile the prepared grant with the new directory,
        // clear the record, complete legacy recovery; a false part way leaves the later steps
        // undone.
        return ReconcilePreparedGrantAuthority(published.Value) &&
               _securityStore.ClearKeyRecovery(_relayDomain, _localParticipantId) &&
               _securityStore.CompleteLegacyRecovery(_relayDomain, _localParticipantId)
            ? new ContactClipboardRecoveryOutcome(true)
            : new ContactClipboardRecoveryOutcome(false, "security_unavailable");
    }

    /// <summary>
    /// Keeps a prepared device grant only while it matches the current directory
    /// revision, grant epoch and key-set hash; otherwise the prepared grant is cleared.
    /// </summary>
    private bool ReconcilePreparedGrantAuthority(ContactClipboardKeySetDto current)
    {
        // With no prepared grant there is nothing to reconcile; an unreadable row returns false.
        var prepared = _securityStore.LoadDeviceGrantApproval(_relayDomain, _localParticipantId);
        if (prepared.Status == ContactSecurityLoadStatus.Missing)
            return true;
        if (prepared.Status != ContactSecurityLoadStatus.Ready)
            return false;
        var envelope = prepared.Record.Envelope;
        // Example: a grant prepared at revision 5, epoch 2 survives a directory at 5 and 2 with
        // the same key-set hash; once a reset and publish move the revision it is cleared by its
        // join request id, and the result is whether that clear succeeded. A negative directory
        // epoch never matches.
        return (current.DirectoryRevision == prepared.Record.ExpectedDirectoryRevision &&
                current.GrantEpoch >= 0 &&
                (long)envelope.GrantEpoch == current.GrantEpoch &&
                CryptographicOperations.FixedTimeEquals(envelope.KeySetHash, current.ToPublicKeySet().Hash())) ||
               _securityStore.ClearDeviceGrantApproval(
                   _relayDomain, _localParticipantId, envelope.Transcript.JoinRequestId);
    }

    public async Task<ContactClipboardSecuritySnapshot> InspectSecurityAsync(
        Guid remoteParticipantId,
        CancellationToken cancellationToken)
    {
        // The scope names relay, this participant and the contact; trust records are looked up per
        // scope.
        var scope = ContactTrustScope.Create(_relayDomain, _localParticipantId, remoteParticipantId);
        // Without a usable local key set no remote key is fetched; the snapshot carries the local
        // state and error.
        var local = await EnsureLocalKeySetAsync(cancellationToken);
        if (local.LocalPublic is null)
            return Snapshot(
                local.LocalState ?? ContactClipboardSecurityState.Unavailable,
                null, null, scope, 0, local.LocalError);

        var remoteResult = await _wire.GetContactKeySetAsync(remoteParticipantId, cancellationToken);
        // A remote fetch failure becomes a state via ClassifyContactKeySetFailure; the local key
        // is still included in the snapshot.
        if (!remoteResult.Succeeded)
            return Snapshot(ClassifyContactKeySetFailure(remoteResult.Error), local.LocalPublic, null, scope, 0,
                remoteResult.Error?.Code);

        VellaTor.Core.Crypto.ContactClipboardPublicKeySet remote;
        // Served key material that does not parse becomes invalid_keyset.
        try { remote = remoteResult.Value.ToPublicKeySet(); }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return Snapshot(ContactClipboardSecurityState.Unavailable, local.LocalPublic, null, scope, 0, "invalid_keyset");
        }

        var trust = _securityStore.LoadTrust(scope);
        if (trust.Status == ContactSecurityLoadStatus.Unavailable)
            return Snapshot(ContactClipboardSecurityState.Unavailable, local.LocalPublic, remote, scope, 0, "security_unavailable");

        // No trust record yet: FirstUse with the served key and nothing persisted; SendAsync pins
        // it automatically, while ConfirmSecurity pins it only when verified.
        if (trust.Status == ContactSecurityLoadStatus.Missing)
            return Snapshot(ContactClipboardSecurityState.FirstUse, local.LocalPublic, remote, scope, 0, null);

        // Persist an observation and prove the served key equals the stored current
        // key before any send or claim path can seal or claim with it.
        var observed = _securityStore.ObserveKey(scope, remote, trust.Record!.Revision);
        if (observed.Status == ContactSecurityMutationStatus.Unavailable)
            return Snapshot(ContactClipboardSecurityState.Unavailable, local.LocalPublic, remote, scope, trust.Record.Revision, "security_unavailable");
        // Trust is reloaded after the observation so the state below reflects what ObserveKey
        // stored.
        var resolved = _securityStore.LoadTrust(scope);
        if (resolved.Status != ContactSecurityLoadStatus.Ready || resolved.Record is null)
            return Snapshot(ContactClipboardSecurityState.Unavailable, local.LocalPublic, remote, scope, 0, "security_unavailable");

        // Blocked maps to Changed; any other status is Verified or Tofu by the record's trust
        // level.
        var state = resolved.Record.Status switch
        {
            ContactTrustStatus.Blocked => ContactClipboardSecurityState.Changed,
            ContactTrustStatus.RekeyRequired => ContactClipboardSecurityState.RekeyRequired,
            ContactTrustStatus.Unavailable => ContactClipboardSecurityState.Unavailable,
            _ when resolved.Record.Level == ContactTrustLevel.Verified => ContactClipboardSecurityState.Verified,
            _ => ContactClipboardSecurityState.Tofu
        };
        // A trusted state is usable only when the stored current key equals the key
        // the relay served; the stored bytes are then used for sealing and claiming.
        if (state is ContactClipboardSecurityState.Tofu or ContactClipboardSecurityState.Verified)
        {
            // Both must hold: the observation was stored as Updated or Unchanged, and the stored
            // current hash equals the served key's hash.
            if (!((observed.Status is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged)
                    && CryptographicOperations.FixedTimeEquals(resolved.Record.CurrentHash, remote.Hash())))
            {
                // This is a distinct, retryable pre-transfer condition, not a
                // decryption or wire authentication failure.
                ReportTrustBindingRejected(scope);
                return Snapshot(ContactClipboardSecurityState.TrustBindingRejected,
                    local.LocalPublic, null, scope, resolved.Record.Revision, "trust_binding_rejected");
            }
            // A successful binding ends this scope's rejection episode, so a later rejection is
            // reported again.
            ClearTrustBindingEpisode(scope);
            remote = resolved.Record.CurrentKeySet;
        }
        // Changed and RekeyRequired snapshots carry the served key, which ConfirmSecurity then
        // acts on.
        return Snapshot(state, local.LocalPublic, remote, scope, resolved.Record.Revision, null);
    }

    /// <summary>
    /// Trust-binding rejection notices are deduplicated per scope across all instances: at most 256
    /// scopes are remembered, and beyond that a single overflow notice is sent until the set
    /// shrinks.
    /// </summary>
    private const int MaxTrustBindingEpisodes = 256;
    private static readonly object TrustBindingEpisodesGate = new();
    private static readonly HashSet<ContactTrustScope> TrustBindingEpisodes = [];
    private static bool _trustBindingOverflowReported;

    private static void ReportTrustBindingRejected(ContactTrustScope scope)
    {
        lock (TrustBindingEpisodesGate)
        {
            // Trace: a scope already in the set reports nothing; a new scope with fewer than 256
            // stored is added and reported; when full, only the first overflow reports, setting
            // the flag.
            if (TrustBindingEpisodes.Contains(scope)) return;
            if (TrustBindingEpisodes.Count < MaxTrustBindingEpisodes)
                TrustBindingEpisodes.Add(scope);
            else if (_trustBindingOverflowReported) return;
            else _trustBindingOverflowReported = true;
        }

        Telemetry.CaptureNotice(
            "A contact clipboard key could not be bound to the saved current identity. The operation was blocked before " +
            "sealing or claiming; saved trust was preserved.",
            "contact-clipboard",
            ["contact-clipboard-trust-binding-rejected"]);
    }

    private static void ClearTrustBindingEpisode(ContactTrustScope scope)
    {
        lock (TrustBindingEpisodesGate)
        {
            TrustBindingEpisodes.Remove(scope);
            // The overflow flag resets once a slot is free, so the next overflow is reported
            // again.
            if (TrustBindingEpisodes.Count < MaxTrustBindingEpisodes)
                _trustBindingOverflowReported = false;
        }
    }

    internal async Task<ContactClipboardSendOutcome> SendAsync(
        ClipboardBundle bundle,
        Guid remoteParticipantId,
        string sourceDisplayLabel,
        Guid offerId,
        ContactClipboardSendLease lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(lease);
        if (offerId == Guid.Empty) throw new ArgumentException("Offer id is required.", nameof(offerId));
        // When a converted bundle comes back it replaces the caller's bundle for the whole send
        // and is disposed when the method ends; null keeps the caller's bundle.
        using var plainForOlderClients = ClipboardLegacyCompatibility.PlainForOlderReceivers(bundle);
        if (plainForOlderClients is not null) bundle = plainForOlderClients;

        var security = await InspectSecurityAsync(remoteParticipantId, cancellationToken);
        // A first contact is pinned automatically here, turning FirstUse into Tofu; a failed pin
        // becomes Unavailable with security_unavailable.
        security = PinFirstUseIfNeeded(security);
        // Changed/RekeyRequired/Unavailable require explicit confirmation.
        if (!security.CanProceed || security.LocalKeySet is null || security.RemoteKeySet is null)
            return new ContactClipboardSendOutcome(ContactClipboardOperationStatus.Blocked, null, security, security.ErrorCode ?? "security_blocked");

        // The lease ties this offer id to relay, sender and recipient; a null begin means the
        // lease expired or was retired, reported as offer_expired or offer_retired.
        using var send = await lease.BeginAsync(offerId, _relayDomain, _localParticipantId, remoteParticipantId, cancellationToken);
        if (send is null)
            return new ContactClipboardSendOutcome(
                ContactClipboardOperationStatus.Failed,
                null,
                security,
                lease.IsExpired ? "offer_expired" : "offer_retired");
        // Checked once more after the lease is begun and before any cached envelope is read.
        cancellationToken.ThrowIfCancellationRequested();

        ContactClipboardSealedEnvelope? envelope;
        // A cached envelope is looked up by the bundle's SHA-256; an InvalidOperationException
        // from the lease retires it and ends as operation_conflict.
        try { envelope = lease.GetEnvelope(bundle.BundleSha256); }
        catch (InvalidOperationException)
        {
            lease.Retire();
            return new ContactClipboardSendOutcome(ContactClipboardOperationStatus.Failed, null, security, "operation_conflict");
        }
        // A cached envelope at or past its expiry retires the lease: expiry 1000 ms with now at
        // 1000 ms already counts as expired.
        if (envelope is not null && envelope.Header.ExpiresAtUnixMs <= (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            lease.Retire();
            return new ContactClipboardSendOutcome(ContactClipboardOperationStatus.Failed, null, security, "offer_expired");
        }

        if (envelope is null)
        {
            var bundleFormat = ContactClipboardEnvelope.FormatOf(bundle);
            // Reserve for the largest ciphertext this format can produce before
            // canonical encoding or encryption.
            long maximum = ContactClipboardSealedEnvelope.MaxContentCiphertextLength(bundleFormat);
            // A refused reservation is retryable and leaves the lease alive, so the same offer id
            // can be tried again.
            if (!lease.TryReserve(maximum))
                return new ContactClipboardSendOutcome(
                    ContactClipboardOperationStatus.RetryableFailure,
                    null,
                    security,
                    "sender_capacity_busy");
            byte[]? canonical = null;
            try
            {
            canonical = ClipboardBundleCodec.Encode(bundle);
            var now = DateTimeOffset.UtcNow;
            // checked: a negative time throws OverflowException, which the catch below turns into
            // a retired lease before rethrowing.
            var createdMs = checked((ulong)now.ToUnixTimeMilliseconds());
            var senderHash = security.LocalKeySet.Hash();
            var recipientHash = security.RemoteKeySet.Hash();
            // The offer expires one hour after it was created.
            var header = checked(new ContactClipboardOfferHeader(
                _relayDomain, offerId, _localParticipantId, remoteParticipantId,
                senderHash, recipientHash, createdMs, createdMs + (60UL * 60 * 1000), bundleFormat, (uint)canonical.Length));
            // Throws CryptographicException when the local key set is unavailable, and the catch
            // then retires the lease.
            using var localPrivateKey = LoadLocalPrivateKey();
            envelope = ContactClipboardEnvelope.Seal(header, canonical, sourceDisplayLabel, localPrivateKey, security.RemoteKeySet);
            cancellationToken.ThrowIfCancellationRequested();
            // A concurrent rebuild may retire this lease while sealing is in flight.
            // Never publish or resend an envelope after its lease is gone.
            if (!lease.TryPublish(envelope, bundle.BundleSha256)) return new ContactClipboardSendOutcome(
                ContactClipboardOperationStatus.Failed, null, security, "offer_retired");
            }
            catch
            {
                // Any exception from encoding, sealing or cancellation retires the lease so a
                // half-built offer is not reused, then propagates.
                lease.Retire();
                throw;
            }
            finally { if (canonical is not null) CryptographicOperations.ZeroMemory(canonical); }
        }

        // A freshly sealed envelope and a cached one take the same path; a cached envelope is
        // resent unchanged under its offer id.
        var result = await _wire.CreateOfferAsync(envelope, cancellationToken);
        if (result.Succeeded)
        {
            lease.Retire();
            return new ContactClipboardSendOutcome(ContactClipboardOperationStatus.Succeeded, result.Value, security, null);
        }
        // Too many pending offers ends this lease.
        if (result.Error?.Status == HttpStatusCode.Conflict && result.Error.Code == PendingLimit)
        {
            lease.Retire();
            return new ContactClipboardSendOutcome(ContactClipboardOperationStatus.Failed, null, security, PendingLimit);
        }
        // A 409 conflict may mean an earlier attempt already created this offer, so the stored
        // offer is read back and compared instead of creating another.
        if (result.Error?.Status == HttpStatusCode.Conflict &&
            result.Error.Code is "operation_conflict" or "state_conflict")
        {
            var existing = await _wire.GetOfferAsync(offerId, cancellationToken);
            if (existing.Succeeded && existing.Value is { } match)
            {
                var expectedDigest = envelope.Digest();
                // The ID is the idempotency key. A 409 is trusted only when the stored
                // offer replays this envelope's participants, timestamps, sizes, format
                // and key-set hashes.
                if (!ContactClipboardOfferValidator.IsValidOffer(match, _relayDomain, _localParticipantId, false) ||
                    match.State == "staging" ||
                    match.ParsedOfferId != offerId ||
                    match.ParsedRecipientId != remoteParticipantId ||
                    match.CreatedAtUnixMs != envelope.Header.CreatedAtUnixMs ||
                    match.ExpiresAtUnixMs != envelope.Header.ExpiresAtUnixMs ||
                    match.Format != envelope.Header.Format ||
                    match.BundleLength != envelope.Header.BundleLength ||
                    match.CiphertextLength != envelope.ContentCiphertext.Length ||
                    !string.Equals(match.SenderKeySetHash,
                        ContactClipboardCanonical.Base64Url(envelope.Header.SenderKeySetHash), StringComparison.Ordinal) ||
                    !string.Equals(match.RecipientKeySetHash,
                        ContactClipboardCanonical.Base64Url(envelope.Header.RecipientKeySetHash), StringComparison.Ordinal))
                    return new ContactClipboardSendOutcome(
                        ContactClipboardOperationStatus.RetryableFailure,
                        null,
                        security,
                        "invalid_response");
                // Matching metadata plus the same envelope digest means the earlier attempt
                // landed: success with the stored offer. Matching metadata with another digest is
                // a different envelope under this id.
                if (CryptographicOperations.FixedTimeEquals(match.ParsedEnvelopeDigest, expectedDigest))
                {
                    lease.Retire();
                    return new ContactClipboardSendOutcome(
                        ContactClipboardOperationStatus.Succeeded, match, security, null);
                }
                lease.Retire();
                return new ContactClipboardSendOutcome(
                    ContactClipboardOperationStatus.Failed, null, security, "operation_conflict");
            }
            // An unauthorized or forbidden read-back ends the lease with the read's code and retry
            // hint.
            if (existing.Error?.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                lease.Retire();
                return new ContactClipboardSendOutcome(
                    ContactClipboardOperationStatus.Failed,
                    null,
                    security,
                    existing.Error!.Code,
                    existing.Error.RetryAfterSeconds);
            }

            // Unavailability, throttling and malformed reads keep this offer attempt
            // alive. Never create a duplicate.
            return new ContactClipboardSendOutcome(
                ContactClipboardOperationStatus.RetryableFailure,
                null,
                security,
                result.Error.Code,
                result.Error.RetryAfterSeconds);
        }
        // Other failures: a final client rejection retires the lease and fails; anything else,
        // including a result with no error, stays retryable with temporarily_unavailable as the
        // default code.
        var finalRejection = IsFinalClientRejection(result.Error);
        if (finalRejection) lease.Retire();
        return new ContactClipboardSendOutcome(finalRejection
            ? ContactClipboardOperationStatus.Failed
            : ContactClipboardOperationStatus.RetryableFailure,
            null,
            security,
            result.Error?.Code ?? "temporarily_unavailable",
            result.Error?.RetryAfterSeconds);
    }

    /// <summary>
    /// Process-wide map of per-offer acknowledgement gates keyed by relay, local participant and
    /// offer; the lock guards only the map and the Users counts, never the awaited work.
    /// </summary>
    private static readonly object AcknowledgementGatesLock = new();
    private static readonly Dictionary<(string Relay, Guid Local, Guid Offer), AcknowledgementGate>
        AcknowledgementGates = [];

    private static void ReportApplyUnknown(string cause)
    {
        // The hook, if set, runs before the telemetry notice, with the same cause string that ends
        // the notice's tag.
        ApplyUnknownReported?.Invoke(cause);
        Telemetry.CaptureNotice(
            "A contact clipboard offer was claimed but the local clipboard write did not complete or could not be verified; " +
                "the offer is now in apply_unknown and cannot be retried. " +
                $"Cause: {cause}.",
            "contact-clipboard",
            [$"contact-clipboard-apply-unknown-{cause}"]);
    }

    private sealed class AcknowledgementGate
    {
        /// <summary>
        /// One holder at a time; SemaphoreSlim is not reentrant, which is why nested calls pass
        /// gateHeld instead of waiting again.
        /// </summary>
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        /// <summary>
        /// Callers registered for this gate, changed only under AcknowledgementGatesLock; the last
        /// one to leave removes and disposes the gate.
        /// </summary>
        public int Users;
    }

    /// <summary>
    /// Adapts a yes/no writer: true reports the offer's own format, false reports null, which
    /// AcceptAndCopyWithFormatAsync turns into operation_conflict.
    /// </summary>
    public Task<ContactClipboardApplyOutcome> AcceptAndCopyAsync(
        ContactClipboardOfferDto offer,
        Func<ClipboardBundle, CancellationToken, Task<bool>> writeAndVerify,
        CancellationToken cancellationToken)
        => AcceptAndCopyWithFormatAsync(
            offer,
            writeAndVerify is null ? null! : async (bundle, token) =>
                await writeAndVerify(bundle, token) ? offer.Format : null,
            cancellationToken);

    public async Task<ContactClipboardApplyOutcome> AcceptAndCopyWithFormatAsync(
        ContactClipboardOfferDto offer,
        Func<ClipboardBundle, CancellationToken, Task<uint?>> writeAndVerify,
        CancellationToken cancellationToken,
        Func<ContactClipboardOfferDto, ClipboardBundle, CancellationToken, bool>? retainAccepted = null,
        Func<ulong, CancellationToken, Task<bool>>? waitForActivation = null)
    {
        // Wrong-account offers fail before any relay or store access.
        var security = EmptySecurity(offer.ParsedSenderId);
        if (offer.RelayDomain != _relayDomain || offer.ParsedRecipientId != _localParticipantId)
            return Failed(offer, security, "wrong_account");
        // One attempt id ties together the claim, the journal entry and the receipt; each call
        // starts a new attempt.
        var attemptId = Guid.NewGuid();
        CheckGrantCurrent(cancellationToken);

        security = await InspectSecurityAsync(offer.ParsedSenderId, cancellationToken);
        if (!security.CanProceed || security.LocalKeySet is null || security.RemoteKeySet is null)
            return new ContactClipboardApplyOutcome(
                ContactClipboardOperationStatus.Blocked, offer, security, security.ErrorCode ?? "security_blocked");

        ContactClipboardWireError? claimError = null;
        ContactClipboardOfferDto? claimed = null;
        byte[]? claimToken = null;
        ulong claimDeadlineMs = 0;
        // The offer is claimed on the relay before its content is read, and the claim response
        // must name this attempt.
        var claimResult = await _wire.ClaimAsync(offer, attemptId, cancellationToken);
        CheckGrantCurrent(cancellationToken);
        if (!claimResult.Succeeded)
        {
            claimError = claimResult.Error;
        }
        else if (!IsMatchingClaim(offer, attemptId, claimResult.Value))
        {
            // A successful but mismatching claim response is treated as invalid_response with
            // status 200, non-retryable.
            claimError = new ContactClipboardWireError(HttpStatusCode.OK, "invalid_response", false, null, null);
        }
        else
        {
            try
            {
                // The claim token must decode to exactly 32 bytes.
                claimToken = ContactClipboardCanonical.ParseBase64Url(claimResult.Value.ClaimToken, 32, "ClaimToken");
                claimed = claimResult.Value.Offer;
                claimDeadlineMs = claimResult.Value.ClaimDeadlineUnixMs;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                claimError = new ContactClipboardWireError(HttpStatusCode.OK, "invalid_response", false, null, null);
            }
        }
        if (claimToken is null || claimed is null)
        {
            // A claim refused for a missing device grant is Blocked; every other claim failure is
            // retryable with the relay's hint.
            var deviceUnavailable = claimError?.Code == ContactClipboardWireClient.DeviceGrantRequired;
            return new ContactClipboardApplyOutcome(
                deviceUnavailable ? ContactClipboardOperationStatus.Blocked : ContactClipboardOperationStatus.RetryableFailure,
                null,
                security,
                claimError?.Code ?? "temporarily_unavailable",
                RetryAfterSeconds: claimError?.RetryAfterSeconds);
        }

        try
        {
            // Staging reports no result: success shows up only as validated content in the
            // credential cache and a journal naming this attempt, both checked next.
            await StageClaimedContentAsync(claimed, attemptId, claimToken, security.RemoteKeySet, cancellationToken);
            using var bundle = ContactClipboardCredentialCache.TryGetValidatedContent(claimed);
            if (bundle is null)
            {
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.RetryableFailure,
                    claimed,
                    security,
                    "receipt_invalid");
            }
            // The claimed offer must still describe the offer the user accepted: same format,
            // bundle and ciphertext lengths, and envelope digest.
            if (claimed.Format != offer.Format ||
                claimed.BundleLength != offer.BundleLength ||
                claimed.CiphertextLength != offer.CiphertextLength ||
                !CryptographicOperations.FixedTimeEquals(claimed.ParsedEnvelopeDigest, offer.ParsedEnvelopeDigest))
            {
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.RetryableFailure,
                    claimed,
                    security,
                    "receipt_invalid");
            }
            // Called with the validated bundle before the write; its return value is ignored.
            retainAccepted?.Invoke(claimed, bundle, cancellationToken);

            // The journal must exist and carry this attempt's id; one left by another attempt
            // stops here, before the clipboard is written.
            if (!TryGetApplyJournal(claimed, out var journal) || journal is null || journal.ApplyAttemptId != attemptId)
                return Failed(claimed, security, "security_unavailable");

            uint? copied;
            try
            {
                // The writer returns the format it verified on the clipboard, or null.
                copied = await writeAndVerify(bundle, cancellationToken);
                CheckGrantCurrent(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation before local write verification is not evidence of either
                // outcome; never turn the claimed projection into apply-unknown.
                return Failed(claimed, security, "security_unavailable");
            }
            catch (Exception)
            {
                // Any other exception from the write is recorded as apply_unknown, since the
                // clipboard write did not complete or could not be verified; ReportApplyUnknown
                // notifies the hook and telemetry.
                ReportApplyUnknown("verified-write-failed");
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.ApplyUnknown,
                    claimed,
                    security,
                    "apply_unknown");
            }
            // A null format, or one that ResolveAppliedFormat maps to something else for this
            // offer's format, is operation_conflict, with the journal left where staging put it.
            if (copied is null ||
                copied.Value != ContactClipboardEnvelope.ResolveAppliedFormat(offer.Format, copied.Value))
                return Failed(claimed, security, "operation_conflict");
            // The verified format is stored with the AckPending step; the reloaded journal must
            // still name this attempt.
            var copiedJournal = Advance(journal, ContactClipboardApplyState.AckPending, copied);
            if (copiedJournal is null || copiedJournal.ApplyAttemptId != attemptId)
                return Failed(claimed, security, "security_unavailable");

            // If the activation callback, given the claim deadline, returns false, the write stays
            // recorded and the journal stays AckPending, so RetryAcknowledgementAsync can finish
            // it later.
            if (waitForActivation is not null && !await waitForActivation(claimDeadlineMs, cancellationToken))
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.RetryableFailure,
                    claimed,
                    security,
                    "wall_clock_not_activated",
                    copied,
                    AppliedPersisted: true);

            // The claim token travels as base64url; AcknowledgeSafelyAsync takes the per-offer
            // gate and rereads the journal before signing.
            return await AcknowledgeSafelyAsync(
                claimed, ContactClipboardCanonical.Base64Url(claimToken), security, copiedJournal, cancellationToken);
        }
        finally
        {
            // The claim token array is zeroed on every exit; the journal holds its own copy made
            // with ToArray.
            CryptographicOperations.ZeroMemory(claimToken);
        }
    }

    /// <summary>
    /// Reads the claimed offer's sealed content under its claim, opens it with this device's key set
    /// against the sender's key set the security check pinned, and keeps it as this device's
    /// validated content; the apply journal then names this attempt, ready to write. Any failure
    /// leaves no validated content, which the caller reports.
    /// </summary>
    private async Task StageClaimedContentAsync(
        ContactClipboardOfferDto claimed, Guid attemptId, byte[] claimToken,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet sender, CancellationToken cancellationToken)
    {
        // A failed content read simply returns, leaving no validated content.
        var content = await _wire.GetContentAsync(
            claimed, attemptId, ContactClipboardCanonical.Base64Url(claimToken), cancellationToken);
        CheckGrantCurrent(cancellationToken);
        if (!content.Succeeded || content.Value is null)
            return;
        try
        {
            using (var localPrivateKey = LoadLocalPrivateKey())
            {
                // Opened with the sender key set pinned by InspectSecurityAsync and this device's
                // private key; the decoded plaintext buffer is zeroed right after decoding.
                var opened = ContactClipboardEnvelope.Open(claimed.ToEnvelope(content.Value), sender, localPrivateKey);
                using var bundle = DecodeAndZero(opened.CanonicalBundle);
                // A new journal entry starts in Claimed at revision 1 with a copy of the claim
                // token.
                var journal = new VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry(
                    _relayDomain, _localParticipantId, claimed.ParsedOfferId, attemptId, claimed.ParsedEnvelopeDigest,
                    ContactClipboardApplyState.Claimed, 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), claimToken.ToArray());
                // StartJournal must report Created: an existing journal for this offer, or a
                // refused guard, stops before the content is retained.
                if (!GuardGrantMutation(cancellationToken, () =>
                        _securityStore.StartJournal(journal).Status is ContactSecurityMutationStatus.Created))
                    return;
                ContactClipboardCredentialCache.Retain(claimed, claimToken, bundle);
            }
            // Claimed, then ready with validated content, then the write begins.
            var ready = TryGetApplyJournal(claimed, out var started) && started is not null
                ? Advance(started, ContactClipboardApplyState.Ready) : null;
            if (ready is not null)
                Advance(ready, ContactClipboardApplyState.WriteStarted);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or InvalidDataException
                                       or ArgumentException)
        {
            // Open, decode and argument failures are recorded as a breadcrumb and leave nothing
            // retained; other exceptions propagate.
            Telemetry.AddBreadcrumb("[contact-clipboard] claimed content did not open: " + ex.GetType().Name,
                "contact-clipboard");
        }
    }

    public async Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListIncomingAsync(
        CancellationToken cancellationToken)
        => await _wire.ListIncomingAsync(cancellationToken);

    public async Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListSentAsync(
        CancellationToken cancellationToken)
        => await _wire.ListSentAsync(cancellationToken);

    /// <summary>
    /// Restores the recovery action from this installation's encrypted apply journal.
    /// </summary>
    public bool TryGetLocalRecoveryAction(Guid offerId, out ContactClipboardRecoveryAction? action)
    {
        // An empty offer id returns true with no action.
        action = null;
        if (offerId == Guid.Empty) return true;
        var loaded = _securityStore.LoadJournal(_relayDomain, _localParticipantId, offerId);
        // Only an unreadable journal returns false; a missing entry returns true with a null
        // action.
        if (loaded.Status == ContactSecurityLoadStatus.Unavailable) return false;
        action = loaded.Entry?.RecoveryAction();
        return true;
    }

    public bool TryGetApplyJournal(
        ContactClipboardOfferDto offer,
        out VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry? entry)
    {
        entry = null;
        // An offer for another account or relay is not looked up at all.
        if (offer.ParsedRecipientId != _localParticipantId || offer.RelayDomain != _relayDomain)
            return false;
        var loaded = _securityStore.LoadJournal(_relayDomain, _localParticipantId, offer.ParsedOfferId);
        if (loaded.Status == ContactSecurityLoadStatus.Unavailable)
            return false;
        entry = loaded.Entry;
        // An entry recorded for a different envelope digest is hidden and reported as unreadable,
        // so a reused offer id never inherits another envelope's journal.
        if (entry is not null &&
            !CryptographicOperations.FixedTimeEquals(entry.EnvelopeDigest, offer.ParsedEnvelopeDigest))
        {
            entry = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// True only when this installation's own apply journal holds a receipted entry
    /// for the record's offer whose envelope digest equals the record's digest.
    /// </summary>
    public bool HasConfirmedHistoryProof(ContactClipboardHistoryRecord record)
    {
        // A history record from another relay or participant never counts as proof.
        if (record.Relay != _relayDomain || record.Participant != _localParticipantId)
            return false;
        var loaded = _securityStore.LoadJournal(_relayDomain, _localParticipantId, record.OfferId);
        return loaded.Status == ContactSecurityLoadStatus.Ready &&
               loaded.Entry is { State: ContactClipboardApplyState.Receipted } &&
               CryptographicOperations.FixedTimeEquals(
                   loaded.Entry.EnvelopeDigest,
                   ContactClipboardCanonical.ParseBase64Url(record.Digest, 32, "Digest"));
    }

    public async Task<ContactClipboardApplyOutcome> RetryAcknowledgementAsync(
        ContactClipboardOfferDto offer,
        CancellationToken cancellationToken)
    {
        var security = EmptySecurity(offer.ParsedSenderId);
        if (offer.RelayDomain != _relayDomain || offer.ParsedRecipientId != _localParticipantId)
            return Failed(offer, security, "wrong_account");

        // Same key shape as the other acknowledgement paths, so retries, background verification
        // and fresh accepts of one offer share a gate.
        var key = (_relayDomain, _localParticipantId, offer.ParsedOfferId);
        AcknowledgementGate gate;
        lock (AcknowledgementGatesLock)
        {
            if (!AcknowledgementGates.TryGetValue(key, out gate!))
                AcknowledgementGates[key] = gate = new AcknowledgementGate();
            // Registered before waiting, so the gate cannot be removed while this caller waits for
            // it.
            gate.Users++;
        }
        var entered = false;
        try
        {
            // If the wait is cancelled, entered stays false and finally only drops the
            // registration without releasing.
            await gate.Semaphore.WaitAsync(cancellationToken);
            entered = true;
            CheckGrantCurrent(cancellationToken);
            if (!TryGetApplyJournal(offer, out var journal))
                return Failed(offer, security, "security_unavailable");
            // An already receipted offer reports success without touching the relay.
            if (journal is { State: ContactClipboardApplyState.Receipted })
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.Succeeded, offer, security, null,
                    journal.AppliedFormat, false, true);
            // Only an AckPending journal with a claim token can be retried; anything else,
            // including a missing entry, is apply_unknown.
            if (journal is not { State: ContactClipboardApplyState.AckPending } || journal.ClaimToken is null)
                return new ContactClipboardApplyOutcome(ContactClipboardOperationStatus.ApplyUnknown, offer, security, "apply_unknown");

            using var privateKey = _securityStore.LoadKeySet(_relayDomain, _localParticipantId).KeySet;
            // From here on failures carry AppliedPersisted, because the clipboard write was
            // already recorded.
            if (privateKey is null)
                return Failed(offer, security, "security_unavailable") with { AppliedPersisted = true };
            var localPublic = privateKey.ExportPublic();
            var recipientHash = ContactClipboardCanonical.ParseBase64Url(offer.RecipientKeySetHash, 32, "RecipientKeySetHash");
            // The local key set must be the one the offer was sealed to; below, the relay must
            // also still serve it as current, otherwise key_changed.
            if (!CryptographicOperations.FixedTimeEquals(localPublic.Hash(), recipientHash))
                return Failed(offer, security, "key_changed") with { AppliedPersisted = true };

            var current = await _wire.GetOwnKeySetAsync(cancellationToken);
            CheckGrantCurrent(cancellationToken);
            if (!current.Succeeded)
                return WireFailure(offer, security, current.Error) with
                {
                    AppliedPersisted = true,
                    RetryAfterSeconds = current.Error?.RetryAfterSeconds
                };
            if (current.Value.State != "current" ||
                !CryptographicOperations.FixedTimeEquals(current.Value.ToPublicKeySet().Hash(), recipientHash))
                return Failed(offer, security, "key_changed") with { AppliedPersisted = true };
            // A receipt already recorded for this attempt is verified and retried as is.
            if (journal.ReceiptSignature is not null &&
                !ContactClipboardEnvelope.VerifyReceipt(
                    _relayDomain, offer.ParsedOfferId, offer.ParsedEnvelopeDigest,
                    offer.ParsedSenderId, _localParticipantId, localPublic,
                    journal.ApplyAttemptId, journal.ReceiptAppliedAtUnixMs!.Value,
                    ContactClipboardEnvelope.ResolveAppliedFormat(
                        offer.Format, journal.AppliedFormat),
                    journal.ReceiptSignature))
                return Failed(offer, security, "invalid_signature") with { AppliedPersisted = true };

            // AcknowledgeAsync uses LocalKeySet from this snapshot to check and sign; the Tofu
            // state only fills the record.
            var trustedSecurity = security with
            {
                State = ContactClipboardSecurityState.Tofu,
                LocalKeySet = localPublic
            };
            // gateHeld: true because this call already owns the semaphore; waiting on it again
            // would never return.
            return await AcknowledgeSafelyAsync(
                offer, ContactClipboardCanonical.Base64Url(journal.ClaimToken), trustedSecurity, journal,
                cancellationToken, gateHeld: true);
        }
        finally
        {
            // Released only if acquired; the last registered user removes and disposes the gate.
            if (entered) gate.Semaphore.Release();
            lock (AcknowledgementGatesLock)
            {
                if (--gate.Users == 0)
                {
                    AcknowledgementGates.Remove(key);
                    gate.Semaphore.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Background reconciliation. It advances only the acknowledgement already durably
    /// recorded for this apply attempt, and never signs a second receipt or writes the
    /// clipboard.
    /// </summary>
    public async Task<bool> VerifyReceiptAsync(
        ContactClipboardOfferDto offer, CancellationToken cancellationToken)
    {
        var key = (_relayDomain, _localParticipantId, offer.ParsedOfferId);
        AcknowledgementGate gate;
        lock (AcknowledgementGatesLock)
        {
            if (!AcknowledgementGates.TryGetValue(key, out gate!))
                AcknowledgementGates[key] = gate = new AcknowledgementGate();
            gate.Users++;
        }
        var lockHeld = false;
        bool verified;
        try
        {
            await gate.Semaphore.WaitAsync(cancellationToken);
            lockHeld = true;
            // Evidence that this device wrote the content: validated content still cached, or the
            // offer showing a recoverable or actual copy time.
            verified = ContactClipboardCredentialCache.TryGetValidatedContent(offer.WithKnownFormat()) is not null ||
                offer.RecoverableCopiedAtUnixMs is not null || offer.CopiedAtUnixMs is not null;
            // A closed sent-fence for this offer and digest overrides that evidence.
            if (ContactClipboardSentCloseFence.IsClosed(
                    _relayDomain, _localParticipantId, offer.ParsedOfferId, offer.ParsedEnvelopeDigest))
                verified = false;
            if (!verified || !TryGetApplyJournal(offer, out var journal) || journal is null)
                return false;
            if (journal.State == ContactClipboardApplyState.Receipted)
            {
                // Already receipted: the clipboard snapshot is kept if needed, cached content for
                // this claim token dropped, and the history proof noted with the receipt time, or
                // the journal update time when none was stored.
                offer.RetainClipboardSnapshotIfRestoreUnavailable();
                ContactClipboardCredentialCache.DisposeLocalOnly(journal.ClaimToken);
                offer.NoteHistoryProofPersisted(
                    journal.ReceiptAppliedAtUnixMs ?? (ulong)journal.UpdatedAtUnixMs);
                return true;
            }
            // Only an AckPending entry that already holds a signed receipt can be delivered here;
            // no new signature is made.
            if (journal.State != ContactClipboardApplyState.AckPending || journal.ClaimToken is null ||
                journal.ReceiptSignature is null)
                return false;

            var security = EmptySecurity(offer.ParsedSenderId);
            using var privateKey = _securityStore.LoadKeySet(_relayDomain, _localParticipantId).KeySet;
            if (privateKey is null) return false;
            var localPublic = privateKey.ExportPublic();
            var recipientHash = ContactClipboardCanonical.ParseBase64Url(offer.RecipientKeySetHash, 32, "RecipientKeySetHash");
            if (!CryptographicOperations.FixedTimeEquals(localPublic.Hash(), recipientHash)) return false;

            // Same key checks as RetryAcknowledgementAsync, but each mismatch returns false
            // instead of an outcome.
            var current = await _wire.GetOwnKeySetAsync(cancellationToken);
            if (!current.Succeeded || current.Value.State != "current" ||
                !CryptographicOperations.FixedTimeEquals(
                    current.Value.ToPublicKeySet().Hash(), recipientHash))
                return false;
            if (!ContactClipboardEnvelope.VerifyReceipt(
                    _relayDomain, offer.ParsedOfferId, offer.ParsedEnvelopeDigest,
                    offer.ParsedSenderId, _localParticipantId, localPublic,
                    journal.ApplyAttemptId, journal.ReceiptAppliedAtUnixMs!.Value,
                    ContactClipboardEnvelope.ResolveAppliedFormat(
                        offer.Format, journal.AppliedFormat),
                    journal.ReceiptSignature))
                return false;

            var trustedSecurity = security with
            {
                State = ContactClipboardSecurityState.Tofu,
                LocalKeySet = localPublic
            };
            var outcome = await AcknowledgeSafelyAsync(
                offer, ContactClipboardCanonical.Base64Url(journal.ClaimToken), trustedSecurity, journal,
                cancellationToken, gateHeld: true);
            return outcome.Succeeded;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; format, cryptographic and HTTP errors become false, and any
            // other exception propagates after the gate is released.
            throw;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or HttpRequestException)
        {
            return false;
        }
        finally
        {
            if (lockHeld)
                gate.Semaphore.Release();
            lock (AcknowledgementGatesLock)
            {
                if (--gate.Users == 0)
                {
                    AcknowledgementGates.Remove(key);
                    gate.Semaphore.Dispose();
                }
            }
        }
    }

    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> DeclineAsync(
        ContactClipboardOfferDto offer, CancellationToken cancellationToken)
        => _wire.DeclineAsync(offer, cancellationToken);

    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> RecallAsync(
        ContactClipboardOfferDto offer, CancellationToken cancellationToken)
        => _wire.RecallAsync(offer, cancellationToken);

    public ContactSecurityMutationResult ConfirmSecurity(
        ContactClipboardSecuritySnapshot snapshot, bool verified, bool explicitRiskAcknowledgement)
    {
        // Without a served remote key there is nothing to pin or accept.
        if (snapshot.RemoteKeySet is null)
            return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Blocked, snapshot.TrustRevision);
        if (snapshot.State == ContactClipboardSecurityState.FirstUse && verified)
        {
            // A verified first use is pinned at trust revision 0, then marked verified at the
            // revision the pin returned.
            var pinned = _securityStore.PinFirstUse(snapshot.Scope, snapshot.RemoteKeySet, trustRevision: 0);
            if (pinned.Status is not (ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Unchanged))
                return pinned;
            return _securityStore.VerifyCurrent(snapshot.Scope, snapshot.RemoteKeySet, pinned.Revision);
        }
        // Changed accepts the candidate key with the user's verification and risk acknowledgement;
        // Tofu changes only when verified; Verified stays unchanged; FirstUse without verification
        // and every other state are Blocked.
        return snapshot.State switch
        {
            ContactClipboardSecurityState.Changed => _securityStore.AcceptCandidate(
                snapshot.Scope, snapshot.RemoteKeySet, snapshot.TrustRevision, verified, explicitRiskAcknowledgement),
            ContactClipboardSecurityState.Tofu when verified => _securityStore.VerifyCurrent(
                snapshot.Scope, snapshot.RemoteKeySet, snapshot.TrustRevision),
            ContactClipboardSecurityState.Verified => new ContactSecurityMutationResult(
                ContactSecurityMutationStatus.Unchanged, snapshot.TrustRevision),
            _ => new ContactSecurityMutationResult(ContactSecurityMutationStatus.Blocked, snapshot.TrustRevision)
        };
    }

    /// <summary>
    /// Serializes the acknowledgement per offer; transient transport or server failures
    /// return <see cref="ContactClipboardOperationStatus.RetryableFailure"/>.
    /// </summary>
    private async Task<ContactClipboardApplyOutcome> AcknowledgeSafelyAsync(
        ContactClipboardOfferDto offer,
        string claimToken,
        ContactClipboardSecuritySnapshot security,
        VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry journal,
        CancellationToken cancellationToken,
        bool gateHeld = false)
    {
        // A caller without the gate takes it here and rereads the journal, because its copy may be
        // stale: another holder may already have receipted or advanced it.
        if (!gateHeld)
        {
            var key = (_relayDomain, _localParticipantId, offer.ParsedOfferId);
            AcknowledgementGate gate;
            lock (AcknowledgementGatesLock)
            {
                if (!AcknowledgementGates.TryGetValue(key, out gate!))
                    AcknowledgementGates[key] = gate = new AcknowledgementGate();
                gate.Users++;
            }
            bool entered = false;
            try
            {
                await gate.Semaphore.WaitAsync(cancellationToken);
                entered = true;
                CheckGrantCurrent(cancellationToken);
                if (!TryGetApplyJournal(offer, out var entry) || entry is null)
                    return Failed(offer, security, "security_unavailable") with { AppliedPersisted = true };
                if (entry.State == ContactClipboardApplyState.Receipted)
                    return new ContactClipboardApplyOutcome(ContactClipboardOperationStatus.Succeeded, offer, security, null, entry.AppliedFormat, false, true);
                if (entry.State != ContactClipboardApplyState.AckPending)
                    return new ContactClipboardApplyOutcome(ContactClipboardOperationStatus.ApplyUnknown, offer, security, "apply_unknown");
                // The fresh entry is passed on with gateHeld, so the recursive call goes straight
                // to delivery.
                return await AcknowledgeSafelyAsync(offer, claimToken, security, entry, cancellationToken,
                    gateHeld: true);
            }
            finally
            {
                if (entered) gate.Semaphore.Release();
                lock (AcknowledgementGatesLock)
                {
                    if (--gate.Users == 0)
                    {
                        AcknowledgementGates.Remove(key);
                        gate.Semaphore.Dispose();
                    }
                }
            }
        }

        // Resolved before delivery so even a thrown exception reports the applied format.
        var actualFormat = ContactClipboardEnvelope.ResolveAppliedFormat(offer.Format, journal.AppliedFormat);
        try
        {
            // Any exception from AcknowledgeAsync, including a cancellation it does not catch
            // itself, becomes a retryable ack_pending with the write still marked persisted.
            return await AcknowledgeAsync(offer, claimToken, security, journal, cancellationToken) with
            {
                AppliedFormat = actualFormat,
                AppliedPersisted = true
            };
        }
        catch
        {
            return new ContactClipboardApplyOutcome(
                ContactClipboardOperationStatus.RetryableFailure,
                offer, security, "ack_pending", actualFormat, AppliedPersisted: true);
        }
    }

    private async Task<ContactClipboardApplyOutcome> AcknowledgeAsync(
        ContactClipboardOfferDto offer,
        string claimToken,
        ContactClipboardSecuritySnapshot security,
        VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry journal,
        CancellationToken cancellationToken)
    {
        if (journal.ClaimToken is null)
            return new ContactClipboardApplyOutcome(ContactClipboardOperationStatus.ApplyUnknown,
                offer, security, "apply_unknown");
        uint actualFormat = ContactClipboardEnvelope.ResolveAppliedFormat(offer.Format, journal.AppliedFormat);
        // The receipt time is the recorded one on a retry, else the journal's last update time;
        // the checked cast throws on a negative time, which AcknowledgeSafelyAsync absorbs.
        ulong receiptSignedAtUnixMs = journal.ReceiptAppliedAtUnixMs ?? checked((ulong)journal.UpdatedAtUnixMs);

        byte[] signature;
        if (journal.ReceiptSignature is not null)
        {
            // A previous process signed and durably recorded this attempt's one
            // receipt. Retry transport only; never sign a second one.
            signature = journal.ReceiptSignature.ToArray();
        }
        else
        {
            if (QaBeforeReceiptSigning is not null)
                await QaBeforeReceiptSigning(offer.ParsedOfferId, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            CheckGrantCurrent(cancellationToken);
            using var privateKey = LoadLocalPrivateKey();
            // The key loaded now must still equal the key the snapshot names; otherwise the result
            // is local_rekey_required and nothing is signed.
            if (!CryptographicOperations.FixedTimeEquals(privateKey.ExportPublic().Hash(), security.LocalKeySet!.Hash()))
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.Blocked, offer, security, "local_rekey_required",
                    actualFormat, false, true);
            // The receipt binds relay, offer, envelope digest, sender, recipient, key-set hash,
            // attempt, signing time and applied format.
            signature = ContactClipboardEnvelope.SignReceipt(
                _relayDomain, offer.ParsedOfferId, offer.ParsedEnvelopeDigest, offer.ParsedSenderId,
                offer.ParsedRecipientId, security.LocalKeySet.Hash(), journal.ApplyAttemptId,
                receiptSignedAtUnixMs, actualFormat, privateKey);
            // The signature is recorded durably before any delivery is attempted.
            var receiptStatus = _securityStore.RecordJournalReceipt(
                journal, signature, receiptSignedAtUnixMs,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), security.LocalKeySet.Hash(),
                security.LocalKeySet.SigningPublicKey).Status;
            if (receiptStatus is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged)
            {
                // Reloaded after the write; if the load returns no entry, the in-memory journal is
                // kept.
                journal = _securityStore.LoadJournal(_relayDomain, _localParticipantId, offer.ParsedOfferId).Entry ?? journal;
            }
            else
            {
                // Never attempt a delivery while the local receipt write is unresolved.
                CryptographicOperations.ZeroMemory(signature);
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.ApplyUnknown,
                    offer, security, "apply_unknown");
            }
            // A stored receipt owns this attempt; send it rather than the new signature.
            if (journal.ReceiptSignature is not null)
            {
                CryptographicOperations.ZeroMemory(signature);
                signature = journal.ReceiptSignature.ToArray();
                receiptSignedAtUnixMs = journal.ReceiptAppliedAtUnixMs ?? receiptSignedAtUnixMs;
            }
        }

        ContactClipboardWireResult<ContactClipboardOfferDto> result;
        try
        {
            try
            {
                result = await _wire.MarkCopiedAsync(
                    offer, journal.ApplyAttemptId, claimToken,
                    receiptSignedAtUnixMs, signature, cancellationToken, actualFormat);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.RetryableFailure,
                    offer, security, "ack_pending", actualFormat, AppliedPersisted: true);
            }
            catch (HttpRequestException)
            {
                return new ContactClipboardApplyOutcome(
                    ContactClipboardOperationStatus.RetryableFailure,
                    offer, security, "ack_pending", actualFormat, AppliedPersisted: true);
            }
        }
        finally
        {
            // The in-memory signature copy is zeroed whatever the delivery did; the journal keeps
            // the durable one.
            CryptographicOperations.ZeroMemory(signature);
        }
        // A relay refusal keeps AppliedPersisted and the retry hint; retryability comes from the
        // error.
        if (!result.Succeeded)
            return WireFailure(offer, security, result.Error) with
            {
                AppliedFormat = actualFormat,
                AppliedPersisted = true,
                RetryAfterSeconds = result.Error?.RetryAfterSeconds
            };

        // The journal moves to Receipted; if that write fails, a reload already showing Receipted
        // for this attempt, format, receipt time and the same signature is accepted instead.
        var standardAppliedJournal = Advance(journal, ContactClipboardApplyState.Receipted);
        // Tie an equal replay to the exact signed receipt, not merely to the apply attempt.
        if (standardAppliedJournal is null &&
            TryGetApplyJournal(offer, out var stillOwnedJournal) &&
            stillOwnedJournal is { State: ContactClipboardApplyState.Receipted } &&
            stillOwnedJournal.ApplyAttemptId == journal.ApplyAttemptId &&
            ContactClipboardEnvelope.ResolveAppliedFormat(
                offer.Format, stillOwnedJournal.AppliedFormat) == actualFormat &&
            stillOwnedJournal.ReceiptAppliedAtUnixMs == journal.ReceiptAppliedAtUnixMs &&
            stillOwnedJournal.ReceiptSignature is not null &&
            journal.ReceiptSignature is not null &&
            CryptographicOperations.FixedTimeEquals(
                stillOwnedJournal.ReceiptSignature, journal.ReceiptSignature))
        {
            standardAppliedJournal = stillOwnedJournal;
        }
        // The relay accepted the receipt but the journal could not be confirmed as Receipted; the
        // relay's offer is returned with security_unavailable.
        if (standardAppliedJournal is null)
            return Failed(result.Value, security, "security_unavailable");
        return new ContactClipboardApplyOutcome(
            ContactClipboardOperationStatus.Succeeded, result.Value, security, null, actualFormat, AppliedPersisted: true);
    }

    private VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry? Advance(
        VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry current,
        ContactClipboardApplyState next,
        uint? appliedFormat = null)
    {
        // Passes the revision the caller read, together with the next state; any status other than
        // Updated returns null.
        var result = _securityStore.AdvanceJournal(
            _relayDomain, _localParticipantId, current.OfferId, current.Revision, next,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), appliedFormat);
        if (result.Status != ContactSecurityMutationStatus.Updated)
            return null;
        var loaded = _securityStore.LoadJournal(_relayDomain, _localParticipantId, current.OfferId).Entry;
        // The reload must show the revision the store reported, the requested state and, when
        // given, the applied format; otherwise null, which callers treat as a failed step.
        return loaded is not null && loaded.Revision == result.Revision && loaded.State == next &&
               (!appliedFormat.HasValue || loaded.AppliedFormat == appliedFormat.Value)
            ? loaded
            : null;
    }

    internal async Task<(VellaTor.Core.Crypto.ContactClipboardPublicKeySet? LocalPublic, string? LocalError)> EnsureLocalKeySetForManualTransferAsync(
        CancellationToken cancellationToken)
    {
        // Wraps EnsureLocalKeySetAsync in a readiness diagnostic: completion records whether a
        // public key came back and its error, and an exception is recorded and rethrown.
        using var diagnostic = Launcher.Cross.Services.ContactSecurity.ContactSecurityReadinessDiagnostics.Begin();
        try
        {
            var local = await EnsureLocalKeySetAsync(cancellationToken);
            diagnostic.Complete(local.LocalPublic is not null, local.LocalError);
            return (local.LocalPublic, local.LocalError);
        }
        catch (Exception error)
        {
            diagnostic.Failed(error);
            throw;
        }
    }

    /// <remarks>
    /// Only an explicit relay absence admits first generation of a local key set;
    /// a relay directory without a matching local key set stays locked.
    /// </remarks>
    private async Task<(VellaTor.Core.Crypto.ContactClipboardPublicKeySet? LocalPublic, ContactClipboardSecurityState? LocalState, string? LocalError)>
        EnsureLocalKeySetAsync(CancellationToken cancellationToken)
    {
        var loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        // An unreadable store stops before any relay request.
        if (loaded.Status == ContactSecurityLoadStatus.Unavailable)
            return (null, ContactClipboardSecurityState.Unavailable, "security_unavailable");
        CheckGrantCurrent(cancellationToken);
        var directory = await _wire.GetOwnKeySetAsync(cancellationToken);
        CheckGrantCurrent(cancellationToken);
        // A rekeying directory means the local key cannot be used, whatever the store holds; the
        // trigger is logged once per process.
        if (directory.Succeeded && string.Equals(directory.Value.State, "rekey_required", StringComparison.Ordinal))
            return LocalRekeyRequired("c2-rekey-required");
        if (loaded.Status == ContactSecurityLoadStatus.Missing)
        {
            // With no local key set, only a relay answer of 404 not_found admits generating one;
            // any other answer leaves this device waiting for approval with
            // DeviceKeyApprovalRequired.
            if (!KeySetAbsent(directory.Error))
                return (null, null, DeviceKeyApprovalRequired);
            ContactSecurityMutationResult? initialized = null;
            if (!GuardGrantMutation(cancellationToken, () =>
                {
                    // The initialization result is captured through the closure; a refused guard
                    // or any status besides Created or Unchanged is security_unavailable.
                    initialized = _securityStore.InitializeKeySetForAutomaticUse(_relayDomain, _localParticipantId);
                    return true;
                }) ||
                initialized?.Status is not (ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Unchanged))
                return (null, ContactClipboardSecurityState.Unavailable, "security_unavailable");
            loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        }
        if (loaded.Status != ContactSecurityLoadStatus.Ready || loaded.KeySet is null)
            return (null, ContactClipboardSecurityState.Unavailable, "security_unavailable");

        using var keySet = loaded.KeySet;
        var localPublic = keySet.ExportPublic();
        // A current relay key set other than this device's (which a device awaiting a grant keeps
        // for the grant's import) stays locked: this device still needs another device's approval.
        if (directory.Succeeded && string.Equals(directory.Value.State, "current", StringComparison.Ordinal)
            && !PublicKeysMatch(directory, localPublic))
            return (null, null, DeviceKeyApprovalRequired);
        // When the relay serves this key set as current, legacy recovery bookkeeping completes
        // under the guard; if the directory read failed or the relay is in another state, the
        // local public key is still returned.
        if (MatchesCurrent(directory, localPublic))
        {
            var recovery = _securityStore.LoadKeyRecovery(_relayDomain, _localParticipantId);
            if (!GuardGrantMutation(cancellationToken, () =>
                    _securityStore.CompleteLegacyRecoveryIfCurrent(
                        localPublic, directory.Value.DirectoryRevision, directory.Value.GrantEpoch,
                        recovery.Status == ContactSecurityLoadStatus.Ready ? recovery.Record : null)))
                return (null, ContactClipboardSecurityState.Unavailable, "security_unavailable");
        }
        return (localPublic, null, null);
    }

    private static (VellaTor.Core.Crypto.ContactClipboardPublicKeySet? LocalPublic, ContactClipboardSecurityState? LocalState, string? LocalError)
        LocalRekeyRequired(string trigger)
    {
        // Logs the trigger once per process and reports the rekey-required state with
        // local_rekey_required.
        NoteKeySetTrigger(trigger);
        return (null, ContactClipboardSecurityState.RekeyRequired, "local_rekey_required");
    }

    /// <summary>
    /// Optional process-wide hook called with the cause each time an apply ends as apply_unknown.
    /// </summary>
    internal static Action<string>? ApplyUnknownReported;

    /// <summary>
    /// Triggers already logged in this process, compared ordinally.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedKeySetTriggers = new(StringComparer.Ordinal);

    private static byte[]? TryPublicHash(ContactClipboardWireResult<ContactClipboardKeySetDto>? result)
    {
        // Only a successful read is hashed; unparsable key material gives null instead of
        // throwing.
        if (result is not { Succeeded: true })
            return null;
        try
        {
            return result.Value.ToPublicKeySet().Hash();
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only an explicit <c>current</c> state yields a public hash; malformed current
    /// material yields none.
    /// </summary>
    private static byte[]? CurrentPublicHash(ContactClipboardWireResult<ContactClipboardKeySetDto>? result)
    {
        if (result is not { Succeeded: true } ||
            !string.Equals(result.Value.State, "current", StringComparison.Ordinal))
            return null;
        return TryPublicHash(result);
    }

    internal static bool NoteKeySetTrigger(string trigger)
    {
        // Returns true only for the first call with a given trigger; later calls log nothing.
        if (!ReportedKeySetTriggers.TryAdd(trigger, 0)) return false;
        DiagLog.Notice("CONTACT-KEYSET", trigger, ["contact-keyset-trigger", trigger]);
        return true;
    }

    /// <remarks>Test hook; production reports each trigger once per process.</remarks>
    internal static void ResetKeySetTriggerReportingForTests() => ReportedKeySetTriggers.Clear();

    /// <summary>
    /// A claim response matches only when it names this apply attempt, carries a claim
    /// deadline, moved the offer to <c>claimed</c> at a newer revision without a receipt,
    /// and otherwise equals the selected offer.
    /// </summary>
    private static bool IsMatchingClaim(
        ContactClipboardOfferDto selected,
        Guid attemptId,
        ContactClipboardClaimDto response)
    {
        var claimed = response.Offer;
        var attempt = ContactClipboardCanonical.ParticipantIdText(attemptId);
        // Rejects unless the response and its claim both name this attempt, the two deadlines
        // agree and are nonzero, the state is claimed, the revision grew and there is no receipt.
        if (claimed?.Claim is not { } claim ||
            !string.Equals(response.ApplyAttemptId, attempt, StringComparison.Ordinal) ||
            !string.Equals(claim.ApplyAttemptId, attempt, StringComparison.Ordinal) ||
            claim.ClaimDeadlineUnixMs != response.ClaimDeadlineUnixMs ||
            response.ClaimDeadlineUnixMs == 0 ||
            !string.Equals(claimed.State, "claimed", StringComparison.Ordinal) ||
            claimed.Revision <= selected.Revision ||
            claimed.Receipt is not null)
            return false;
        // Copies back the four members a claim is expected to change, then uses record equality,
        // so any other member that differs rejects the claim.
        return claimed with
        {
            State = selected.State,
            Revision = selected.Revision,
            Claim = selected.Claim,
            Receipt = selected.Receipt
        } == selected;
    }

    private static bool MatchesCurrent(
        ContactClipboardWireResult<ContactClipboardKeySetDto> result,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet expected)
    {
        if (!result.Succeeded || !string.Equals(result.Value.State, "current", StringComparison.Ordinal))
            return false;
        // Unlike PublicKeysMatch, this also requires the directory state to be current.
        return PublicKeysMatch(result, expected);
    }

    private static bool PublicKeysMatch(
        ContactClipboardWireResult<ContactClipboardKeySetDto> result,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet expected)
    {
        // Compares hashes only, whatever the directory state; a served key set that fails to parse
        // compares unequal.
        if (!result.Succeeded)
            return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                result.Value.ToPublicKeySet().Hash(),
                expected.Hash());
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private ContactClipboardSecuritySnapshot PinFirstUseIfNeeded(ContactClipboardSecuritySnapshot security)
    {
        if (security.State != ContactClipboardSecurityState.FirstUse || security.RemoteKeySet is null)
            return security;
        // Pins at trust revision 0; the revision the pin returns becomes the snapshot's trust
        // revision.
        var pinned = _securityStore.PinFirstUse(security.Scope, security.RemoteKeySet, trustRevision: 0);
        return pinned.Status is ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Unchanged
            ? security with { State = ContactClipboardSecurityState.Tofu, TrustRevision = pinned.Revision }
            : security with { State = ContactClipboardSecurityState.Unavailable, ErrorCode = "security_unavailable" };
    }

    private VellaTor.Core.Crypto.ContactClipboardKeySet LoadLocalPrivateKey()
    {
        // The returned key set belongs to the caller, which disposes it; an unavailable key throws
        // CryptographicException rather than returning null.
        var loaded = _securityStore.LoadKeySet(_relayDomain, _localParticipantId);
        return loaded.Status == ContactSecurityLoadStatus.Ready && loaded.KeySet is not null
            ? loaded.KeySet
            : throw new CryptographicException("Contact clipboard private key is unavailable.");
    }

    private static ClipboardBundle DecodeAndZero(byte[] canonicalBundle)
    {
        try
        {
            // The canonical buffer is zeroed even when decoding throws.
            return ClipboardBundleCodec.Decode(canonicalBundle);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalBundle);
        }
    }

    /// <summary>
    /// Maps a contact key-set read failure to a security state: device-key approval and
    /// rekey codes become <see cref="ContactClipboardSecurityState.RekeyRequired"/>, 401 asks
    /// for authentication, 404 means the peer is not provisioned, and any other failure is
    /// temporarily unavailable when retryable and unavailable otherwise.
    /// </summary>
    private static ContactClipboardSecurityState ClassifyContactKeySetFailure(ContactClipboardWireError? error)
    {
        // Order matters: the device-key approval code is checked before 401, so it wins even on a
        // 401 response, while a 401 carrying code rekey_required is AuthenticationRequired.
        if (error is null) return ContactClipboardSecurityState.Unavailable;
        if (string.Equals(error.Code, DeviceKeyApprovalRequired, StringComparison.Ordinal))
            return ContactClipboardSecurityState.RekeyRequired;
        if (error.Status == HttpStatusCode.Unauthorized ||
            string.Equals(error.Code, "unauthorized", StringComparison.Ordinal))
            return ContactClipboardSecurityState.AuthenticationRequired;
        if (string.Equals(error.Code, "rekey_required", StringComparison.Ordinal))
            return ContactClipboardSecurityState.RekeyRequired;
        if (error.Status == HttpStatusCode.NotFound || string.Equals(error.Code, "not_found", StringComparison.Ordinal))
            return ContactClipboardSecurityState.PeerNotProvisioned;
        // For example, a retryable 503 is TemporarilyUnavailable, and a non-retryable 400 with an
        // unknown code is Unavailable.
        return error.Retryable
            ? ContactClipboardSecurityState.TemporarilyUnavailable
            : ContactClipboardSecurityState.Unavailable;
    }

    /// <summary>
    /// For the own key set, a 404/not_found is unavailable rather than an unprovisioned
    /// peer; every other failure is classified like a contact key-set failure.
    /// </summary>
    private static ContactClipboardSecurityState ClassifyOwnKeySetFailure(ContactClipboardWireError? error) =>
        error?.Status == HttpStatusCode.NotFound || string.Equals(error?.Code, "not_found", StringComparison.Ordinal)
            ? ContactClipboardSecurityState.Unavailable
            : ClassifyContactKeySetFailure(error);

    private ContactClipboardSecuritySnapshot Snapshot(
        ContactClipboardSecurityState state,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet? local,
        VellaTor.Core.Crypto.ContactClipboardPublicKeySet? remote,
        VellaTor.Core.Crypto.ContactTrustScope scope,
        long revision,
        string? error)
    {
        string? securityCode = null;
        // The code is derived only when both key sets are known: SHA-256 over relay, this
        // participant, local hash, the remote's participant and hash, formatted by
        // FormatSecurityCode.
        if (local is not null && remote is not null)
        {
            var input = ContactClipboardEnvelope.BuildSecurityCodeInput(
                _relayDomain, _localParticipantId, local.Hash(),
                remote.ParticipantId, remote.Hash());
            securityCode = ContactClipboardCanonical.FormatSecurityCode(ContactClipboardCanonical.Sha256(input));
        }
        return new ContactClipboardSecuritySnapshot(
            state, local, remote, scope, revision, securityCode, error);
    }

    /// <summary>
    /// Placeholder snapshot for early failures: Unavailable, no keys, revision 0, error
    /// security_unavailable.
    /// </summary>
    private ContactClipboardSecuritySnapshot EmptySecurity(Guid remoteParticipantId) =>
        new(ContactClipboardSecurityState.Unavailable, null, null,
            VellaTor.Core.Crypto.ContactTrustScope.Create(_relayDomain, _localParticipantId, remoteParticipantId),
            0, null, "security_unavailable");

    private static ContactClipboardApplyOutcome Failed(ContactClipboardOfferDto? offer, ContactClipboardSecuritySnapshot security, string code)
        => new(ContactClipboardOperationStatus.Failed, offer, security, code);

    private static ContactClipboardApplyOutcome WireFailure(
        ContactClipboardOfferDto? offer, ContactClipboardSecuritySnapshot security, ContactClipboardWireError? error)
        => new(error?.Retryable == true ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed,
            offer, security, error?.Code ?? "temporarily_unavailable");
}
