using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

public sealed record ReceivedTransferRecord(
    string Id,
    string FileName,
    string SenderDeviceName,
    long SizeBytes,
    string SavedAtUtc,
    string LocalPath,
    string? OwnerAccountId = null,
    string? RelayBaseUrl = null,
    ReceivedTransferAckState Ack = ReceivedTransferAckState.Unknown,
    string? NoteText = null,
    string? OwnerDeviceId = null,
    long? OwnerGeneration = null,
    string? ContentHash = null,
    string? BatchId = null,
    int? BatchIndex = null,
    bool? Materialized = null,
    bool LocalCopyChanged = false,
    bool LocalCopyChangeAnnounced = false,
    int ProtocolVersion = 1)
{
    /// <summary>The relay's transfer id (the record's <see cref="Id"/>).</summary>
    public string TransferId => Id;
    /// <summary>The item's file name as received.</summary>
    public string ItemName => FileName;
    /// <summary>Where the received copy was saved on this device.</summary>
    public string SavedPath => LocalPath;
    /// <summary>The bytes received for the item.</summary>
    public long ReceivedByteCount => SizeBytes;
    /// <summary>When the copy was saved; MinValue when the stored text does not parse.</summary>
    public DateTimeOffset CreatedAtUtc =>
        DateTimeOffset.TryParse(SavedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var saved)
            ? saved
            : DateTimeOffset.MinValue;
    /// <summary>
    /// A receipt named the way the manual-save path names it: the transfer id, the receive time,
    /// the owning relay/account/device/generation, the ack state, and whether the stored content
    /// hash was verified against the saved bytes (which is the materialization proof). Internal,
    /// so the journal's JSON reader keeps the record's one public (primary) constructor.
    /// </summary>
    internal ReceivedTransferRecord(
        string TransferId,
        string FileName,
        string SenderDeviceName,
        long SizeBytes,
        string ReceivedAtUtc,
        string LocalPath,
        string? OwnerAccountId,
        string? OwnerRelay,
        ReceivedTransferAckState AckState,
        string? NoteText,
        string? RecipientDeviceId,
        long? AccountGeneration,
        string? ContentHash,
        string? ManifestHash,
        int? ChunkSize,
        bool ContentHashVerified)
        : this(
            TransferId,
            FileName,
            SenderDeviceName,
            SizeBytes,
            ReceivedAtUtc,
            LocalPath,
            OwnerAccountId,
            OwnerRelay,
            AckState,
            NoteText,
            RecipientDeviceId,
            AccountGeneration,
            ContentHash,
            Materialized: ContentHashVerified)
    {
        this.ManifestHash = ManifestHash;
        this.ChunkSize = ChunkSize;
    }

    /// <summary>Hash of a chunked transfer's manifest, when the transfer had one.</summary>
    public string? ManifestHash { get; init; }

    /// <summary>Chunk size of a chunked transfer, when the transfer had one.</summary>
    public int? ChunkSize { get; init; }

    /// <summary>
    /// Proof needs the explicit flag, an unchanged local copy and a complete identity; a null flag
    /// never proves anything.
    /// </summary>
    public bool HasMaterializedProof =>
        Materialized == true
        && !LocalCopyChanged
        && ReceivedTransferMaterialization.HasIdentity(this);
    /// <summary>
    /// Every owner field must be non-blank and the generation zero or more, so a record missing any
    /// of them fails the scope check.
    /// </summary>
    public bool HasCompleteOwnerScope =>
        !string.IsNullOrWhiteSpace(OwnerAccountId)
        && !string.IsNullOrWhiteSpace(RelayBaseUrl)
        && !string.IsNullOrWhiteSpace(OwnerDeviceId)
        && OwnerGeneration is >= 0;
}
