/*
 * Holds SQL over change_events for rename hints. One query checks whether a specific rename hint
 * is still the newest event for its path. The other lists every folder path whose newest event
 * carries a rename target.
 */
#nullable enable
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;

namespace VellaTor.Server;
internal static class RenameHintReplayQuery
{
    /// <summary>
    /// Source and destination paths must match byte for byte. The NOT EXISTS check treats paths
    /// differing only in case as the same path, so a later event under any casing cancels the hint.
    /// </summary>
    internal const string Sql = "SELECT 1\nFROM change_events\nWHERE folder_id = @folder_id\n  AND relative_path = @source_relative_path COLLATE BINARY\n  AND version = @source_version\n  AND operation IN ('upsert', 'rename_resolution')\n  AND is_deleted = 0\n  AND renamed_to_relative_path = @destination_relative_path COLLATE BINARY\n  AND NOT EXISTS (\n      SELECT 1 FROM change_events later\n      WHERE later.folder_id = change_events.folder_id\n        AND later.relative_path = change_events.relative_path COLLATE NOCASE\n        AND later.event_id > change_events.event_id\n  )\nLIMIT 1;";

    internal const string ActiveHintsSql = "SELECT ce.relative_path, ce.renamed_to_relative_path, ce.version\nFROM change_events ce\nWHERE ce.folder_id = @folder_id\n  AND ce.event_id IN (\n      SELECT MAX(event_id)\n      FROM change_events\n      WHERE folder_id = @folder_id\n      GROUP BY relative_path COLLATE NOCASE\n  )\n  AND ce.operation IN ('upsert', 'rename_resolution')\n  AND ce.is_deleted = 0\n  AND ce.renamed_to_relative_path IS NOT NULL\n  AND trim(ce.renamed_to_relative_path) <> '';";

    /// <summary>
    /// Only Sql is rewritten: Postgres gets COLLATE "C" for exact byte-order comparison in place of
    /// BINARY, and every other backend receives Sql unchanged.
    /// </summary>
    internal static string ForBackend(DbBackend backend)
        => backend == DbBackend.Postgres
            ? Sql.Replace("COLLATE BINARY", "COLLATE \"C\"", StringComparison.Ordinal)
            : Sql;
}
