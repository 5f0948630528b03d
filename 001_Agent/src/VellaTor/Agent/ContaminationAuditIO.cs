using Microsoft.Data.Sqlite;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Disk reading for <see cref="ContaminationAudit"/>, kept separate so the audit itself
/// stays a pure data-in/data-out function that tests exercise without touching the
/// filesystem. Everything here is strictly read-only: no creation, no writes, no
/// migration — including opening the state database, which uses
/// <see cref="SqliteOpenMode.ReadOnly"/> precisely because a plain
/// <c>Data Source=...</c> connection would create an empty database file where none
/// exists, and auditing must never call anything into existence.
/// </summary>
internal static class ContaminationAuditIO
{
    /// <summary>
    /// Reads a root's device id from <c>.vellator/state/device-id</c>. Returns null
    /// when absent or unreadable rather than failing the audit.
    /// </summary>
    public static string? TryReadDeviceId(string root)
    {
        var idPath = Path.Combine(root, ".vellator", "state", "device-id");
        try
        {
            // Trimmed so a trailing newline in the file does not become part of the id; an empty
            // file yields an empty string, not null.
            return File.Exists(idPath) ? File.ReadAllText(idPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the relative paths recorded in a root's local-state database, or null when
    /// none exists or it cannot be read — both of which the auditor reports as
    /// "not audited" rather than guessing. Opens read-only so an absent database is
    /// never created as a side effect of looking.
    /// </summary>
    public static IReadOnlyList<string>? TryReadLocalStateRelativePaths(string root)
    {
        var databasePath = Path.Combine(root, ".vellator", "state", "local-state.db");
        // Checked first so a missing database is reported as not audited without attempting a
        // connection.
        if (!File.Exists(databasePath))
        {
            return null;
        }

        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT relative_path FROM file_state";
            using var reader = command.ExecuteReader();
            var paths = new List<string>();
            while (reader.Read())
            {
                paths.Add(reader.GetString(0));
            }

            return paths;
        }
        catch (SqliteException error)
        {
            Console.Error.WriteLine(
                $"[sync][CONTAMINATION-AUDIT] could not read local-state.db at " +
                $"{LogValue.Escape(databasePath)} ({error.SqliteErrorCode}); " +
                "reporting this root as not audited rather than guessing.");
            return null;
        }
    }
}
