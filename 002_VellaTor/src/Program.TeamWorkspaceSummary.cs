using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Server;

/// <summary>
/// The team workspace a user bills or belongs to, as the account and billing routes report it.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// The team workspace of the user: the one they own as billing owner, else one where they hold
    /// an active or reserved seat; null when there is none or it is closed. Capacity is the seat
    /// count of its plan, Usage the active seats and Reserved the seats still waiting to be taken.
    /// With <paramref name="recordAvailabilityNotice"/>, an entitlement to a team plan whose
    /// workspace is missing is reported as a notice.
    /// </summary>
    internal static async Task<TeamWorkspaceSummary?> ResolveTeamWorkspaceSummaryAsync(
        string dbPath,
        string userId,
        PaddleEntitlementSnapshot? entitlement,
        CancellationToken cancellationToken,
        bool recordAvailabilityNotice)
    {
        if (string.IsNullOrWhiteSpace(userId) || !MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);

        (string Id, string Name, string PlanId, string Status, string OwnerUserId)? workspace = null;
        await using (var select = connection.CreateCommand())
        {
            select.CommandText = """
SELECT w.id, w.name, w.plan_id, w.status, w.billing_owner_user_id
FROM team_workspaces w
WHERE w.status <> 'closed'
  AND (w.billing_owner_user_id = @user_id
       OR EXISTS (SELECT 1 FROM team_workspace_members m
                  WHERE m.workspace_id = w.id AND m.user_id = @user_id
                    AND m.status IN ('active', 'reserved')))
ORDER BY CASE WHEN w.billing_owner_user_id = @user_id THEN 0 ELSE 1 END, w.id
LIMIT 1;
""";
            select.AddParam("@user_id", userId);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
                workspace = (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4));
        }

        if (workspace is null)
        {
            if (recordAvailabilityNotice
                && PlanEntitlements.Normalize(entitlement?.EffectivePlan).StartsWith("team_", StringComparison.Ordinal))
            {
                Telemetry.CaptureNotice(
                    "A team plan is in effect but its team workspace could not be found.",
                    "billing", "team-workspace-missing");
            }
            return null;
        }

        int usage = 0, reserved = 0;
        await using (var seats = connection.CreateCommand())
        {
            seats.CommandText = """
SELECT COALESCE(SUM(CASE WHEN status = 'active' THEN 1 ELSE 0 END), 0),
       COALESCE(SUM(CASE WHEN status = 'reserved' THEN 1 ELSE 0 END), 0)
FROM team_workspace_members
WHERE workspace_id = @workspace_id AND removed_at_utc IS NULL;
""";
            seats.AddParam("@workspace_id", workspace.Value.Id);
            await using var reader = await seats.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                usage = reader.GetI32(0);
                reserved = reader.GetI32(1);
            }
        }

        return new TeamWorkspaceSummary(
            workspace.Value.Id,
            workspace.Value.Name,
            PlanEntitlements.Normalize(workspace.Value.PlanId),
            workspace.Value.Status,
            workspace.Value.OwnerUserId,
            PaddleSubscriptionChangePolicy.ParticipantCapacity(workspace.Value.PlanId),
            usage,
            reserved,
            string.Equals(workspace.Value.OwnerUserId, userId, StringComparison.Ordinal));
    }

    /// <summary>
    /// <see cref="ResolveTeamWorkspaceSummaryAsync"/> with the user's current entitlement, resolved
    /// from the billing store first.
    /// </summary>
    internal static async Task<TeamWorkspaceSummary?> LoadTeamWorkspaceSummaryAsync(
        string dbPath,
        string userId,
        PaddleCatalog? catalog,
        int? founderLifetimeCap,
        CancellationToken cancellationToken,
        bool recordAvailabilityNotice)
    {
        var entitlement = await new PaddleBillingStore(dbPath, catalog, founderLifetimeCap, null)
            .ResolveEntitlementAsync(userId, DateTimeOffset.UtcNow);
        return await ResolveTeamWorkspaceSummaryAsync(dbPath, userId, entitlement, cancellationToken, recordAvailabilityNotice);
    }
}
