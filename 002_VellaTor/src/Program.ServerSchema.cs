using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// True once the metadata database exists and carries the server schema (its sync change-events
    /// table). Read paths that can run before the first migration (metrics, health, sweeps) use it
    /// to answer "nothing yet" instead of failing on a missing table. A SQLite file that does not
    /// exist is never created by this check.
    /// </summary>
    internal static bool HasServerSchema(string dbPath)
    {
        if (ServerDb.Backend == DbBackend.Sqlite && (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath)))
            return false;

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var command = ServerDb.SchemaProbeCommand(connection);
        var probe = command.ExecuteScalar() as List<object?>;
        return (ServerDb.GetNullableIntValue(probe?.ElementAtOrDefault(2)) ?? 0) > 0;
    }

    /// <summary>
    /// True when the metadata database is there to read: always on PostgreSQL (the server owns no
    /// file there), on SQLite when the file exists. Read paths check this before opening, so a
    /// probe never creates an empty database file.
    /// </summary>
    internal static bool MetadataDbExists(string dbPath) =>
        ServerDb.Backend == DbBackend.Postgres || (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath));

    /// <summary>The same check as <see cref="MetadataDbExists"/>, under the name other readers use.</summary>
    internal static bool DatabaseFileExists(string dbPath) => MetadataDbExists(dbPath);
}
