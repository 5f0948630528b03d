using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Core.Sync;

public static class RenameResponseCommitPolicy
{
    /// <summary>
    /// A response must carry a positive folder version before the desired
    /// source is removed. A missing or malformed version is therefore a
    /// read failure, not permission to delete on a downgraded server.
    /// </summary>
    public static bool TryGetCommittedVersion(int? responseVersion, out int committedVersion)
    {
        // A null, zero or negative version gives 0 and false, so the source must stay.
        committedVersion = responseVersion ?? 0;
        return committedVersion > 0;
    }

    /// <summary>
    /// No result gives UploadFallback. Success with a version commits. A version without success,
    /// or a failure other than source-missing, is Failure. Success without a version, or
    /// source-missing without a version, falls back to upload.
    /// </summary>
    public static RenameAcknowledgementDisposition ClassifyBatchAcknowledgement(
        bool resultPresent,
        bool operationSucceeded,
        string? status,
        int? responseVersion,
        out int committedVersion)
    {
        if (!resultPresent)
        {
            committedVersion = 0;
            return RenameAcknowledgementDisposition.UploadFallback;
        }

        var hasCommittedVersion = TryGetCommittedVersion(
            responseVersion,
            out committedVersion);
        if (operationSucceeded && hasCommittedVersion)
        {
            return RenameAcknowledgementDisposition.Commit;
        }

        // A version on a failed operation is never treated as a commit.
        if (hasCommittedVersion ||
            (!operationSucceeded && !IsSourceMissingStatus(status)))
        {
            return RenameAcknowledgementDisposition.Failure;
        }

        return RenameAcknowledgementDisposition.UploadFallback;
    }

    /// <summary>
    /// Decode only a response Content-Type already accepted by the caller.
    /// A body that opens as JSON but violates the destination DTO is a
    /// contract failure, never permission for upload-then-delete.
    /// </summary>
    public static async Task<T?> TryReadAcknowledgementAsync<T>(
        HttpContent content,
        CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            return await content.ReadFromJsonAsync<T>(cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Case is ignored, and a null status never counts as source-missing.
    /// </summary>
    private static bool IsSourceMissingStatus(string? status) =>
        string.Equals(status, "source_not_found", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "legacy_rename_source_missing", StringComparison.OrdinalIgnoreCase);
}
