using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Reads one page of the change feed (GET /api/changes): the change_events rows after a cursor,
/// in event order, of one folder (or of every folder for an empty folder id, which only the
/// operator token reaches). Within a page only the last event of a path (compared without case)
/// is kept, since it supersedes the earlier ones; the cursor still moves past every row read.
/// </summary>
internal static class ChangeFeedQuery
{
    /// <summary>
    /// The events to hand out, the cursor to continue from, how many rows were read, and whether
    /// any event was dropped because a later one of the same path stood in the page.
    /// </summary>
    internal sealed record Page(List<ChangeEventRecord> Events, long NextCursor, long RowsExamined, bool Coalesced);

    internal static async Task<Page> LoadCoalescedPageAsync(
        DbConnection connection,
        long since,
        int limit,
        string? folderId,
        CancellationToken cancellationToken)
    {
        var wholeFeed = string.IsNullOrWhiteSpace(folderId);
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT event_id, record_id, relative_path, version, operation, is_deleted,
    renamed_to_relative_path, content_hash, size_bytes, upload_operation_id, created_at_utc, folder_id,
    logical_size_bytes, logical_content_hash, wire_size_bytes, wire_content_hash
FROM change_events
WHERE event_id > @since" + (wholeFeed ? string.Empty : " AND folder_id = @folder_id") + @"
ORDER BY event_id
LIMIT @limit;";
        command.AddParam("@since", since);
        command.AddParam("@limit", Math.Max(1, limit));
        if (!wholeFeed)
            command.AddParam("@folder_id", folderId!.Trim());

        var rows = new List<ChangeEventRecord>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(Read(reader));
        }

        var lastOfPath = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
            lastOfPath[row.RelativePath] = row.EventId;
        var events = rows.Where(row => lastOfPath[row.RelativePath] == row.EventId).ToList();
        var nextCursor = rows.Count == 0 ? since : rows[^1].EventId;
        return new Page(events, nextCursor, rows.Count, events.Count < rows.Count);
    }

    private static ChangeEventRecord Read(DbDataReader reader) => new(
        reader.GetI64(0),
        reader.GetString(1),
        reader.GetString(2),
        reader.GetI32(3),
        ParseOperation(reader.GetString(4)),
        reader.GetI64(5) != 0,
        reader.IsDBNull(6) ? null : reader.GetString(6),
        reader.IsDBNull(7) ? null : reader.GetString(7),
        reader.GetI64(8),
        reader.IsDBNull(9) ? null : reader.GetString(9),
        DateTimeOffset.Parse(reader.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
        reader.GetString(11),
        reader.IsDBNull(12) ? null : reader.GetI64(12),
        reader.IsDBNull(13) ? null : reader.GetString(13),
        reader.IsDBNull(14) ? null : reader.GetI64(14),
        reader.IsDBNull(15) ? null : reader.GetString(15));

    /// <summary>
    /// The stored operation name ("upsert", "rename_resolution", ...) as its enum member; the
    /// names are stored lower case, with an underscore only in rename_resolution.
    /// </summary>
    internal static ChangeOperationType ParseOperation(string stored) =>
        Enum.TryParse<ChangeOperationType>(stored.Replace("_", string.Empty), ignoreCase: true, out var operation)
            ? operation
            : ChangeOperationType.Upsert;
}
