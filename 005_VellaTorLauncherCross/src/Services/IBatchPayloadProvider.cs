/*
 * The contract for the local payload of a batch send: preparing it, recovering a prepared one,
 * loading items, validating before a change, releasing it and sweeping expired payloads.
 */
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

internal interface IBatchPayloadProvider
{
    /// <summary>
    /// Takes a note and limits besides the operation; the checkpoint callback takes a snapshot and
    /// returns one, the same type as this method's result.
    /// </summary>
    Task<BatchSendOperationSnapshot> PrepareAsync(BatchSendOperationSnapshot operation,
        string note, BatchSendLimits limits,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint, CancellationToken ct);
    Task<BatchSendOperationSnapshot> RecoverPreparedAsync(BatchSendOperationSnapshot operation,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint, CancellationToken ct);
    Task ValidateForMutationAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task LoadItemAsync(BatchSendOperationSnapshot operation, BatchSendItem item, CancellationToken ct);
    Task ReleaseAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    /// <summary>
    /// The only synchronous member: it tells whether an expired operation's payload may be released
    /// at the given time.
    /// </summary>
    bool CanReleaseExpired(BatchSendOperationSnapshot operation, DateTimeOffset now);
    Task SweepExpiredAsync(CancellationToken ct);
}
