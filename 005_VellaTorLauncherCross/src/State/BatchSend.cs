/*
 * Defines the persisted journal record for a multi-file send batch and the checks it must pass
 * before use. BatchSendOperationSnapshot carries the owner, destination, items and phase-dependent
 * metadata. Validate runs ValidateCore and turns its known exception types into one
 * InvalidDataException, so callers see a single failure type for a bad journal.
 * BatchSendOwnerPublicSnapshot keeps only hashes of an owner's confidential fields, and
 * MatchesConfidential rehashes a candidate to compare against them. TypedOperation turns a
 * snapshot into a core send operation aimed at an own device or a contact.
 */
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics; using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.State;

internal sealed record BatchSendOwnerProbe(
    string BackendInstanceId,
    string VaultGeneration,
    string DataRoot,
    string VaultId,
    string Login,
    string AccountId,
    string CanonicalRelay,
    string OwnerUserId,
    string DeviceId,
    string SenderParticipantId,
    long SessionGeneration);

internal sealed record BatchSendDestinationProbe(
    string Kind,
    string Id,
    string DisplayName);

internal sealed record BatchSendItemProbe(
    int Index,
    string LogicalFileName,
    long LogicalLength,
    string? LogicalHash,
    string SourcePath,
    string SourceIdentity,
    string? ClientTransferId = null);

