using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;

// Members of the global Program that the upload-session helpers of
// Program.UploadSessionRows.cs and Program.VerifiedBlobDeletion.cs read.
internal partial class Program
{
    /// <summary>Adds two non-negative byte counts, capping at long.MaxValue instead of wrapping.</summary>
    private static long SaturatingAdd(long left, long right)
    {
        if (left < 0 || right < 0)
            throw new ArgumentOutOfRangeException(nameof(left), "Byte counts must be non-negative.");
        return left > long.MaxValue - right ? long.MaxValue : left + right;
    }

    /// <summary>
    /// Marks one staged blob's physical sidecar deleted in its own statement (the per-blob
    /// fallback of <see cref="MarkBlobsVerifiedDeletedAsync"/>); an earlier deletion time stays.
    /// </summary>
    private static async Task MarkStagedSidecarDeletedAsync(
        string dbPath, string blobName, CancellationToken cancellationToken)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "UPDATE staged_blob_physical_sidecars\nSET deleted_at_utc = COALESCE(deleted_at_utc, @now)\nWHERE blob_name = @blob_name;";
        cmd.AddParam("@blob_name", blobName);
        cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The finalization outputs recorded for a sync upload operation (its delete index): the
    /// owning session and the final and delta blob names; null when none were recorded.
    /// </summary>
    private static async Task<UploadSessionOutputs?> GetLoggableUploadOutputsAsync(
        string dbPath, string operationId, CancellationToken cancellationToken = default)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT session_id, final_blob_name, delta_blob_name\nFROM upload_session_finalization_outputs\nWHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id\nLIMIT 1;";
        cmd.AddParam("@operation_id", operationId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        var blobNames = new List<string>(2);
        for (var ordinal = 1; ordinal <= 2; ordinal++)
        {
            // Blank names cannot name a stored blob, and a delta equal to the final is one blob.
            if (!reader.IsDBNull(ordinal) && reader.GetString(ordinal) is { } name
                && !string.IsNullOrWhiteSpace(name) && !blobNames.Contains(name, StringComparer.Ordinal))
                blobNames.Add(name);
        }

        return new UploadSessionOutputs(reader.GetString(0), blobNames);
    }

    /// <summary>
    /// The delete index of <see cref="MeasureUploadSessionFootprintAsync"/>: the session that
    /// owns the operation's recorded outputs and their blob names, or null.
    /// </summary>
    private static async Task<(string, IReadOnlyList<string>)?> LoadUploadSessionDeleteIndexAsync(
        string dbPath, string operationId, CancellationToken cancellationToken)
        => await GetLoggableUploadOutputsAsync(dbPath, operationId, cancellationToken) is { } outputs
            ? (outputs.SessionId, outputs.BlobNames)
            : null;

    /// <summary>
    /// Footprint of a session as measured now, tagged with the row identity (updated time and
    /// state) it was read under; null when its operation's delete index belongs to another session.
    /// </summary>
    private static async Task<UploadSessionFootprint?> TryMeasureUploadSessionFootprintAsync(
        string dbPath, IBlobStorage blobStorage, UploadSessionRecord session)
        => await MeasureUploadSessionFootprintAsync(session, blobStorage, dbPath) is { } measured
            ? new UploadSessionFootprint(session.UpdatedAtUtc, session.State, measured.Item1, measured.Item2)
            : null;

    /// <summary>
    /// Ends an open upload session before a folder lifecycle operation takes its payload: it
    /// becomes aborted, so no later chunk or completion can publish into the folder. A session
    /// already completed or aborted is left as it is.
    /// </summary>
    private static async Task MarkAbandonedAsync(string dbPath, UploadSessionRecord session)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await using var cmd = db.CreateCommand();
        cmd.CommandText = """
UPDATE upload_sessions
SET state = 'aborted',
    updated_at_utc = @now,
    completed_at_utc = COALESCE(completed_at_utc, @now)
WHERE session_id = @session_id AND operation_id = @operation_id
  AND state = 'open';
""";
        cmd.AddParam("@session_id", session.SessionId);
        cmd.AddParam("@operation_id", session.OperationId);
        cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
}
