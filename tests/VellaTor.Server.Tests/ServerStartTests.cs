/*
 * Each test starts a server and checks what start leaves behind: the SQLite file and its migration
 * table, the readiness report, and answers from a few routes before any account exists.
 * BuiltMigrationVersions is found by reflection over the server assembly, so a new migration class
 * is expected in _schema_migrations without changing these tests. ReadVersionsAsync reads those
 * versions through the common DbCommand type for both SQLite and PostgreSQL. The PostgreSQL test
 * creates its own database, runs the server against it and drops it in finally.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace VellaTor.Server.Tests;

public sealed class ServerStartTests
{
    /// <summary>The versions of every migration class the server builds; the start must apply each.</summary>
    private static readonly int[] BuiltMigrationVersions = typeof(VellaTor.Server.Migrations.IMigration).Assembly
        .GetTypes()
        .Where(type => typeof(VellaTor.Server.Migrations.IMigration).IsAssignableFrom(type) && type is { IsInterface: false, IsAbstract: false })
        .Select(type => ((VellaTor.Server.Migrations.IMigration)Activator.CreateInstance(type)!).Version)
        .Distinct()
        .OrderBy(version => version)
        .ToArray();

    [Fact]
    public async Task Start_migrates_sqlite_under_the_storage_folder()
    {
        await using var server = await RunningServer.StartAsync();

        var dbPath = Path.Combine(server.StorageRoot, "meta.db");
        Assert.True(File.Exists(dbPath));
        // Pooling=False means disposing this connection really closes it rather than returning it
        // to a pool.
        await using var connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT version FROM _schema_migrations ORDER BY version;";
        // Assert.Equal on arrays compares element by element, so a missing, extra or out-of-order
        // version fails.
        Assert.Equal(BuiltMigrationVersions, await ReadVersionsAsync(command));
    }

    [Fact]
    public async Task Readiness_reports_ready_on_sqlite()
    {
        await using var server = await RunningServer.StartAsync();

        using var response = await server.Client.GetAsync("/health/ready");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("ready", body.RootElement.GetProperty("status").GetString());
        Assert.Equal("sqlite", body.RootElement.GetProperty("backend").GetString());
    }

    [Fact]
    public async Task Stats_need_the_operator_token()
    {
        await using var server = await RunningServer.StartAsync();

        // Sent with no operator token, so the expected answer is 401.
        using var response = await server.Client.GetAsync("/stats");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Device_challenge_issues_a_server_key_challenge()
    {
        await using var server = await RunningServer.StartAsync();

        using var response = await server.Client.PostAsJsonAsync("/auth/device-challenge", new { device_id = "laptop-1" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The challenge id must be exactly 32 lowercase hex characters, and its expiry must lie in
        // the future.
        Assert.Matches("^[0-9a-f]{32}$", body.RootElement.GetProperty("challengeId").GetString());
        Assert.False(string.IsNullOrWhiteSpace(body.RootElement.GetProperty("serverPublicKey").GetString()));
        Assert.True(DateTimeOffset.Parse(body.RootElement.GetProperty("expiresAtUtc").GetString()!) > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Device_challenge_refuses_an_invalid_device_id()
    {
        await using var server = await RunningServer.StartAsync();

        // The space and the '!' make this device id invalid.
        using var response = await server.Client.PostAsJsonAsync("/auth/device-challenge", new { device_id = "not valid!" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("invalid_device", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Runs only when VELLATOR_TEST_POSTGRES holds a connection string (.ci/run starts a local
    /// PostgreSQL 15 and sets it); the server then migrates that database instead of SQLite.
    /// </summary>
    [Fact]
    public async Task Start_migrates_postgresql_when_its_connection_string_is_set()
    {
        // Without the variable the test returns early and counts as passed.
        var connectionString = Environment.GetEnvironmentVariable("VELLATOR_TEST_POSTGRES");
        if (string.IsNullOrWhiteSpace(connectionString))
            return;

        // Twelve hex characters from a dashless GUID give a name of lowercase letters, digits and
        // underscores, so it can be written unquoted into the CREATE and DROP statements.
        var database = "vellator_test_" + Guid.NewGuid().ToString("N")[..12];
        await using (var admin = new NpgsqlConnection(connectionString))
        {
            await admin.OpenAsync();
            await using var create = admin.CreateCommand();
            create.CommandText = $"CREATE DATABASE {database};";
            await create.ExecuteNonQueryAsync();
        }

        // The same connection settings with only the database switched to the new one.
        var serverConnection = new NpgsqlConnectionStringBuilder(connectionString) { Database = database }.ConnectionString;
        try
        {
            // The server is disposed at the end of this block, before the migration table is read
            // directly.
            await using (var server = await RunningServer.StartAsync("--postgres", serverConnection))
            {
                // With --postgres no meta.db may appear under the storage root.
                Assert.False(File.Exists(Path.Combine(server.StorageRoot, "meta.db")));
                using var ready = await server.Client.GetAsync("/health/ready");
                Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
                Assert.Contains("\"backend\":\"postgres\"", await ready.Content.ReadAsStringAsync());
            }

            await using var connection = new NpgsqlConnection(serverConnection);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT version FROM _schema_migrations ORDER BY version;";
            Assert.Equal(BuiltMigrationVersions, await ReadVersionsAsync(command));
        }
        finally
        {
            // Clearing the pools closes idle connections to the test database, and WITH (FORCE)
            // ends any remaining sessions so the DROP can proceed.
            NpgsqlConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(connectionString);
            await admin.OpenAsync();
            await using var drop = admin.CreateCommand();
            drop.CommandText = $"DROP DATABASE IF EXISTS {database} WITH (FORCE);";
            await drop.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Convert.ToInt32 accepts whichever integer type the provider returns, such as Int64 from
    /// SQLite.
    /// </summary>
    private static async Task<int[]> ReadVersionsAsync(System.Data.Common.DbCommand command)
    {
        var versions = new List<int>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            versions.Add(Convert.ToInt32(reader.GetValue(0)));
        return versions.ToArray();
    }
}
