namespace VellaTor.Core.Sync;

/// <summary>
/// One folder of a device tree, serialised into the sync.check webhook body.
/// n8n and the email/Telegram/Discord templates render straight off these
/// fields - humanSummary is the already-formatted ETA ("55 GB - about 1.4
/// hours"); the n8n relay finishEstimate node then turns totalBytes into a
/// byte-proportional "finishing in about N" when the peer's speed is known.
/// </summary>
public sealed record SyncCheckFolderState(
    string FolderId,
    string Digest,
    int FileCount,
    long TotalBytes,
    string Phase,
    bool SubscriptionEnabled,
    bool Busy,
    bool Deep,
    // The folder is materialising on this device because its declared donor is
    // relaying now. Waiting, not broken: the relay agent still counts this
    // device as fully synced (its local files ARE the agreed state), so this
    // must NOT feed the device's syncing bit - otherwise the UI flips to
    // "device is syncing" on a device with nothing to download. Templates
    // render it as the donor-wait note.
    bool WaitingForDonor = false,
    int WaitingForDonorFiles = 0,
    int DonorWaitHours = 0);
