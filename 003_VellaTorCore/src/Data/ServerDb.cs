using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace VellaTor.Core.Data;

/// <summary>
/// Connections to the relay's metadata database. SQLite (one file per database path) is the
/// default; when a PostgreSQL connection string is configured (<see cref="Configure"/> or the
/// <see cref="PostgresConnectionStringVariable"/> environment variable) every database path maps
/// to that PostgreSQL database instead. Connections are returned closed; callers open them.
/// The tables themselves come from the relay's migrations; this class owns only the small
/// <c>server_meta</c> key/value table that records the schema version.
/// </summary>
public static class ServerDb
{
    public const string PostgresConnectionStringVariable = "VELLATOR_POSTGRES_CONNECTION_STRING";

    /// <summary>Provider name of the PostgreSQL backend, as passed to the repair commands.</summary>
    public const string ProviderPostgres = "postgres";

    /// <summary>Highest migration of the relay (VellaTor.Server.Migrations); raise both together.</summary>
    public const int CurrentSchemaVersion = 163;
    public const string CurrentSchemaMigration = "Migration163_ManualTransferBatchCreateColumns";

    public const string SchemaVersionKey = "schema_version";
    public const string SchemaMigrationKey = "schema_migration";

    /// <summary>
    /// Message of the collision raised when PostgreSQL's deferred relative-path mutation barrier
    /// rejects a commit; the upload path probes for a redirect when it sees it.
    /// </summary>
    public const string PostgresRelativePathMutationBarrierProtocolViolation =
        "file_records_relative_path_mutation_barrier_protocol_violation";

    private const string MetaTable = "server_meta";
    private const string ProbedEventsTable = "change_events";

    private static readonly object Gate = new();
    private static string? _postgresConnectionString;
    private static NpgsqlDataSource? _postgres;
    private static bool _environmentRead;

    /// <summary>The backend every <see cref="Create"/> call talks to.</summary>
    public static DbBackend Backend
    {
        get
        {
            lock (Gate)
            {
                ReadEnvironment();
                return _postgresConnectionString is null ? DbBackend.Sqlite : DbBackend.Postgres;
            }
        }
    }

    /// <summary>
    /// Selects PostgreSQL (a non-blank connection string) or SQLite (null or blank) for the rest of
    /// the process.
    /// </summary>
    public static void Configure(string? postgresConnectionString)
    {
        NpgsqlDataSource? previous;
        lock (Gate)
        {
            _environmentRead = true;
            previous = _postgres;
            _postgres = null;
            _postgresConnectionString = string.IsNullOrWhiteSpace(postgresConnectionString)
                ? null
                : postgresConnectionString.Trim();
        }
        previous?.Dispose();
    }

    /// <summary>A new, closed connection to the database at <paramref name="dbPath"/> (or to PostgreSQL).</summary>
    public static DbConnection Create(string dbPath) => Create(dbPath, migrations: false);

    /// <summary>Like <see cref="Create"/>, with the long busy timeout migrations need.</summary>
    public static DbConnection CreateForMigrations(string dbPath) => Create(dbPath, migrations: true);

    /// <summary>
    /// A command whose <see cref="DbCommand.ExecuteScalar"/> returns a <see cref="List{T}"/> of three
    /// values: the stored schema version (or null), 1 when the meta table exists (else 0), and 1 when
    /// the change-events table exists (else 0). It works on an empty database.
    /// </summary>
    public static DbCommand SchemaProbeCommand(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return new SchemaProbe(connection);
    }

    /// <summary>Reads an integer out of a probed value; null, DBNull and non-numbers give null.</summary>
    public static int? GetNullableIntValue(object? value) => value switch
    {
        null or DBNull => null,
        int number => number,
        long number when number is >= int.MinValue and <= int.MaxValue => (int)number,
        short number => number,
        byte number => number,
        decimal number when number is >= int.MinValue and <= int.MaxValue => (int)number,
        bool flag => flag ? 1 : 0,
        string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => null,
    };

    /// <summary>Writes one <c>server_meta</c> key, creating the table first when needed.</summary>
    public static void UpsertMeta(DbConnection connection, string key, string value, string updatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(connection);
        EnsureMetaTable(connection);
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO " + MetaTable + " (key, value, updated_at_utc) VALUES (@key, @value, @updated_at_utc)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;";
        command.AddParam("@key", key);
        command.AddParam("@value", value);
        command.AddParam("@updated_at_utc", updatedAtUtc);
        command.ExecuteNonQuery();
    }

