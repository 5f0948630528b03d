using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server;

/// <summary>
/// Helpers that /invites/consume (Server.Http.Invites.cs) asks for under names that nothing declared;
/// most forward to the readable versions in Program._, Program.UserAndOtpQueries, Program.DeviceSessions and Program.AccessTokens.
/// </summary>
internal partial class Program
{
    /// <summary>The answer a revoked device gets (see <see cref="BuildDeviceRevokedResult"/>).</summary>
    internal static IResult RevokedDeviceSinkhole(string deviceId) => BuildDeviceRevokedResult(deviceId);

    /// <summary>Resolves an invite found by its short code: the code stands in for the secret (see <see cref="ResolveInviteWithoutSecret"/>).</summary>
    internal static InviteResolution ResolveInviteByCode(InviteRecord? invite, DateTimeOffset nowUtc) =>
        ResolveInviteWithoutSecret(invite, nowUtc);

    /// <summary>The scope a client declares in expectScope: contact, account (a device link) or folder.</summary>
    internal static string InviteScope(InviteRecord invite) =>
        string.Equals(invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
            ? "contact"
            : !string.IsNullOrWhiteSpace(invite.AccountUserId)
                ? "account"
                : "folder";

    /// <summary>Latest join request of this device (and E2E key) on the invite (see <see cref="GetJoinRequestForInviteAndDeviceAsync"/>).</summary>
    internal static Task<DeviceJoinRequestRecord?> FindDeviceJoinRequestAsync(
        string dbPath, string inviteId, string joiningDeviceId, string? joiningE2ePublicKey) =>
        GetJoinRequestForInviteAndDeviceAsync(dbPath, inviteId, joiningDeviceId, joiningE2ePublicKey ?? string.Empty);

    /// <summary>Replaces the stored poll-secret hash, so earlier poll secrets stop working (see <see cref="UpdateDevicePollToken"/>).</summary>
    internal static Task RotateJoinRequestPollSecretAsync(string dbPath, string joinRequestId, string pollTokenHash) =>
        UpdateDevicePollToken(dbPath, joinRequestId, pollTokenHash);

    /// <summary>The account that owns the device id, or null (see <see cref="GetDeviceOwnerAccountIdAsync"/>).</summary>
    internal static Task<string?> GetDeviceOwnerUserIdAsync(string dbPath, string deviceId) =>
        GetDeviceOwnerAccountIdAsync(dbPath, deviceId);

    /// <summary>Saves the consumed invite; a stored consume time is kept (see <see cref="UpsertInviteAsync"/>).</summary>
    internal static Task SaveConsumedInviteAsync(string dbPath, InviteRecord invite) => UpsertInviteAsync(dbPath, invite);

    /// <summary>Gives a claim back while it is still this claimant's (see <see cref="ReleaseInviteConsumptionAsync"/>).</summary>
    internal static Task ReleaseInviteClaimAsync(string dbPath, string inviteId, DateTimeOffset claimedAtUtc) =>
        ReleaseInviteConsumptionAsync(dbPath, inviteId, claimedAtUtc);

    /// <summary>Creates an account row (see <see cref="UpsertUserAsync"/>).</summary>
    internal static Task<UserRecord> CreateUserAsync(
        string dbPath,
        string userId,
        string email,
        string displayName,
        string plan,
        long relayQuotaBytes,
        DateTimeOffset nowUtc,
        string trafficType,
        string identityKind,
        LifecycleLedgerService? lifecycleLedger,
        string platform,
        string clientVersion) =>
        UpsertUserAsync(dbPath, userId, email, displayName, plan, relayQuotaBytes, nowUtc, trafficType, identityKind,
            lifecycleLedger, platform, clientVersion);

    /// <summary>Registers (or re-registers) a device for an account (see <see cref="UpsertDeviceAsync(string, string, string, string, string, string, DateTimeOffset, bool, bool?, string?, bool?, bool?, bool?, string, LifecycleLedgerService?, string, EmailDeviceBindingProof?, Func{bool, bool}?)"/>).</summary>
    internal static Task<DeviceRegistrationRecord> RegisterDeviceAsync(
        string dbPath,
        string deviceId,
        string userId,
        string deviceName,
        string platform,
        string publicKey,
        DateTimeOffset nowUtc,
        bool allowUnrevoke,
        bool? e2eSupported,
        string? e2ePublicKey,
        bool? clipboardE2eSupported,
        bool? isServerAgent,
        bool? fullFolderSyncSupported,
        string trafficType,
        LifecycleLedgerService? lifecycleLedger,
        string clientVersion,
        EmailDeviceBindingProof? emailBindingProof) =>
        UpsertDeviceAsync(dbPath, deviceId, userId, deviceName, platform, publicKey, nowUtc, allowUnrevoke, e2eSupported,
            e2ePublicKey, clipboardE2eSupported, isServerAgent, fullFolderSyncSupported, trafficType, lifecycleLedger,
            clientVersion, emailBindingProof);

    /// <summary>The traffic type of a request, as <see cref="NormalizeTrafficMarkerAuthorization"/> decides it.</summary>
    internal static string TrafficMarker(HttpRequest request, string? trafficMarkerToken) =>
        NormalizeTrafficMarkerAuthorization(request, trafficMarkerToken);

    /// <summary>The client version the request names, as <see cref="NormalizedLocalApiWriteCapability"/> reads it.</summary>
    internal static string RequestOrigin(HttpRequest request) => NormalizedLocalApiWriteCapability(request);

    /// <summary>
    /// Stores a device-join request in one transaction. The invite is re-read inside it: a revoked
    /// or expired invite, or (for a deferred claim, which holds no claim) a consumed one, refuses
    /// the insert and its resolution status ("revoked", "expired", "already_used", "not_found") is
    /// returned. The optional callback runs in the same transaction before the insert. Null on success.
    /// </summary>
    internal static async Task<string?> CreateDeviceJoinRequestAsync(
        string dbPath,
        DeviceJoinRequestRecord joinRequest,
        Func<DbConnection, DbTransaction, DeviceJoinRequestRecord, Task>? inTransaction)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT consumed_at_utc, revoked_at_utc, expires_at_utc FROM invites WHERE id = @id LIMIT 1;";
        read.AddParam("@id", joinRequest.InviteId);
        string? failure = null;
        await using (var reader = await read.ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync())
                failure = "not_found";
            else if (!reader.IsDBNull(1))
                failure = "revoked";
            else if (!reader.IsDBNull(2)
                     && DateTimeOffset.Parse(reader.GetValue(2).ToString()!, null, System.Globalization.DateTimeStyles.RoundtripKind) <= joinRequest.CreatedAtUtc)
                failure = "expired";
            else if (joinRequest.InviteClaimDeferred && !reader.IsDBNull(0))
                failure = "already_used";
        }
        if (failure is not null)
        {
            await transaction.RollbackAsync();
            return failure;
        }

        if (inTransaction is not null)
            await inTransaction(connection, transaction, joinRequest);
        await WriteJoinRequestAsync(connection, transaction, joinRequest);
        await transaction.CommitAsync();
        return null;
    }

    /// <summary>
    /// For a join request made by the target account's own session on the joining device (a key
    /// request of a device that stays signed in): withdraws that device's earlier pending bound
    /// requests inside the insert transaction, so only the newest one can be approved.
    /// </summary>
    internal static async Task RevokeBoundDeviceInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        DeviceJoinRequestRecord joinRequest)
    {
        var cancel = connection.CreateCommand();
        cancel.Transaction = transaction;
        cancel.CommandText =
            "UPDATE device_join_requests SET status = 'cancelled', decided_at_utc = @now, decided_by_device_id = @id\n" +
            "WHERE account_user_id = @user AND joining_device_id = @id AND status = 'pending' AND bearer_bound = 1;";
        cancel.AddParam("@now", joinRequest.CreatedAtUtc.UtcDateTime.ToString("O"));
        cancel.AddParam("@id", joinRequest.JoiningDeviceId);
        cancel.AddParam("@user", joinRequest.AccountUserId);
        await cancel.ExecuteNonQueryAsync();
    }
}
