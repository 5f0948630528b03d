/*
 * Runs two read-only lookups against the metadata database, each opening its own connection and
 * reading the first row of one parameterized query. The share download lookup turns a missing
 * hash, database, table, row or unparseable timestamp into null, and exceptions inside its try
 * block are logged and also turned into null. The finalization lookup has no such guards, so its
 * errors and cancellation reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using Serilog;

internal partial class Program
{
    // Latest recorded download of a share link from the given hashed client
    // address, or null when there is none or the lookup fails.
    private static async Task<DateTimeOffset?> GetLastShareDownloadAtAsync(
        string dbPath,
        string shareLinkId,
        string ipHash)
    {
        if (string.IsNullOrEmpty(ipHash)) return null;
        if (!MetadataDbExists(dbPath)) return null;
        try
        {
            await using var db = ServerDb.Create(dbPath);
            await db.OpenAsync();
            // A database without the share_events table gives null here instead of a query error.
            if (!await TableExistsAsync(db, "share_events")) return null;

            var cmd = db.CreateCommand();
            // The ordering is on stored at_utc values, so the newest-first row depends on those
            // values sorting in time order.
            cmd.CommandText = "SELECT at_utc\nFROM share_events\nWHERE share_link_id = @share_link_id AND type = 'downloaded' AND ip_hash = @ip_hash\nORDER BY at_utc DESC\nLIMIT 1;";
            cmd.AddParam("@share_link_id", shareLinkId);
            cmd.AddParam("@ip_hash", ipHash);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync() || reader.IsDBNull(0)) return null;
            // RoundtripKind keeps any offset or UTC marker from the stored text, and text that
            // fails to parse gives null instead of throwing.
            return DateTimeOffset.TryParse(
                    reader.GetString(0),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var at)
                ? at
                : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Share download grant lookup failed for {LinkId}", shareLinkId);
            return null;
        }
    }

    // Session id and the non-empty final/delta blob names recorded for a
    // finalized upload session operation, or null when none is stored.
    private static async Task<(string SessionId, List<string> BlobNames)?> GetUploadSessionFinalizationOutputsAsync(
        string dbPath,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT session_id, final_blob_name, delta_blob_name\nFROM upload_session_finalization_outputs\nWHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;";
        cmd.AddParam("@operation_id", operationId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // No row gives null, while a row with both names blank gives an empty list.
        if (!await reader.ReadAsync(cancellationToken)) return null;

        var blobNames = new List<string>();
        // Null or whitespace-only names are skipped, so the list holds zero, one or two names,
        // with the final name before the delta name.
        if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
        {
            blobNames.Add(reader.GetString(1));
        }
        if (!reader.IsDBNull(2) && !string.IsNullOrWhiteSpace(reader.GetString(2)))
        {
            blobNames.Add(reader.GetString(2));
        }
        return (reader.GetString(0), blobNames);
    }
}
