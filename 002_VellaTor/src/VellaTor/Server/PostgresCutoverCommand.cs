/*
 * Runs the postgres-cutover command-line verb with its validate, prepare, commit and finish steps.
 * TryHandle checks the configuration and hands the step to PostgresCutoverCoordinator.Run with two
 * callbacks. One callback obtains a rollback admission lease; the other captures a runtime
 * artifact guard and prepares preflight artifacts. After the run, for prepare, commit and finish,
 * the published cutover request must name exactly the safe-drain configuration that
 * RolloutConfigDocument builds from the current settings. The outcome is printed as one canonical
 * JSON result document and mapped to a process exit code.
 */
using System.Text.Json.Nodes;

namespace VellaTor.Server;

internal static class PostgresCutoverCommand
{
    /// <summary>
    /// Builds the safe-drain runtime profile: dual writes on, the effective backend, the PostgreSQL
    /// host, port, database and username, and the secrets provider settings. Its config_revision
    /// ties a request to this profile.
    /// </summary>
    private static JsonObject RolloutConfigDocument(DecentStoragePostgresRuntime postgres, SecretRuntime secrets) => new()
    {
        ["config_revision"] = postgres.CutoverConfigRevision,
        ["state_storage"] = new JsonObject
        {
            ["backend"] = new DecentStoragePostgresService().EffectiveBackend(postgres),
            ["dual_write"] = true,
            ["postgres"] = new JsonObject
            {
                ["host"] = postgres.Host,
                ["port"] = postgres.Port,
                ["database"] = postgres.Database,
                ["username"] = postgres.Username,
            }
        },
        ["secrets"] = new JsonObject
        {
            ["provider"] = secrets.EffectiveRequestedProvider,
            ["required"] = secrets.Required
        }
    };

