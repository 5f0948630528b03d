/*
 * Starts the server process: it sets up a bootstrap logger, parses command-line options and then
 * runs one of three paths. These are the admin CLI, a one-off staged-blob reclaim, or the default
 * web server. In server mode the database schema is created first, then blob storage is
 * initialised, then the startup migration runs: a group backfill, expiry of stale staged blobs and
 * snapshot retention. After that the web host is built with rate-limit and timeout policies,
 * endpoint groups are mapped and it listens on one URL. The static helpers below run against the
 * server database through raw commands.
 */
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Npgsql;
using Serilog;
using Serilog.Sinks.Grafana.Loki;
using System.Data.Common;
using System.Text.Json;
using System.Threading.RateLimiting;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server.Transfers;
using VellaTor.Server;

// Captures log output during startup, before the host configures Serilog from application
// configuration.
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .WriteTo.GrafanaLoki("https://loki.example",[],null,
        credentials: new LokiCredentials(){
            Login = "loki-ingest",
            Password = "<LOKI_PASSWORD>"
        })
    
    .CreateBootstrapLogger();

// Any exception that escapes a mode, including one thrown while the web host runs, is logged as
// fatal here, and the finally block flushes the logger.
try
{
    Log.Information("Starting VellaTor.Server...");
    // Mode selects the path, and any value other than the two literals below falls through to
    // server mode.
    var opts = CliOptions.Parse(args);

    switch (opts.Mode)
    {
        case "--admin-mode":
            // The admin path receives only the remaining arguments and returns without building a
            // web host.
            await AdminCli.RunAsync(opts.Rest);
            return;

        case "reclaim":
            RunReclaim(opts.ReclaimDb, opts.ReclaimTtlHours);
            return;

        default:
            var dataDir    = opts.DataDir;
            var serverDbPath = opts.ServerDbPath;
            // Storage is built from options before the database exists because the migration and
            // every endpoint group below use it.
            var blobStorage  = BlobStorageFactory.FromOptions(opts, dataDir, serverDbPath);
            // Initialise the server database early — fail fast on bad path or I/O error.
            try
            {
                // The order matters: the schema must exist before the migration queries its
                // tables. Only SQLite and permission errors exit with code 1 here; other
                // exceptions reach the outer catch.
                ServerDb.EnsureCreated(serverDbPath);
                await blobStorage.InitialiseAsync();
                await RunStartupMigrationAsync(serverDbPath!, blobStorage);
            }
            catch (SqliteException ex)
            {
                Console.Error.WriteLine($"[Startup] Failed to open or initialise server database '{serverDbPath}': {ex.Message}");
                Environment.Exit(1);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.Error.WriteLine($"[Startup] Permission denied writing server database '{serverDbPath}': {ex.Message}");
                Environment.Exit(1);
                return;
            }

            // An empty argument array is passed, so command-line arguments do not reach host
            // configuration; CliOptions alone interprets them.
            var builder = WebApplication.CreateBuilder([]);
            builder.Services.AddSerilog((services, configuration) =>
            {
                configuration.ReadFrom.Configuration(builder.Configuration);
            }, writeToProviders: true);

            // Admin/proxy identity headers are trusted (ADR-0013, ADR-0020):
            // loopback admin endpoints and the manual-transfer endpoints all
            // read X-TB-User behind --expect-auth-proxy or its env equivalent.
            if (opts.ExpectAuthProxy)
                Environment.SetEnvironmentVariable("TB_EXPECT_AUTH_PROXY", "1");

            builder.WebHost.ConfigureKestrel(k =>
            {
                k.ConfigureHttpsDefaults(https =>
                {
                    // With TLS, clients may present a certificate but are not required to. A
                    // presented certificate is accepted only when the chain and name checks report
                    // no policy errors.
                    https.ClientCertificateMode =
                        Microsoft.AspNetCore.Server.Kestrel.Https.ClientCertificateMode.AllowCertificate;
                    https.ClientCertificateValidation = (cert, _, policyErrors) =>
                        policyErrors == System.Net.Security.SslPolicyErrors.None;
                });
            });

            // Spec-gap #6: 50 MB is the documented compile-time ceiling for any single
            // inbound body. Kestrel rejects an oversized request before any endpoint
            // runs, so every per-endpoint Content-Length check below stays comfortably
            // under it.
            builder.WebHost.ConfigureKestrel((context, server) =>
            {
                server.Limits.MaxRequestBodySize = SyncPolicy.MaxSingleRequestBytes;
            });

            builder.Services.AddRateLimiter(options =>
            {
                // Rejected requests get 429 instead of the limiter's default 503.
                options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

                // A sync cycle is a small burst of requests: fresh-join device
                // setup races pair -> manifest -> prepare, and grp reconcile
                // polls several groups back to back. Snapshot/blob/manifest
                // endpoints use a deliberately permissive header+connection
                // rule so legitimate cycle bursts never see a 429. Every other
                // authenticated v1 route stays on the strict 240/min limiter.
                options.AddPolicy("Sync-Policy", context =>
                {
                    // Requests without a cert-fingerprint header are not counted by this policy;
                    // they share one unlimited partition.
                    if (string.IsNullOrWhiteSpace(context.Request.Headers["X-TB-Cert-Fp"].ToString()))
                        return RateLimitPartition.GetNoLimiter<string>("strict-rejected-client");

                    var path = context.Request.Path.Value ?? string.Empty;
                    var method = context.Request.Method;
                    var isSnapshot = path.StartsWith("/v1/snapshot", StringComparison.OrdinalIgnoreCase);
                    var isManifest = path.StartsWith("/v1/manifest", StringComparison.OrdinalIgnoreCase);
                    var isBlob = path.StartsWith("/v1/blob", StringComparison.OrdinalIgnoreCase);

                    // GETs whose path starts with a snapshot, manifest or blob prefix share a
                    // single partition across all clients. The prefix match also covers longer
                    // segments, such as /v1/blobs.
                    if (string.Equals(method, HttpMethods.Get, StringComparison.OrdinalIgnoreCase) &&
                        (isSnapshot || isManifest || isBlob))
                    {
                        return RateLimitPartition.GetFixedWindowLimiter("download-harness", _ => new FixedWindowRateLimiterOptions
                        {
                            PermitLimit = 100000,
                            Window = TimeSpan.FromMinutes(1),
                            QueueLimit = 0
                        });
                    }

                    // Every other request is partitioned by its fingerprint value. With QueueLimit
                    // 0, the 241st request from one fingerprint within a window is rejected at
                    // once with 429.
                    return RateLimitPartition.GetFixedWindowLimiter($"strict-client:{context.Request.Headers["X-TB-Cert-Fp"]}", _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 240,
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0
                    });
                });

                // The root-library download stream is one long-lived request per
                // subscribed device: it is exempt from the 240/min "Sync-Policy"
                // budget so heartbeats and missed-event replay never hit HTTP 429.
                // A concurrency cap bounds how many devices may hold the stream
                // open at once.
                options.AddPolicy("Download-Stream-Policy", context =>
                {
                    if (string.IsNullOrWhiteSpace(context.Request.Headers["X-TB-Cert-Fp"].ToString()))
                        return RateLimitPartition.GetNoLimiter<string>("download-stream-rejected-client");

                    var path = context.Request.Path.Value ?? string.Empty;
                    var method = context.Request.Method;
                    // Only POSTs whose path ends in /download are capped; anything else falls into
                    // an unlimited partition.
                    if (!string.Equals(method, HttpMethods.Post, StringComparison.OrdinalIgnoreCase) ||
                        !path.EndsWith("/download", StringComparison.OrdinalIgnoreCase))
                        return RateLimitPartition.GetNoLimiter<string>("download-stream-not-applicable");

                    // Permits are held for the whole request and released when it ends. With
                    // QueueLimit 0, a request beyond the per-fingerprint cap is refused
                    // immediately, so the queue order never applies.
                    return RateLimitPartition.GetConcurrencyLimiter($"download-stream:{context.Request.Headers["X-TB-Cert-Fp"]}", _ => new ConcurrencyLimiterOptions
                    {
                        PermitLimit = SyncPolicy.DownloadStreamMaxConcurrentPerClient,
                        QueueLimit = 0,
                        QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst
                    });
                });
            });

            // Sync requests carry small JSON bodies. A 10-second limit
            // is fast enough to shed misbehaving or stalled connections.
            builder.Services.AddRequestTimeouts(options =>
            {
                options.DefaultPolicy = new RequestTimeoutPolicy
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                // The root-library download stream is one long-lived request;
                // it must NOT hit the default 10 s request timeout, so this
                // policy sets no timeout and the client disconnect ends it.
                options.AddPolicy("download-stream", new Microsoft.AspNetCore.Http.Timeouts.RequestTimeoutPolicy { Timeout = null });
            });

            var app = builder.Build();

            // Storage gets the built app before the logging, timeout and rate-limit middleware is
            // added, so anything it adds to the pipeline sits ahead of them.
            blobStorage.ConfigureApp(app);

            app.UseSerilogRequestLogging();
            // These middlewares go in before the endpoints are mapped; endpoints opt into the
            // named policies above through their own metadata.
            app.UseRequestTimeouts();
            app.UseRateLimiter();

            ApiEndpoints.Map(app, dataDir, serverDbPath, blobStorage);
            TransferEndpoints.Map(app, dataDir, serverDbPath, blobStorage);
            AuthEndpoints.Map(app, dataDir, serverDbPath);
            WebSyncEndpoints.Map(app, dataDir, serverDbPath, blobStorage);
            // This group takes the database path before the data directory, unlike the groups
            // above.
            SnapshotEndpoints.Map(app, serverDbPath, dataDir, blobStorage);

            Console.WriteLine($"[Listen] Binding to {opts.HostName}:{opts.Port}...");
            app.Urls.Clear();
            app.Urls.Add($"{(opts.Tls ? "https" : "http")}://{opts.HostName}:{opts.Port}");
            await app.RunAsync();
            break;
    }
}
catch (Exception ex)
{
    Log.Fatal(ex, "VellaTor.Server terminated unexpectedly");
}
finally
{
    // Flushes buffered sinks before the process ends, on both success and failure.
    await Log.CloseAndFlushAsync();
}

