namespace VellaTor.Agent;

/// <summary>One change-feed event: the record it changed, as of that change.</summary>
internal sealed record ChangeFeedEvent(
    long EventId,
    string RecordId,
    string RelativePath,
    int Version,
    int Operation,
    bool IsDeleted,
    string? RenamedToRelativePath,
    string? ContentHash,
    long SizeBytes,
    string? UploadOperationId,
    DateTimeOffset CreatedAtUtc,
    string? FolderId,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null)
{
    /// <summary>The event as the relay record the download and apply steps read.</summary>
    public ServerFileRecord ToRecord() => new(
        RecordId,
        RelativePath,
        Path.GetFileName(RelativePath),
        string.Empty,
        SizeBytes,
        ContentHash ?? string.Empty,
        Version,
        CreatedAtUtc,
        IsDeleted,
        RenamedToRelativePath,
        Operation,
        UploadOperationId,
        LogicalSizeBytes,
        LogicalContentHash,
        WireSizeBytes,
        WireContentHash,
        FolderId);
}
