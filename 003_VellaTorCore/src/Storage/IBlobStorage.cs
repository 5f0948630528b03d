/*
 * Contract for named blob storage: write, read, inspect, delete, list and total up objects, and
 * optionally hand out time-limited download URLs. Two members have default bodies. The prehashed
 * upload ignores the supplied length and hash and delegates to PutAsync. The absolute-expiry URL
 * method yields null. An implementation that does not override them therefore falls back to a
 * plain upload and to having no direct download link.
 */
namespace VellaTor.Core.Storage;

public interface IBlobStorage
{
    Task PutAsync(string blobName, Stream content, CancellationToken cancellationToken = default);

    Task<Stream> OpenReadAsync(string blobName, CancellationToken cancellationToken = default);

    Task<BlobObjectDescriptor?> GetDescriptorAsync(string blobName, CancellationToken cancellationToken = default);

    Task DeleteIfExistsAsync(string blobName, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default);

    Task<Uri?> GetPresignedDownloadUrlAsync(
        string blobName,
        TimeSpan expiry,
        string? downloadFileName = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BlobObjectDescriptor>> ListAsync(string? prefix = null, CancellationToken cancellationToken = default);

    Task<BlobStorageStats> GetStatsAsync(string? prefix = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upload a source whose length and SHA-256 are already known to the caller.
    /// </summary>
    Task PutPrehashedAsync(
        string blobName,
        Stream content,
        long contentLength,
        string sha256HexLower,
        CancellationToken cancellationToken = default)
        => PutAsync(blobName, content, cancellationToken);

    Task<Uri?> GetPresignedDownloadUrlUntilAsync(
        string blobName,
        DateTimeOffset expiresAtUtc,
        string? downloadFileName = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is still checked before the null result, so a cancelled token throws
        // instead of returning null.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<Uri?>(null);
    }
}
