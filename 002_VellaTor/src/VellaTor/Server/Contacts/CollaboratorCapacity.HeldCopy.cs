/*
 * Decides whether a folder owner may add a collaborator under their plan's active-collaborator
 * cap. The path-based CheckAsync opens its own connection and transaction, delegates to the
 * connection-based overload, then rolls back. Callers already holding a transaction can call that
 * overload directly, so its lock lasts until they finish. The check locks the owner row, reads the
 * plan, counts distinct current collaborators, and passes a target who is already counted
 * regardless of the cap.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Core.Quota;

namespace VellaTor.Server.Contacts;

internal sealed record CollaboratorCapacityDecision(
    bool Allowed,
    int Usage,
    int Limit,
    string? RecommendedPlan = null);

internal static class CollaboratorCapacity
{
    internal static async Task<CollaboratorCapacityDecision> CheckAsync(
        string dbPath,
        string ownerUserId,
        string targetUserId,
        string role,
        CancellationToken cancellationToken = default)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);

        CollaboratorCapacityDecision decision = await CheckAsync(
            connection,
            transaction,
            ownerUserId,
            targetUserId,
            role,
            cancellationToken);
        // Rolling back discards the no-op lock update, so nothing is written and the lock is
        // released before returning.
        await transaction.RollbackAsync(cancellationToken);
        return decision;
    }

    internal static async Task<CollaboratorCapacityDecision> CheckAsync(
        DbConnection connection,
        DbTransaction transaction,
        string ownerUserId,
        string targetUserId,
        string role,
        CancellationToken cancellationToken)
    {
        // Roles that are not grantable storage roles are always allowed, reported with usage 0 and
        // limit -1 without touching the database.
        if (!FolderRoleVocabulary.IsGrantableStorageRole(role))
        {
            return new CollaboratorCapacityDecision(true, 0, -1, null);
        }

        // Setting plan to itself changes no data but makes the transaction write the owner row,
        // holding its lock until commit or rollback so two concurrent checks cannot both read the
        // same count and pass.
        await using DbCommand lockCmd = connection.CreateCommand();
        lockCmd.Transaction = transaction;
        lockCmd.CommandText = "UPDATE users SET plan = plan WHERE id = @owner;";
        lockCmd.AddParam("@owner", ownerUserId);
        await lockCmd.ExecuteNonQueryAsync(cancellationToken);

        await using DbCommand planCmd = connection.CreateCommand();
        planCmd.Transaction = transaction;
        planCmd.CommandText = "SELECT plan FROM users WHERE id = @owner LIMIT 1;";
        planCmd.AddParam("@owner", ownerUserId);
        var planValue = await planCmd.ExecuteScalarAsync(cancellationToken);
        string? plan = planValue?.ToString();
        int limit = PlanEntitlements.Limits(plan).ActiveCollaborators;

        await using DbCommand usageCmd = connection.CreateCommand();
        usageCmd.Transaction = transaction;
        // Counts each non-owner user once across all the owner's folders, if not removed, active
        // or pending, and in role member or viewer; a user in three folders adds 1.
        usageCmd.CommandText = """
            SELECT COUNT(DISTINCT fm.user_id)
            FROM folder_members fm
            INNER JOIN folders f ON f.id = fm.folder_id
            WHERE f.user_id = @owner
              AND fm.user_id <> @owner
              AND fm.removed_at_utc IS NULL
              AND fm.status IN ('active', 'pending')
              AND fm.role IN ('member', 'viewer');
            """;
        usageCmd.AddParam("@owner", ownerUserId);
        int usage = Convert.ToInt32(await usageCmd.ExecuteScalarAsync(cancellationToken));

        await using DbCommand existingCmd = connection.CreateCommand();
        existingCmd.Transaction = transaction;
        existingCmd.CommandText = """
            SELECT 1
            FROM folder_members fm
            INNER JOIN folders f ON f.id = fm.folder_id
            WHERE f.user_id = @owner
              AND fm.user_id = @target
              AND fm.removed_at_utc IS NULL
              AND fm.status IN ('active', 'pending')
              AND fm.role IN ('member', 'viewer')
            LIMIT 1;
            """;
        existingCmd.AddParam("@owner", ownerUserId);
        existingCmd.AddParam("@target", targetUserId);
        bool hasExisting = await existingCmd.ExecuteScalarAsync(cancellationToken) is not null;

        // A target already counted takes no new slot, so it passes even at the cap: with limit 10
        // and usage 10, an existing collaborator is allowed and a new one is not.
        return new CollaboratorCapacityDecision(
            hasExisting || usage < limit,
            usage,
            limit,
            RecommendedPlan(plan));
    }

    /// <summary>
    /// Suggests the next tier above the normalized plan; null or unrecognized plans map to pro, and
    /// team_30 maps to custom.
    /// </summary>
    internal static string? RecommendedPlan(string? plan)
    {
        return PlanEntitlements.Normalize(plan) switch
        {
            "pro" or "founder_lifetime" => "team_10",
            "team_10" => "team_20",
            "team_20" => "team_30",
            "team_30" => "custom",
            _ => "pro",
        };
    }

    /// <summary>
    /// Runs the same usage count outside any transaction and without the owner lock, so the value
    /// can change before the caller acts on it.
    /// </summary>
    internal static async Task<int> CountAsync(
        string dbPath,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(DISTINCT fm.user_id)
            FROM folder_members fm
            INNER JOIN folders f ON f.id = fm.folder_id
            WHERE f.user_id = @owner
              AND fm.user_id <> @owner
              AND fm.removed_at_utc IS NULL
              AND fm.status IN ('active', 'pending')
              AND fm.role IN ('member', 'viewer');
            """;
        cmd.AddParam("@owner", ownerUserId);
        var scalar = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(scalar);
    }
}
