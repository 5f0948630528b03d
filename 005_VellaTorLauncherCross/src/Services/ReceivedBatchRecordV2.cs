/*
 * Holds the saved state of one received transfer batch by pairing the server manifest with
 * per-slot local receipts. The JSON-ignored properties recompute progress from both on each read
 * and reduce it to one outcome key.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The trailing flags default to false or null, so a record can still be built when they are not
/// supplied.
/// </summary>
internal sealed record ReceivedBatchRecordV2(
    int Version,
    string OwnerAccountId,
    string RelayBaseUrl,
    string OwnerDeviceId,
    long OwnerGeneration,
    ManualTransferBatchManifestV2 Manifest,
    string ReceivedRoot,
    string FinalFolder,
    string WorkFolder,
    string PublishToken,
    bool Published,
    bool LegacyFinalCandidate,
    string? LegacyStagingFolder,
    IReadOnlyList<ReceivedBatchSlotV2> LocalSlots,
    [property: DefaultValue(false)] bool PreparedForPublish = false,
    [property: DefaultValue(false)] bool ServerHistoryUnavailable = false,
    [property: DefaultValue(null)] string? AnnouncedOutcome = null,
    [property: DefaultValue(false)] bool PartialNoticeReported = false,
    [property: DefaultValue(false)] bool ManifestMismatchReported = false,
    [property: DefaultValue(null)] bool? CaseSensitiveRoot = null)
{
    /// <summary>
    /// A slot counts only when its receipt exists and reports materialized proof; a null receipt
    /// counts as not received.
    /// </summary>
    [JsonIgnore] internal int ReceivedCount => LocalSlots.Count(s => s.MaterializedReceipt?.HasMaterializedProof == true);
    [JsonIgnore] internal int ConfirmationPendingCount => LocalSlots.Count(s => s.MaterializedReceipt is { HasMaterializedProof: true } receipt && receipt.Ack == ReceivedTransferAckState.Pending);
    [JsonIgnore] internal bool HasLocalChanges => LocalSlots.Any(s => s.LocalError == "received_batch_item_changed_locally");
    [JsonIgnore] internal bool HasUnavailable => ServerHistoryUnavailable || Manifest.Slots.Any(s => ManualTransferBatchV2.IsUnavailable(s.State));
    /// <summary>
    /// LocalSlots is indexed by each manifest slot's Index, so it must cover the Index of every
    /// available slot or this throws.
    /// </summary>
    [JsonIgnore] internal bool HasPendingFiles => !ServerHistoryUnavailable && Manifest.Slots.Any(s => s.State == "available" && LocalSlots[s.Index].MaterializedReceipt?.HasMaterializedProof != true);

    [JsonIgnore] internal bool FullyReceived => ReceivedCount == Manifest.OriginalItemCount && !HasUnavailable && !HasLocalChanges && ConfirmationPendingCount == 0 && Manifest.Slots.All(s => s.State == "delivered");
    /// <summary>
    /// The checks run in priority order, and local changes win even over a full receipt; for
    /// example, 3 received with one unavailable slot gives partial:3.
    /// </summary>
    [JsonIgnore] internal string OutcomeKey => HasLocalChanges ? "local-copy-changed" : FullyReceived ? "complete" : HasUnavailable ? "partial:" + ReceivedCount : ConfirmationPendingCount > 0 ? "confirmation-pending" : "receiving";
}
