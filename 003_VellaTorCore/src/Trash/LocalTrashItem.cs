namespace VellaTor.Core.Trash;

/// <summary>
/// One recoverable copy in a folder's local trash: what it was, why it was kept and where its bytes
/// are. <paramref name="Version"/> and <paramref name="ContentHash"/> are null when unknown.
/// </summary>
public sealed record LocalTrashItem(
    string Id,
    string RelativePath,
    string? ContentHash,
    int? Version,
    TrashReason Reason,
    string Source,
    DateTimeOffset TrashedAtUtc,
    string PayloadPath,
    long SizeBytes);
