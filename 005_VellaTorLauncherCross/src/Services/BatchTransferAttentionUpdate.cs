
namespace VellaTor.Launcher.Cross.Services;

// [HRC-TRANSFER-037] One immutable attention snapshot is integrated by the UI and
// native receive coordinator using the same global-stage/batch precedence.
internal sealed record BatchTransferAttentionUpdate(
    TransferOperationContext Context,
    BatchTransferAttentionStage Stage,
    DateTimeOffset SnapshotStartedUtc,
    IReadOnlyList<ManualTransferDto> Items,
    ReceivedBatchRecordV2? V2Receipt = null,
    bool Announce = false);
