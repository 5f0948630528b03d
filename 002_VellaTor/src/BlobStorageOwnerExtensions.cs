using VellaTor.Core.Storage;

/// <summary>
/// Lookups of blobs kept per owner by content hash. Such a blob is named
/// <c>&lt;ownerUserId&gt;/&lt;blobHash&gt;</c> in the store (the only form the staged repair draft
/// in Program.SessionRefresh names them by; no other code writes that layout yet).
/// </summary>
internal static class BlobStorageOwnerExtensions
{
    /// <summary>Whether the store holds the owner's blob with this content hash.</summary>
    internal static Task<bool> ExistsAsync(
        this IBlobStorage storage,
        string ownerUserId,
        string blobHash,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerUserId);
        ArgumentException.ThrowIfNullOrWhiteSpace(blobHash);
        return storage.ExistsAsync(ownerUserId + "/" + blobHash, cancellationToken);
    }
}