internal sealed record BatchSendOwnerPublicSnapshot(
    string VaultGeneration,
    string DataRootHash,
    string VaultId,
    string LoginHash,
    string OwnerUserIdHash,
    string AccountIdHash,
    string CanonicalRelay,
    string DeviceIdHash,
    string SenderParticipantIdHash,
    long SessionGeneration)
{
    internal static BatchSendOwnerPublicSnapshot? FromOwner(BatchSendOwner? owner)
    {
        if (owner is null)
            return null;
        static string Hash(string value) => BatchSendOwnerInvariant.Hash(value);
        // VaultGeneration, VaultId, CanonicalRelay and SessionGeneration are kept as plain values;
        // every other identifying field is stored only as its hash.
        return new(owner.VaultGeneration, Hash(owner.DataRoot), owner.VaultId,
            Hash(owner.Login), Hash(owner.OwnerUserId), Hash(owner.AccountId),
            owner.CanonicalRelay, Hash(owner.SenderDeviceId),
            Hash(owner.SenderParticipantId), owner.SessionGeneration);
    }
    internal bool MatchesConfidential(BatchSendOwner candidate)
    {
        // The candidate's confidential fields are rehashed with the same
        // BatchSendOwnerInvariant.Hash used in FromOwner, so a match needs every plain field equal
        // and every rehashed value equal to its stored hash.
        return VaultGeneration == candidate.VaultGeneration &&
               DataRootHash == BatchSendOwnerInvariant.Hash(candidate.DataRoot) &&
               VaultId == candidate.VaultId &&
               LoginHash == BatchSendOwnerInvariant.Hash(candidate.Login) &&
               OwnerUserIdHash == BatchSendOwnerInvariant.Hash(candidate.OwnerUserId) &&
               AccountIdHash == BatchSendOwnerInvariant.Hash(candidate.AccountId) &&
               CanonicalRelay == candidate.CanonicalRelay &&
               DeviceIdHash == BatchSendOwnerInvariant.Hash(candidate.SenderDeviceId) &&
               SenderParticipantIdHash ==
                   BatchSendOwnerInvariant.Hash(candidate.SenderParticipantId) &&
               SessionGeneration == candidate.SessionGeneration;
    }
}
internal sealed partial record BatchSendOperationSnapshot(
    int SchemaVersion,
    long JournalRevision,
    string OperationId,
    string ClientBatchId,
    string RouteKind,
    int CryptoVersion,
    BatchSendOwner Owner,
    BatchSendDestination Destination,
    long CreatedSessionGeneration,
    long DraftRevision,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<BatchSendItem> Items,
    long PlaintextTotal,
    string? NoteReference,
    bool NotePresence,
    string Phase = "Initial",
    string? SelectionIdentity = null,
    string? ManifestIdentity = null,
    string? Fingerprint = null,
    long? WireTotal = null,
    JsonElement? CreateBody = null,
    string? RemoteBatchId = null,
    long? RemoteRevision = null,
    DateTimeOffset? AdmissionExpiresAtUtc = null,
    DateTimeOffset? LookupRetainUntilUtc = null,
    DateTimeOffset? CommitConfirmedAtUtc = null,
    string? SenderRootHash = null,
    long? SenderRootEpoch = null,
    string? RecipientRootHash = null,
    long? RecipientRootEpoch = null,
    long? RecipientDeviceRevision = null,
    string? AttemptId = null,
    long ExecutionGeneration = 0,
    string? LeaseOwner = null,
    long LeaseRevision = 0,
    bool CancelIntent = false,
    int AttemptCount = 0,
    DateTimeOffset? LastAttemptAtUtc = null,
    DateTimeOffset? NextRetryAtUtc = null,
    string? LastErrorCode = null,
    DateTimeOffset? TerminalObservedAtUtc = null,
    bool CleanupCompleted = false,
    bool RecallIntent = false,
    bool CreateIntentRecorded = false,
    bool ReceiverKeyStoreBlocked = false)
{
    // Seven phases are final; "OutcomeUnknown", "Paused" and the in-flight phases are not.
    public bool IsTerminal => Phase is
        "Delivered" or "Cancelled" or "Declined" or "Recalled" or "Expired" or "Revoked" or "FailedTerminal";
    // The relay confirmed the commit: delivery is the relay's from here on, so the sender's
    // foreground may let go of the batch.
    public bool HasDurableHandoff => CommitConfirmedAtUtc.HasValue;
    // Any Destination.Kind other than "ownDevice" builds a contact operation. Validate ties Kind
    // to RouteKind, so a validated journal only holds "ownDevice" or "contactAccount".
    public VellaTor.Core.Transfers.SendOperation TypedOperation(string? note = null) =>
        Destination.Kind == "ownDevice"
            ? new SendOperation.FilesToOwnDevice(Items.Select(Identity).ToArray(),
                new SendDestination.OwnDevice(Destination.Id, Destination.DisplayName), note)
            : new SendOperation.FilesToContact(Items.Select(Identity).ToArray(),
                new SendDestination.Contact(Destination.Id, Destination.DisplayName), note);
    // Items without a LogicalHash make this throw, so a TypedOperation is only possible once every
    // item has been fingerprinted.
    private static VellaTor.Core.Transfers.SendFileIdentity Identity(BatchSendItem item) =>
        new(item.SourcePath, item.LogicalFileName, item.LogicalLength,
            item.LogicalHash ?? throw new InvalidDataException("Missing fingerprint."));

    public void Validate()
    {
        // NullReferenceException is in the filter so that null nested values in a deserialized
        // journal are reported as invalid data. OverflowException comes from the checked
        // PlaintextTotal sum.
        try { ValidateCore(); }
        catch (Exception error) when (error is ArgumentException or FormatException or
            OverflowException or ManualTransferE2eException or NullReferenceException)
        {
            throw new InvalidDataException("Invalid batch journal.", error);
        }
    }

    // Accepts only 64 lowercase hex characters. An uppercase digest such as "AB…" fails here but
    // passes IsFingerprint.
    private static bool IsHash(string value) => value.Length == 64 &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static bool IsFingerprint(string value) => value.Length == 64 &&
        value.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f');

    private void ValidateCore()
    {
        // Core shape rules: 2 to 100 items, OperationId equal to ClientBatchId, and a relay
        // already in canonical form. RouteKind also fixes the destination kind and crypto version:
        // "own-device" needs Kind "ownDevice" and CryptoVersion 1, while "contact-account" needs
        // "contactAccount" and 2. Each item's Index must equal its position. ClientTransferIds
        // must be distinct, and Distinct counts nulls as equal, so two items with a null id fail.
        // With item lengths 10 and 20, PlaintextTotal must be exactly 30.
        if (Owner is null || Destination is null || Items is null ||
            Items.Any(item => item is null) || SchemaVersion != 1 ||
            JournalRevision < 0 || Items.Count is < 2 or > 100 ||
            string.IsNullOrWhiteSpace(OperationId) || OperationId != ClientBatchId ||
            string.IsNullOrWhiteSpace(Owner.CanonicalRelay) ||
            ContactClipboardCanonical.NormalizeRelayOrigin(Owner.CanonicalRelay) != Owner.CanonicalRelay ||
            string.IsNullOrWhiteSpace(Owner.OwnerUserId) ||
            string.IsNullOrWhiteSpace(Owner.SenderDeviceId) ||
            !Guid.TryParse(Owner.SenderParticipantId, out _) ||
            RouteKind is not ("own-device" or "contact-account") ||
            Destination.Kind != (RouteKind == "own-device" ? "ownDevice" : "contactAccount") ||
            string.IsNullOrWhiteSpace(Destination.Id) ||
            string.IsNullOrWhiteSpace(Destination.DisplayName) ||
            CryptoVersion != (RouteKind == "own-device" ? 1 : 2) ||
            Phase is not ("Initial" or "Expired" or "Revoked" or "Fingerprinted" or
                "Prepared" or "Creating" or "Declined" or "Recalled" or "Uploading" or
                "Receiving" or "Delivered" or "Cancelled" or "Committing" or
                "WaitingForDevice" or "WaitingForAccept" or "FailedTerminal" or
                "OutcomeUnknown" or "Paused") ||
            CreatedAtUtc == default || CreatedSessionGeneration < 0 || DraftRevision < 0 ||
            AttemptCount < 0 ||
            Items.Where((item, index) => item.Index != index ||
                item.LogicalLength < 0 || string.IsNullOrWhiteSpace(item.LogicalFileName) ||
                string.IsNullOrWhiteSpace(item.SourcePath) ||
                string.IsNullOrWhiteSpace(item.SourceIdentity) ||
                item.RemoteStateRevision < 0 || item.UploadState is not ("missing" or "uploaded") ||
                item.SlotState is not ("reserved" or "recalled" or "declined" or "missing" or
                    "expired" or "available" or "delivered" or "withdrawn" or "confirmation_pending" or
                    "storage_lost") ||
                item.DeliveryEvidence is not ("none" or "relay-verified-receipt" or "legacy-state-only"))
                .Any() ||
            Items.Select(item => item.ClientTransferId).Distinct(StringComparer.Ordinal).Count() != Items.Count ||
            PlaintextTotal != Items.Aggregate(0L, (sum, item) => checked(sum + item.LogicalLength)))
            throw new InvalidDataException("Invalid batch journal.");
        // Optional metadata is checked only when present. A null RemoteRevision or WireTotal
        // passes because "is < 0" is false for null, and a null hash is skipped.
        if (RemoteRevision is < 0 || WireTotal is < 0 ||
            CreateBody is { ValueKind: not JsonValueKind.Object } ||
            (Fingerprint is not null && !IsFingerprint(Fingerprint)) ||
            new[] { SelectionIdentity, ManifestIdentity, SenderRootHash, RecipientRootHash }
                .Any(hash => hash is not null && !IsHash(hash)) ||
            Items.Any(item => new[] { item.LogicalHash, item.EnvelopeDigest, item.WireHash }
                .Any(hash => hash is not null && !IsHash(hash)) ||
                (item.WireLength is not null and < 41) ||
                item.Envelope is { ValueKind: not JsonValueKind.Object }))
            throw new InvalidDataException("Invalid frozen journal metadata.");
        // The results are discarded. These calls run only for their checks, and any exception of
        // the filtered types they raise becomes InvalidDataException in Validate.
        _ = ManualTransferE2eProtocol.Id(OperationId);
        foreach (var item in Items)
            _ = ManualTransferE2eProtocol.Id(item.ClientTransferId);
        // Only the listed active phases require complete frozen metadata: fingerprint, selection
        // identity, create body, admission expiry and each item's digests and wire length.
        if (Phase is "Prepared" or "Creating" or "Uploading" or "Receiving" or
                "Committing" or "WaitingForDevice" or "WaitingForAccept" &&
            (Fingerprint is null || SelectionIdentity is null || CreateBody is null ||
             AdmissionExpiresAtUtc is null ||
             Items.Any(item => item.LogicalHash is null || item.EnvelopeDigest is null ||
                 item.WireHash is null || item.WireLength is null)))
            throw new InvalidDataException("Incomplete prepared batch journal.");
    }
}
/// <summary>
/// Outcomes of recording a batch's initial journal entry, separating an exact replay from a same-id
/// conflict with a different fingerprint.
/// </summary>
internal enum BatchSendInitialResult { Created, ExistingExactMatch, DuplicateDifferentFingerprint, TransactionOwnershipConflict, DatabaseConflict, StoreUnavailable, PersistedStateInvalid, OperationInProgress }
/// <summary>
/// Carries the execution generation, attempt and cancel flags as a value that can be compared
/// against the stored journal.
/// </summary>
internal readonly record struct BatchSendControlToken(long ExecutionGeneration,
    string? AttemptId, string AttemptOwner, bool CancelIntent, bool CancelAcceptedAfterUpload);
/// <summary>
/// Pairs a snapshot and gate generation with a completion source that is completed with a bool
/// acknowledgment.
/// </summary>
internal sealed record BatchSendPersistenceGateSignal(long GateGeneration,
    BatchSendOperationSnapshot Snapshot, TaskCompletionSource<bool> Acknowledged);