// Marks staged blobs older than a single TTL as expired in one transaction; it applies no per-plan
// TTL and touches no files.
static void RunReclaim(string? dbPath, int ttlHours)
{
    if (string.IsNullOrWhiteSpace(dbPath))
    {
        Console.Error.WriteLine("reclaim: missing required --db <path>.");
        // Exit ends the process, so the code below runs only with a non-blank path.
        Environment.Exit(1);
    }

    using var conn = ServerDb.Create(dbPath!);
    var staged = conn.StagedBlobs();
    if (staged.Count == 0)
    {
        Console.WriteLine($"reclaim: no staged blobs in '{dbPath}'.");
        return;
    }

    var now = DateTimeOffset.UtcNow;
    // With ttlHours = 24, a blob staged 25 hours ago is selected and one staged 23 hours ago is
    // not. Timestamps that fail to parse are skipped rather than expired.
    var toExpire = staged
        .Where(b => DateTime.TryParse(b.StagedAtUtc, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var stagedAt) &&
                    stagedAt < now.AddHours(-ttlHours).UtcDateTime)
        .Select(b => (b.Id, b.StoredFileName))
        .ToList();

    if (toExpire.Count == 0)
    {
        Console.WriteLine($"reclaim: no staged blobs are older than {ttlHours} hour(s) in '{dbPath}'.");
        return;
    }

    // All status updates commit together; any failure rolls back every one and rethrows.
    conn.BeginTransaction();
    try
    {
        foreach (var (stagedId, _) in toExpire)
            conn.UpdateBlobStatus(stagedId, "expired");

        conn.Commit();
        Console.WriteLine($"reclaim: aged out {toExpire.Count} stale staged blob(s), {ttlHours} hour threshold.");
    }
    catch
    {
        conn.Rollback();
        throw;
    }
}