    public static int TryHandle(string[] args, ServerConfig cfg, string dbPath)
    {
        // -1 signals that the arguments are not for this command.
        if (args.Length == 0 || args[0] != "postgres-cutover") return -1;
        // Exactly one step argument is accepted; anything else prints usage and returns 2.
        if (args.Length != 2 || args[1] is not ("validate" or "prepare" or "commit" or "finish"))
        {
            Console.Error.WriteLine("Usage: VellaTor.Server postgres-cutover validate|prepare|commit|finish");
            return 2;
        }
        try
        {
            RuntimeHardeningPolicy.ValidateDestructiveModeConfiguration(cfg, "postgres cutover command");
            // Cutover is refused unless the state backend is configured as dualWrite.
            if (cfg.StateStorage.Backend != "dualWrite") throw new ArgumentException("cutover requires dualWrite backend");
            var postgres = RuntimeHardeningPolicy.DecentStoragePostgres(cfg);
            // Snapshot of the config file taken before the coordinator runs. After prepare it is
            // compared byte for byte to show the rollout config was not rewritten before commit.
            var beforeBytes = File.Exists(cfg.ConfigPath) ? File.ReadAllBytes(cfg.ConfigPath) : null;
            PreflightArtifacts? artifacts = null;
            static void Prepare(string path) { }
            // The second callback captures a guard that also covers the config file. It assigns
            // artifacts, which the prepare branch writes later, so artifacts stays null unless Run
            // invokes that callback.
            var summary = PostgresCutoverCoordinator.Run(dbPath, postgres, args[1], _ => RollbackDrainAuthorization(cfg, dbPath), _ =>
            {
                var guard = RuntimeArtifactGuard.Capture(cfg, dbPath) with { StateStorageConfig = RuntimeArtifactGuard.CaptureFile(cfg.ConfigPath) };
                artifacts = new PreflightCli(File.ReadAllBytes, guard).Prepare(cfg, Prepare);
                return guard;
            });
            if (args[1] == "prepare")
            {
                // Prepare must leave a published request file behind. Its desired configuration is
                // then compared with the expected profile before the artifacts are written.
                if (!File.Exists(cfg.Runtime.StorageCutover.RequestPath)) throw new InvalidOperationException("cutover request was not published");
                var afterBytes = File.Exists(cfg.ConfigPath) ? File.ReadAllBytes(cfg.ConfigPath) : null;
                if (!beforeBytes!.SequenceEqual(afterBytes ?? [])) throw new InvalidOperationException("rollout config changed before commit");
                var request = JsonSettingsSupport.ParseObject(File.ReadAllText(cfg.Runtime.StorageCutover.RequestPath));
                var desired = request["desired_runtime_configuration"]?.AsObject() ?? throw new InvalidOperationException("invalid cutover request");
                var backend = new DecentStoragePostgresService();
                var secretRuntime = RuntimeHardeningPolicy.SecretRuntime(cfg, backend);
                var expectedDocument = RolloutConfigDocument(postgres, secretRuntime);
                // Ordinal comparison of the canonical text of both documents, so any differing
                // value, config_revision included, rejects the request.
                if (!string.Equals(JsonSettingsSupport.Canonical(expectedDocument), JsonSettingsSupport.Canonical(desired), StringComparison.Ordinal))
                    throw new InvalidOperationException("request is not the safe drain profile");
                artifacts!.Write(cfg, _ => { });
            }
            else if (args[1] is "commit" or "finish")
            {
                var request = JsonSettingsSupport.ParseObject(File.ReadAllText(cfg.Runtime.StorageCutover.RequestPath));
                var desired = request["desired_runtime_configuration"]?.AsObject() ?? throw new InvalidOperationException("invalid cutover request");
                var backend = new DecentStoragePostgresService();
                var secretRuntime = RuntimeHardeningPolicy.SecretRuntime(cfg, backend);
                var expected = JsonSettingsSupport.Canonical(RolloutConfigDocument(postgres, secretRuntime));
                if (!string.Equals(expected, JsonSettingsSupport.Canonical(desired), StringComparison.Ordinal))
                    throw new InvalidOperationException("request does not match the startup drain profile");
                // Commit also requires the config file to already hold the desired profile as its
                // canonical text followed by a newline, compared exactly.
                if (args[1] == "commit")
                {
                    var desiredText = (JsonSettingsSupport.Canonical(desired) + Environment.NewLine);
                    if (!File.Exists(cfg.ConfigPath) || File.ReadAllText(cfg.ConfigPath) != desiredText) throw new InvalidOperationException("rollout configuration file was not committed");
                }
            }
            // Reports the coordinator summary together with the profile rebuilt from the current
            // settings.
            var document = new JsonObject
            {
                ["schema"] = "vellator-postgres-cutover-result",
                ["schema_version"] = 1,
                ["operation_id"] = summary.OperationId,
                ["runtime_phase"] = summary.RuntimePhase,
                ["protocol_state"] = summary.ProtocolState,
                ["source_pending_rows_post_barrier"] = summary.SourcePendingRows,
                ["destination_pending_rows"] = summary.DestinationPendingRows,
                ["destination_database"] = summary.DestinationDatabaseName,
                ["destination_writer_lock_pid"] = summary.DestinationWriterLockPid,
                ["cutover_request_path"] = summary.RequestPath,
                ["protocol_path"] = summary.ProtocolPath,
                ["journal_entry_path"] = summary.PublicationPath,
                ["safe_drain_config_revision"] = postgres.CutoverConfigRevision,
                ["effective_runtime_configuration"] = RolloutConfigDocument(postgres, RuntimeHardeningPolicy.SecretRuntime(cfg, new DecentStoragePostgresService()))
            };
            Console.WriteLine(JsonSettingsSupport.Canonical(document));
            // Returns 0 only when the protocol state is completed, and 66 for any other state.
            return summary.ProtocolState == "completed" ? 0 : 66;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"postgres cutover command failed: {ex.Message}");
            // Every exception, including validation and mismatch errors, becomes exit code 65 with
            // its message on stderr.
            return 65;
        }
    }

    /// <summary>
    /// Returns null when there is neither a request file nor a database path. Otherwise it enters a
    /// rollback operation lease and returns it wrapped, so that disposing the wrapper completes the
    /// lease.
    /// </summary>
    private static IDisposable? RollbackDrainAuthorization(ServerConfig cfg, string? dbPath)
    {
        if (File.Exists(cfg.Runtime.StorageCutover.RequestPath))
        {
            var request = JsonSettingsSupport.ParseObject(File.ReadAllText(cfg.Runtime.StorageCutover.RequestPath));
            // Fills dbPath from the request only when the caller passed null; a request without
            // the source path then throws.
            dbPath ??= request["source_state_database_path"]?.GetValue<string>() ?? throw new ArgumentException("request source database path missing");
            // A request without a config_revision reads as null and fails this check unless the
            // configured revision is also null.
            if (request["desired_runtime_configuration"]?["config_revision"]?.GetValue<string>() !=
                RuntimeHardeningPolicy.DecentStoragePostgres(cfg).CutoverConfigRevision)
                throw new ArgumentException("request identifies a different safe-drain profile");
        }
        if (dbPath is null)
            return null;
        var guard = RuntimeArtifactGuard.Capture(cfg, dbPath) with { StateStorageConfig = RuntimeArtifactGuard.CaptureFile(cfg.ConfigPath) };
        var coordinator = new ExternalWriterOperationCoordinator(new SqliteExternalWriterOperationBackend(), guard);
        // The lease is claimed now under a fresh id and expires one hour after the claim.
        var claimedAt = DateTime.UtcNow;
        var lease = coordinator.Enter(new(
            Guid.NewGuid().ToString("N"),
            "dbBackend",
            ExternalWriterOperationCoordinator.StorageCutoverRollbackOperation,
            "rollback safe-drain state",
            1,
            claimedAt,
            claimedAt.AddHours(1)));
        return new RollbackAdmission(coordinator, lease);
    }

    /// <summary>
    /// Disposing completes the lease without marking the blocking state complete.
    /// </summary>
    private sealed class RollbackAdmission(ExternalWriterOperationCoordinator coordinator, ExternalWriterOperationCoordinator.Lease lease) : IDisposable
    {
        public void Dispose() => coordinator.CompleteAndDispose(lease, markBlockingStateComplete: false);
    }
}
