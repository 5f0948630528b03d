using Serilog;
using VellaTor.Core.Storage;

internal partial class Program
{
    /// <summary>
    /// Deletes <paramref name="blobName"/> (absent counts as deleted), trying up to
    /// <paramref name="maxAttempts"/> times with a short growing pause between failures. A delete
    /// that still fails is logged, not thrown: callers re-check existence afterwards and keep the
    /// blob counted (and its row or hold alive) for a later sweep.
    /// </summary>
    internal static async Task DeleteBlobWithRetriesAsync(IBlobStorage blobStorage, string blobName, int maxAttempts = 3)
    {
        var attempts = Math.Max(1, maxAttempts);
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                await blobStorage.DeleteIfExistsAsync(blobName, CancellationToken.None);
                return;
            }
            catch (Exception ex) when (attempt < attempts)
            {
                Log.Debug(ex, "Blob delete attempt {Attempt}/{Attempts} failed blob={BlobName}", attempt, attempts, blobName);
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Blob delete failed after {Attempts} attempts blob={BlobName}", attempts, blobName);
            }
        }
    }

    /// <inheritdoc cref="DeleteBlobWithRetriesAsync"/>
    internal static Task DeleteWithRetryAsync(IBlobStorage blobStorage, string blobName, int maxAttempts) =>
        DeleteBlobWithRetriesAsync(blobStorage, blobName, maxAttempts);

    /// <inheritdoc cref="DeleteBlobWithRetriesAsync"/>
    internal static Task DeleteBlobWithRetryAsync(IBlobStorage blobStorage, string blobName) =>
        DeleteBlobWithRetriesAsync(blobStorage, blobName);

    /// <summary>
    /// Deletes a stored payload blob. A failed delete is logged rather than thrown, so callers
    /// confirm with an existence check before dropping the metadata that references it.
    /// </summary>
    internal static Task DeleteStoredFileAsync(IBlobStorage blobStorage, string blobName) =>
        DeleteBlobWithRetriesAsync(blobStorage, blobName);

    /// <summary>Whether the file record belongs to the folder (folder ids compare exactly).</summary>
    internal static bool IsRecordInFolder(FileRecord record, string folderId) =>
        string.Equals(record.FolderId, folderId, StringComparison.Ordinal);
}
