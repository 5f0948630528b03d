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
