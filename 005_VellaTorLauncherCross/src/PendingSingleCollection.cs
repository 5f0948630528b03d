using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// A single-collection send the window is holding: the plan, the transfer context and account
/// generation it was started under, the draft revision it was built from (a retry continues it
/// only while all three still match), the relay it goes to and the delivery-receipt scope its
/// receipts are polled under. After a failure a copy carries <see cref="Failure"/>; the copy
/// shares the same plan, so receipts keep updating it.
/// </summary>
internal sealed record PendingSingleCollection(
    SingleTransferCollection Plan,
    TransferOperationContext Context,
    long Generation,
    long DraftRevision,
    string ServerUrl,
    string ReceiptScope)
{
    /// <summary>The collection being sent (the same object as <see cref="Plan"/>).</summary>
    public SingleTransferCollection Collection => Plan;

    public SingleCollectionFailure? Failure { get; init; }
}
