using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.Contacts;
using VellaTor.Server.Membership;

/// <summary>
/// Folder membership writes and the plan and device-eligibility checks around them.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Whether paid-plan limits apply to the account: billing is on for the relay and the account
    /// is eligible for paid plans. A missing account has no limits to enforce.
    /// </summary>
    internal static bool IsPlanEnforced(UserRecord? user) =>
        user is not null && MonetizationEligibility.IsAccountEnabled(options.PaymentsMode, user.MonetizationEligible);

    /// <summary>
    /// Whether another active collaborator in a folder of this owner must fit the owner's paid
    /// collaborator capacity (plan limits apply to the owner's account).
    /// </summary>
    internal static bool RequiresPaidCollaboratorOwner(UserRecord? owner) => IsPlanEnforced(owner);

    /// <summary>The same check as <see cref="RequiresPaidCollaboratorOwner"/>, under the name the invite handlers use.</summary>
    internal static bool IsPaidAccount(UserRecord? owner) => RequiresPaidCollaboratorOwner(owner);

    /// <summary>True when the request carries the operator's control (admin) token.</summary>
    internal static bool AuthorizeControl(HttpRequest request, string? controlToken) =>
        IsAuthorized(request, controlToken);

    /// <summary>
    /// Whether the device receives the folder: it is not revoked, its account holds an active
    /// membership, and its subscription is on (explicitly, or by the folder's default scope
    /// unless that scope is 'selected').
    /// </summary>
    internal static async Task<bool> IsDeviceEligibleForFolder(string dbPath, string folderId, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(deviceId) || !MetadataDbExists(dbPath))
            return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = EligibleDevicesSql + "\n  AND d.id = @device_id\nLIMIT 1;";
        command.AddParam("@folder_id", folderId);
        command.AddParam("@device_id", deviceId);
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync();
    }

    /// <summary>Every device that receives the folder (see <see cref="IsDeviceEligibleForFolder"/>), with its account.</summary>
    internal static async Task<IReadOnlyList<EligibleSyncDevice>> ListEligibleDevicesForFolder(string dbPath, string folderId)
    {
        var devices = new List<EligibleSyncDevice>();
        if (string.IsNullOrWhiteSpace(folderId) || !MetadataDbExists(dbPath))
            return devices;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = EligibleDevicesSql + "\nORDER BY d.id;";
        command.AddParam("@folder_id", folderId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            devices.Add(new EligibleSyncDevice(reader.GetString(0), reader.GetString(1)));
        return devices;
    }

    private const string EligibleDevicesSql = """
SELECT d.id, d.user_id
FROM devices d
JOIN folder_members fm ON fm.user_id = d.user_id
JOIN folders f ON f.id = fm.folder_id
LEFT JOIN folder_device_subs s ON s.folder_id = f.id AND s.device_id = d.id
WHERE fm.folder_id = @folder_id
  AND fm.status = 'active' AND fm.removed_at_utc IS NULL
  AND d.revoked_at_utc IS NULL
  AND (CASE WHEN COALESCE(f.default_scope, 'all_devices') = 'selected'
            THEN COALESCE(s.enabled, 0) ELSE COALESCE(s.enabled, 1) END) = 1
""";

    /// <summary>
    /// Adds or re-adds a member in one transaction and returns the role the user already held
    /// live (null when they held none). With <paramref name="requireActorOwner"/> the actor must
    /// still be an active owner of the folder, else <see cref="FolderMemberActorNotOwnerException"/>;
    /// with <paramref name="enforcePlanLimits"/> the grant must fit the owner's collaborator
    /// capacity, else <see cref="PlanLimitExceededException"/>. Both are checked inside the
    /// writing transaction, so a change since the caller's own checks is refused, not applied.
    /// </summary>
    internal static async Task<string?> UpsertFolderMembershipAsync(
        string dbPath,
        string folderId,
        string userId,
        string role,
        string? ownerUserId,
        DateTimeOffset nowUtc,
        string source,
        string status,
        bool enforcePlanLimits,
        string? actorUserId,
        bool requireActorOwner,
        string? issuedByUserId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        // An operator (control-token) add names no actor and skips the owner check, as its caller
        // (Program.SyncProgressAndMembers's AddMember) documents.
        if (requireActorOwner && actorUserId is not null)
        {
            await using var owner = connection.CreateCommand();
            owner.Transaction = transaction;
            owner.CommandText = """
SELECT 1 FROM folder_members
WHERE folder_id = @folder_id AND user_id = @user_id AND role = 'owner'
  AND status = 'active' AND removed_at_utc IS NULL
LIMIT 1;
""";
            owner.AddParam("@folder_id", folderId);
            owner.AddParam("@user_id", actorUserId ?? string.Empty);
            if (await owner.ExecuteScalarAsync() is null)
            {
                await transaction.RollbackAsync();
                throw new FolderMemberActorNotOwnerException();
            }
        }

        string? existingRole;
        await using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = "SELECT role FROM folder_members WHERE folder_id = @folder_id AND user_id = @user_id AND removed_at_utc IS NULL LIMIT 1;";
            existing.AddParam("@folder_id", folderId);
            existing.AddParam("@user_id", userId);
            existingRole = await existing.ExecuteScalarAsync() as string;
        }

        if (enforcePlanLimits && ownerUserId is not null && !string.Equals(ownerUserId, userId, StringComparison.Ordinal))
        {
            var seat = await CollaboratorCapacity.CheckAsync(connection, transaction, ownerUserId, userId, role, CancellationToken.None, nowUtc);
            if (!seat.Allowed)
            {
                await transaction.RollbackAsync();
                throw CollaboratorCapacity.Exceeded(seat, "Upgrade workspace capacity to grant folder access to another person.");
            }
        }

        await FolderMemberUpsert.ExecuteAsync(connection, transaction, folderId, userId, role, ownerUserId, nowUtc, source, status, issuedByUserId);
        await transaction.CommitAsync();
        return existingRole;
    }

    /// <summary>The same write as <see cref="UpsertFolderMembershipAsync"/>, under the name the member routes use.</summary>
    internal static Task<string?> AddFolderMember(
        string dbPath,
        string folderId,
        string userId,
        string role,
        string? ownerUserId,
        DateTimeOffset nowUtc,
        string source,
        string status,
        bool enforcePlanLimits,
        string? actorUserId,
        bool requireActorOwner,
        string? issuedByUserId) =>
        UpsertFolderMembershipAsync(dbPath, folderId, userId, role, ownerUserId, nowUtc, source, status,
            enforcePlanLimits, actorUserId, requireActorOwner, issuedByUserId);
}
