using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Records which APNs endpoint a registered token belongs to so the gateway can route each
/// target to production or sandbox instead of assuming a token's host from one global setting.
/// The value must keep whatever case the client wire contract serializes (today its DTO writes
/// this enumeration verbatim, i.e. "Sandbox"/"Production"), because every existing comparison on
/// the client is a case-sensitive ordinal one — a case-normalizing define would silently turn
/// every sandbox registration into "treat as unknown" without any failing test. The column stays
/// nullable with no default: NULL means "no stated environment" (a client predating this column),
/// and the APNs service falls back to its configured default endpoint only for that case.
/// </summary>
public sealed class Migration061_ApnsTokenEnvironment : IMigration
{
    public int Version => 61;
    public string Description => "APNs token environment routing";

    /// <summary>
    /// Adds the column nullable with no default. NULL stays distinguishable from a stated
    /// environment, so the value's case must pass through unchanged.
    /// </summary>
    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(
            db, "device_push_tokens", "environment", "TEXT NULL");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
