/// <summary>
/// One folder's report inside a sync-check round.
/// </summary>
internal sealed record SyncCheckFolderReport(
    string FolderId,
    string? Digest,
    int? FileCount,
    long? TotalBytes,
    string? Phase,
    bool? SubscriptionEnabled,
    bool? Deep,
    bool? Busy,
    bool? WaitingForDonor,
    int? WaitingForDonorFiles,
    int? DonorWaitHours,
    DateTimeOffset? ComputedAtUtc);
