using System.Data.Common;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Migrations;

/// <summary>
/// A stored quota value alone cannot reveal whether it was a trusted
/// PlanLimitsV1 snapshot, a deliberate admin override, or a later ordinary
/// user edit. This migration therefore preserves every positive current value
/// and records the ambiguity as a readable operational notice. Migration
/// history is trusted-schema-only, so no runtime request input executes here.
/// </summary>
public sealed class Migration048_RelayQuotaPlanDerived : IMigration
{
    public int Version => 48;
    public string Description => "Preserve stored relay quotas that lack provenance";

    /// <summary>
    /// Changes no data; it only emits a notice that stored quota values were kept unchanged.
    /// </summary>
    public Task UpAsync(DbConnection db)
    {
        Telemetry.CaptureNotice(
            "Relay quota backfill preserved every positive stored value because " +
            "legacy snapshots and deliberate grants have no provenance marker.",
            "quota",
            "quota.plan_derived_backfill_skipped_without_provenance");
        return Task.CompletedTask;
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
