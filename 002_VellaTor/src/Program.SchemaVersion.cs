using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

internal partial class Program
{
    /// <summary>
    /// The step the SQLite file's legacy schema steps have reached, kept in the file's
    /// <c>user_version</c> header (0 for a new file). These steps exist only for SQLite.
    /// </summary>
    internal static async Task<int> GetSchemaVersionAsync(DbConnection connection)
    {
        RequireSqlite(connection);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(await command.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    }

    internal static async Task SetSchemaVersionAsync(DbConnection connection, int version)
    {
        RequireSqlite(connection);
        ArgumentOutOfRangeException.ThrowIfNegative(version);
        await using var command = connection.CreateCommand();
        // PRAGMA takes no parameters; the value is an integer formatted here, never text.
        command.CommandText = "PRAGMA user_version = " + version.ToString(CultureInfo.InvariantCulture) + ";";
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the named index when it is missing. Table, index and column names come from the
    /// schema steps' own constants, never from a request.
    /// </summary>
    internal static async Task EnsureIndexAsync(DbConnection connection, string table, string indexName, string columns)
    {
        foreach (var identifier in new[] { table, indexName })
        {
            if (string.IsNullOrEmpty(identifier) || !identifier.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
                throw new ArgumentException($"'{identifier}' is not a plain SQL identifier.");
        }
        if (string.IsNullOrWhiteSpace(columns) || !columns.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or ',' or ' '))
            throw new ArgumentException($"'{columns}' is not a plain column list.");

        await using var command = connection.CreateCommand();
        command.CommandText = $"CREATE INDEX IF NOT EXISTS {indexName} ON {table}({columns});";
        await command.ExecuteNonQueryAsync();
    }

    private static void RequireSqlite(DbConnection connection)
    {
        if (connection is not SqliteConnection)
            throw new InvalidOperationException("The legacy schema steps run on SQLite only.");
    }
}