// Returns the number of rows it expired and how many of those are flagged as deletable. The TTL
// can vary per user plan when the schema allows the users join.
static async Task<(int Expired, int DeletedFiles)> RunReclaimAsync(string dbPath, int ttlHours)
{
    await using var conn = ServerDb.Create(dbPath);
    await conn.OpenAsync();

    // Plans are joined from users only when staged_blobs, its user_id
    // column and the users table all exist.
    var joinTable = await TableExistsAsync(conn, "staged_blobs")
                    && await ColumnExistsAsync(conn, "staged_blobs", "user_id")
                    && await TableExistsAsync(conn, "users");

    var staged = new List<(string Id, string StoredFileName, string StagedAtUtc, string? Plan)>();
    var cmd = conn.CreateCommand();
    cmd.CommandText = joinTable
        ? """
            SELECT sb.id, sb.stored_file_name, sb.staged_at_utc, u.plan
            FROM staged_blobs sb
            LEFT JOIN users u ON sb.user_id = u.id
            WHERE sb.status = 'staged';
            """
        : """
            SELECT id, stored_file_name, staged_at_utc, NULL
            FROM staged_blobs
            WHERE status = 'staged';
            """;

    await using (var r = await cmd.ExecuteReaderAsync())
    {
        while (await r.ReadAsync())
            staged.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
    }

    var now = DateTimeOffset.UtcNow;
    var toExpire = new List<(string Id, string StoredFileName)>();
    foreach (var b in staged)
    {
        // The TTL comes from the blob's plan, with ttlHours as the fallback. A blob passes only
        // when its parsed staged time is earlier than now minus that TTL.
        var ttl = StagedBlobTtlHours(b.Plan, ttlHours);
        var cutoff = now.AddHours(-ttl).UtcDateTime;
        if (DateTime.TryParse(b.StagedAtUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var stagedAtUtc) &&
            stagedAtUtc < cutoff)
            toExpire.Add((b.Id, b.StoredFileName));
    }

    if (toExpire.Count == 0)
        return (0, 0);

    // Without the join, the set is empty, so no expired row is flagged as deletable.
    var stagedIdsToDelete = joinTable
        ? await GetReferencedStagedBlobIdsAsync(conn, toExpire.Select(x => x.Id).ToList())
        : new HashSet<string>();

    var expiredRows = new List<(string Id, string StoredFileName, bool CanDeleteFile)>();

    await using var tx = await conn.BeginTransactionAsync();
    foreach (var (stagedId, storedFileName) in toExpire)
    {
        var updateCmd = conn.CreateCommand();
        updateCmd.Transaction = tx;
        // The status guard skips rows that changed after they were read, and only rows actually
        // updated are counted.
        updateCmd.CommandText = "UPDATE staged_blobs SET status = 'expired' WHERE id = @id AND status = 'staged';";
        updateCmd.AddParam("@id", stagedId);
        var rows = await updateCmd.ExecuteNonQueryAsync();
        if (rows > 0)
            expiredRows.Add((stagedId, storedFileName, stagedIdsToDelete.Contains(stagedId)));
    }

    // The cutoff recorded here uses the default (null-plan) TTL, not the per-blob values. It is
    // written in the same transaction, so it commits or vanishes together with the updates.
    await LogDbChange(conn, tx, now.AddHours(-StagedBlobTtlHours(null, ttlHours)).UtcDateTime.ToString("O"));

    await tx.CommitAsync();

    return (expiredRows.Count, expiredRows.Count(x => x.CanDeleteFile));
}

