using System.Data.Common;

namespace VellaTor.Server.Membership;

/// <summary>
/// Authorisation scope for wrapping an account folder key for another device.
/// (A) own active device is always grant-eligible; (B) a cross-account target's device needs an
/// active member caller and an active member target, at least one of them an active owner of the shared folder.
/// </summary>
internal static class FolderKeyGrantScope
{
    /// <summary>
    /// (A) own account: always eligible (<paramref name="targetIsOwnAccount"/>).
    /// (B) cross-account: caller is an active member AND (caller is an active owner OR the target
    /// user is an active owner) — never a plain member–member grant.
    /// </summary>
    public static bool IsGrantAllowed(
        bool targetIsOwnAccount,
        bool targetDeviceIsEligible,
        bool callerIsActiveMember,
        bool callerIsActiveOwner,
        bool targetIsActiveMember,
        bool targetIsActiveOwner)
    {
        // An ineligible target device is refused before any other check, even on the caller's own
        // account.
        if (!targetDeviceIsEligible)
        {
            return false;
        }

        // Own-account targets skip the membership and role checks entirely.
        if (targetIsOwnAccount)
        {
            return true;
        }

        // Member–member pairs are refused: one side must be an active owner.
        return IsCrossAccountGrantAllowed(
            callerIsActiveMember,
            callerIsActiveOwner,
            targetIsActiveMember,
            targetIsActiveOwner);
    }

    /// <summary>Cross-account half of <see cref="IsGrantAllowed"/> (no own/eligibility gate).</summary>
    public static bool IsCrossAccountGrantAllowed(
        bool callerIsActiveMember,
        bool callerIsActiveOwner,
        bool targetIsActiveMember,
        bool targetIsActiveOwner) =>
        callerIsActiveMember && targetIsActiveMember && (callerIsActiveOwner || targetIsActiveOwner);

    /// <summary>
    /// Matches only rows that are not tombstoned, have status 'active' and have role 'owner'. Any
    /// other role is not an owner here.
    /// </summary>
    public static Task<bool> IsActiveOwnerAsync(
        DbConnection connection,
        string folderId,
        string userId,
        CancellationToken cancellationToken = default) =>
        ExistsAsync(
            connection,
            """
            SELECT 1 FROM folder_members
            WHERE folder_id = @folder AND user_id = @user
              AND removed_at_utc IS NULL AND status = 'active' AND role = 'owner'
            LIMIT 1;
            """,
            folderId,
            userId,
            cancellationToken);

    /// <summary>
    /// Same filter as the owner check, but any role counts.
    /// </summary>
    public static Task<bool> IsActiveMemberAsync(
        DbConnection connection,
        string folderId,
        string userId,
        CancellationToken cancellationToken = default) =>
        ExistsAsync(
            connection,
            """
            SELECT 1 FROM folder_members
            WHERE folder_id = @folder AND user_id = @user
              AND removed_at_utc IS NULL AND status = 'active'
            LIMIT 1;
            """,
            folderId,
            userId,
            cancellationToken);

    /// <summary>
    /// Returns true when the query yields a non-null first column. The SQL must therefore select a
    /// constant, not a nullable column.
    /// </summary>
    private static async Task<bool> ExistsAsync(
        DbConnection connection,
        string sql,
        string folderId,
        string userId,
        CancellationToken cancellationToken)
    {
        // A blank or null id short-circuits to false without touching the database. Both checks
        // then read as "not a member".
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        var command = connection.CreateCommand();
        command.CommandText = sql;
        VellaTor.Core.Data.DbExtensions.AddParam(command, "@folder", folderId);
        VellaTor.Core.Data.DbExtensions.AddParam(command, "@user", userId);
        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        return scalar is not null;
    }
}
