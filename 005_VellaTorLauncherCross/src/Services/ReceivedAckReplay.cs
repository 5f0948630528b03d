namespace VellaTor.Launcher.Cross.Services;

/// <summary>How one replay pass over the owed delivery receipts ended.</summary>
internal readonly record struct ReceivedAckReplayResult(int Confirmed, int StillPending, int Unconfirmable);

/// <summary>
/// Replays the delivery receipts this device still owes the relay: every received file whose journal
/// entry is saved but whose acknowledgement was never confirmed. Each owed receipt first has its local
/// materialization evidence recorded, then is acknowledged; a confirmed or unconfirmable answer is written
/// back to the journal through the caller's account-scoped mutation, anything else stays owed.
/// </summary>
internal sealed class ReceivedAckReplay
{
    private readonly ReceivedTransferStore _store;

    /// <summary>Replays from the launcher's home receipt journal.</summary>
    public ReceivedAckReplay()
        : this(new ReceivedTransferStore())
    {
    }

    internal ReceivedAckReplay(ReceivedTransferStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    internal async Task<ReceivedAckReplayResult> ReplayAsync(
        TransferOperationContext context,
        Func<string, CancellationToken, Task<ReceivedTransferAckAttempt>> acknowledge,
        Func<Func<bool>, bool> mutate,
        CancellationToken cancellationToken,
        Func<ReceivedTransferRecord, Task>? recordMaterialized = null)
    {
        ArgumentNullException.ThrowIfNull(acknowledge);
        ArgumentNullException.ThrowIfNull(mutate);
        int confirmed = 0, stillPending = 0, unconfirmable = 0;
        foreach (var owed in _store.PendingAcks(context))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (recordMaterialized is not null)
                await recordMaterialized(owed).ConfigureAwait(true);
            var attempt = await acknowledge(owed.Id, cancellationToken).ConfigureAwait(true);
            switch (attempt.Outcome)
            {
                case ReceivedTransferAckClientOutcome.Confirmed
                    when mutate(() => _store.MarkAckConfirmed(owed.Id, context)):
                    confirmed++;
                    break;
                case ReceivedTransferAckClientOutcome.Unconfirmable
                    when mutate(() => _store.MarkAckUnconfirmable(owed.Id, context)):
                    unconfirmable++;
                    break;
                default:
                    stillPending++;
                    break;
            }
        }

        return new ReceivedAckReplayResult(confirmed, stillPending, unconfirmable);
    }
}
