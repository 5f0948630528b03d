namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The receipts of manually saved transfers, written to the device's received-transfers journal
/// (<see cref="ReceivedTransferStore"/>): a receipt is recorded as LocalCommitted before the relay
/// is acked, and marked acked once the relay confirmed. Every call goes through a fresh read of
/// the journal file, so this and the window's own store never disagree.
/// </summary>
internal sealed class ReceivedReceiptJournal
{
    private readonly ReceivedTransferStore _store;

    public ReceivedReceiptJournal()
        : this(new ReceivedTransferStore()) { }

    public ReceivedReceiptJournal(ReceivedTransferStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Journals <paramref name="receipt"/>. Idempotent for an id already present; false when the write failed.</summary>
    public bool Record(ReceivedTransferRecord receipt) => _store.Add(receipt);

    /// <summary>Marks the receipt of <paramref name="transferId"/> as confirmed by the relay; false when absent or not written.</summary>
    public bool MarkAcked(string transferId) => _store.MarkAckConfirmed(transferId);
}