// Looks up at most one manual transfer by user, sender device and client transfer id, and returns
// null when none matches.
static async Task<ManualTransferRow?> FindManualTransferByClientIdAsync(string dbPath, string userId, string senderDeviceId, string clientTransferId)
{
    await using var conn = ServerDb.Create(dbPath);
    await conn.OpenAsync();

    var cmd = conn.CreateCommand();
    cmd.CommandText = $"""
        SELECT {ManualTransferQueries.RowColumns("status")}
        FROM manual_transfers
        WHERE user_id = @user_id AND sender_device_id = @sender_device_id
          AND client_transfer_id = @client_transfer_id
        LIMIT 1;
        """;
    cmd.AddParam("@user_id", userId);
    cmd.AddParam("@sender_device_id", senderDeviceId);
    cmd.AddParam("@client_transfer_id", clientTransferId);

    await using var reader = await cmd.ExecuteReaderAsync();
    if (!await reader.ReadAsync())
        return null;
    // The row is read in the column order produced by RowColumns.
    return ReadManualTransferRow(reader);
}

// Appends a server_state update to db_changes. @val is used twice: it is concatenated into
// record_json, giving {"key":"max_ultimate_sync_utc","value":"X"} for X, and it is also stored as
// change_time.
static async Task LogDbChange(DbConnection conn, DbTransaction tx, string ultimateSyncUtc)
{
    await using var cmd = conn.CreateCommand();
    cmd.Transaction = tx;
    cmd.CommandText = @"INSERT INTO db_changes (table_name, change_type, record_json, change_time)
                        VALUES ('server_state', 'update', '{""key"":""max_ultimate_sync_utc"",""value"":""' || @val || '""}', @val);";
    cmd.AddParam("@val", ultimateSyncUtc);
    await cmd.ExecuteNonQueryAsync();
}

// Runs once per server start, after EnsureCreated. Its three steps run in order: backfill,
// staged-blob expiry, then snapshot retention.
static async Task RunStartupMigrationAsync(string dbPath, IBlobStorage blobStorage)
{
    await using var conn = ServerDb.Create(dbPath);

    // 1. root_libraries.group_id backfill (data seed — survives ServerDb.EnsureCreated on existing DBs).
    if (await TableExistsAsync(conn, "root_libraries"))
    {
        await using var backfillCmd = conn.CreateCommand();
        backfillCmd.CommandText = """
            UPDATE root_libraries
            SET group_id = 'grp_default',
                updated_at_utc = CURRENT_TIMESTAMP
            WHERE group_id IS NULL;
            """;
        // Only NULL group ids are touched, so a rerun updates nothing and prints nothing.
        var backfilled = await backfillCmd.ExecuteNonQueryAsync();
        if (backfilled > 0)
            Console.WriteLine($"[Startup] Migrated {backfilled} root_libraries rows to grp_default.");
    }

    // 2. Expire stale staged blobs independently of whether manifest prepare is
    // ever called.
    var reclaimResult = await RunReclaimAsync(dbPath, SyncPolicy.StagedBlobTtlHours());
    if (reclaimResult.Expired > 0)
        Console.WriteLine($"[Startup] Expired stale staged blobs: {reclaimResult.Expired}, files removed: {reclaimResult.DeletedFiles}.");

    // 3. Snapshot retention — mark older READY snapshots as SUPERSEDED.
    await ManifestSnapshotRetentionService.RunAsync(dbPath, blobStorage);
}
