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
    /// <summary>
    /// A receipt named the way the manual-save path names it: the transfer id, the receive time,
    /// the owning relay/account/device/generation, the ack state, and whether the stored content
    /// hash was verified against the saved bytes (which is the materialization proof).
    /// </summary>
    public ReceivedTransferRecord(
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