    /// <summary>A command over SQL given as lines, with the timeout of <paramref name="profile"/>.</summary>
    public static DbCommand CreateCommand(DbConnection connection, IEnumerable<string> sqlLines, ServerDbCommandProfile profile)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(sqlLines);
        var command = connection.CreateCommand();
        command.CommandText = string.Join("\n", sqlLines);
        command.CommandTimeout = profile switch
        {
            ServerDbCommandProfile.PointLookup => 5,
            ServerDbCommandProfile.Bulk => 600,
            _ => 30,
        };
        return command;
    }

    /// <summary>Adds a parameter named <paramref name="name"/>; the "@" prefix is added when missing.</summary>
    public static DbParameter AddParameter(DbCommand command, string name, object? value) =>
        command.AddParam(name.StartsWith('@') ? name : "@" + name, value);

    private static DbConnection Create(string dbPath, bool migrations)
    {
        NpgsqlDataSource? postgres;
        lock (Gate)
        {
            ReadEnvironment();
            if (_postgresConnectionString is not null)
                _postgres ??= NpgsqlDataSource.Create(_postgresConnectionString);
            postgres = _postgres;
        }
        if (postgres is not null) return postgres.CreateConnection();

        if (string.IsNullOrWhiteSpace(dbPath))
            throw new ArgumentException("A server database path is required for SQLite.", nameof(dbPath));
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            ForeignKeys = true,
            Pooling = true,
            // Seconds a statement waits on a locked database before SQLITE_BUSY.
            DefaultTimeout = migrations ? 300 : 30,
        };
        return new SqliteConnection(builder.ToString());
    }

    private static void ReadEnvironment()
    {
        if (_environmentRead) return;
        _environmentRead = true;
        var configured = Environment.GetEnvironmentVariable(PostgresConnectionStringVariable);
        _postgresConnectionString = string.IsNullOrWhiteSpace(configured) ? null : configured.Trim();
    }

    private static void EnsureMetaTable(DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS " + MetaTable + " (\n" +
            "    key TEXT PRIMARY KEY,\n" +
            "    value TEXT NOT NULL,\n" +
            "    updated_at_utc TEXT NOT NULL\n" +
            ");";
        command.ExecuteNonQuery();
    }

    /// <summary>The three-value schema probe behind <see cref="SchemaProbeCommand"/>.</summary>
    private sealed class SchemaProbe : DbCommand
    {
        private readonly DbConnection _connection;
        // A provider command lends its (unused) parameter list, so the probe behaves like any command.
        private readonly DbCommand _parameters;
        private DbTransaction? _transaction;
        private volatile DbCommand? _running;

        public SchemaProbe(DbConnection connection)
        {
            _connection = connection;
            _parameters = connection.CreateCommand();
            CommandText = "schema probe: " + MetaTable + "." + SchemaVersionKey + ", " + MetaTable + ", " + ProbedEventsTable;
        }

        [AllowNull]
        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection? DbConnection
        {
            get => _connection;
            set => throw new NotSupportedException("The schema probe is bound to its connection.");
        }

        protected override DbParameterCollection DbParameterCollection => _parameters.Parameters;

        protected override DbTransaction? DbTransaction
        {
            get => _transaction;
            set => _transaction = value;
        }

        public override object ExecuteScalar()
        {
            var metaExists = TableExists(MetaTable);
            var eventsExist = TableExists(ProbedEventsTable);
            object? version = null;
            if (metaExists)
            {
                using var read = _connection.CreateCommand();
                read.CommandText = "SELECT value FROM " + MetaTable + " WHERE key = @key LIMIT 1;";
                read.AddParam("@key", SchemaVersionKey);
                version = Run(read);
            }
            return new List<object?> { version, metaExists ? 1 : 0, eventsExist ? 1 : 0 };
        }

        private bool TableExists(string table)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = _connection is SqliteConnection
                ? "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1;"
                : "SELECT 1 WHERE to_regclass(@name) IS NOT NULL;";
            command.AddParam("@name", table);
            return Run(command) is not null;
        }

        private object? Run(DbCommand command)
        {
            command.Transaction = _transaction;
            command.CommandTimeout = CommandTimeout;
            _running = command;
            try { return command.ExecuteScalar(); }
            finally { _running = null; }
        }

        public override int ExecuteNonQuery()
        {
            ExecuteScalar();
            return -1;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var row = (List<object?>)ExecuteScalar();
            var table = new DataTable();
            table.Columns.Add("schema_version", typeof(object));
            table.Columns.Add("meta_exists", typeof(int));
            table.Columns.Add("events_exist", typeof(int));
            table.Rows.Add(row[0] ?? DBNull.Value, row[1], row[2]);
            return table.CreateDataReader();
        }

        public override void Cancel() => _running?.Cancel();

        public override void Prepare()
        {
            // The probe's statements are built per step; preparing checks only that they can run.
            if (_connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The schema probe needs an open connection.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _parameters.Dispose();
            base.Dispose(disposing);
        }

        protected override DbParameter CreateDbParameter() => _parameters.CreateParameter();
    }
}
