namespace VellaTor.Core.Sync;

/// <summary>
/// One file entry in a folder digest manifest.
/// </summary>
public readonly record struct FolderManifestEntry(
    string RelativePath,
    long SizeBytes,
    string ContentHash);

public sealed record FolderDigestResult
{
    /// <summary>
    /// Digest starts empty rather than null when not initialised.
    /// </summary>
    public string Digest { get; init; } = string.Empty;
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
}
