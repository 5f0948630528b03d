namespace VellaTor.Core.Trash;

/// <summary>
/// One entry of this device's local trash: which synced path it held, where its bytes are kept,
/// what they hash to, why and when they were put aside.
/// </summary>
internal sealed record LocalTrashItem(
    string Id,
    string RelativePath,
    string StoredPath,
    string ContentHash,
    long SizeBytes,
    int? Version,
    TrashReason Reason,
    string Origin,
    DateTimeOffset TrashedAtUtc);
