namespace VellaTor.Core.Storage;

/// <summary>
/// Reads a bounded byte range of a stored blob.
/// </summary>
public interface IBlobRangeReader
{
    /// <summary>
    /// Takes an offset plus a length, not start and end positions. An offset of 100 with a length
    /// of 50 covers bytes 100 through 149.
    /// </summary>
    Task<Stream> OpenReadRangeAsync(
        string blobName,
        long offset,
        long length,
        CancellationToken cancellationToken = default);
}
