using System.Security.Cryptography;

namespace VellaTor.Server;

/// <summary>
/// Readonly record struct, so a footprint is copied by value and compared field by field;
/// OutputCount is an int, while PhysicalBytes is a long.
/// </summary>
internal readonly record struct UploadSessionFootprint(
    DateTimeOffset UpdatedAtUtc,
    UploadSessionState State,
    long PhysicalBytes,
    int OutputCount);

internal sealed record UploadSessionChunkRecord(
    string SessionId,
    int ChunkIndex,
    string BlobName,
    long SizeBytes,
    string ContentHash,
    DateTimeOffset UploadedAtUtc)
{
    /// <summary>The accepted size, under the name the integrity check reads.</summary>
    public long Size => SizeBytes;

    /// <summary>The accepted SHA-256 (hex), under the name the integrity check reads.</summary>
    public string Sha256 => ContentHash;
}
