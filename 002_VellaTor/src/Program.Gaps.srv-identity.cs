using System.Data.Common;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Server;

/// <summary>Program members the identity, account and billing handlers read (branch srv-identity).</summary>
internal partial class Program
{
    /// <summary>The sign-in link pages' name for <see cref="GetEmailOtpByAuthIdAsync"/>.</summary>
    internal static Task<EmailOtpRow?> LoadEmailOtpByAuthIdAsync(string dbPath, string authId) =>
        GetEmailOtpByAuthIdAsync(dbPath, authId);

    /// <summary>The same check as <see cref="RequireSignedInSessionAsync"/>, under the name the subscription change uses.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> RequireSignedInUserAsync(HttpRequest request, string dbPath) =>
        RequireSignedInSessionAsync(request, dbPath);

    /// <summary>
    /// The base address billing calls go to instead of Paddle's host: ServerOptions.PaddleApiBaseUrl
    /// (an absolute http(s) URL, e.g. the billing stand-in), or null for Paddle itself.
    /// </summary>
    internal static Uri? PaddleApiBaseAddress(ServerOptions serverOptions)
    {
        var configured = serverOptions.PaddleApiBaseUrl?.Trim();
        if (string.IsNullOrEmpty(configured))
        {
            return null;
        }

        if (!Uri.TryCreate(configured.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress)
            || (baseAddress.Scheme != Uri.UriSchemeHttp && baseAddress.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("--paddle-api-base-url must be an absolute http or https URL.");
        }

        return baseAddress;
    }

    /// <summary>A bearer access token's session (see <see cref="ValidateAccessTokenAsync(string, string?, DateTimeOffset)"/>), under the name the account handlers use.</summary>
    internal static Task<AuthAccessValidation?> GetAccessTokenSessionAsync(string dbPath, string? accessToken, DateTimeOffset nowUtc) =>
        ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);

    /// <summary>Rotates a device's session for its refresh token (see <see cref="RefreshAuthSessionAsync"/>).</summary>
    internal static Task<IResult> RefreshAccessTokenAsync(string dbPath, string deviceId, string refreshToken) =>
        RefreshAuthSessionAsync(new AuthRefreshTokenRequest(deviceId, refreshToken), dbPath);

    /// <summary>The revoke of one device with its end-state cleanup (see <see cref="RevokeAndRetireDeviceTransactionalAsync"/>).</summary>
    internal static Task<DeviceRevokeOutcome> RevokeDeviceAsync(string dbPath, string deviceId, DateTimeOffset nowUtc, bool selfSignOut) =>
        RevokeAndRetireDeviceTransactionalAsync(dbPath, deviceId, nowUtc, selfSignOut);

    /// <summary>The account a device belongs to, revoked or not; null for an unknown device.</summary>
    internal static async Task<string?> GetUserIdForDeviceAsync(string dbPath, string deviceId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id FROM devices WHERE id = @id LIMIT 1;";
        command.AddParam("@id", deviceId);
        return await command.ExecuteScalarAsync() as string;
    }

    /// <summary>A bearer access token's session, under the name the invite envelope handler uses.</summary>
    internal static Task<AuthAccessValidation?> GetAuthAccessValidationAsync(string dbPath, string? accessToken, DateTimeOffset nowUtc) =>
        ValidateAccessTokenAsync(dbPath, accessToken, nowUtc);

    /// <summary>
    /// Whether the request's bearer session still holds inside the caller's transaction (after the
    /// account lock): the token resolves, its device is not revoked, and it is the same device and
    /// account the request was first authenticated as.
    /// </summary>
    internal static async Task<bool> ValidateClipboardSessionInTransactionAsync(
        HttpRequest request,
        DbConnection connection,
        DbTransaction transaction,
        AuthAccessValidation session)
    {
        var token = ExtractBearerToken(request);
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var current = await ValidateAccessTokenAsync(connection, transaction, token.Trim(), DateTimeOffset.UtcNow);
        return current is not null
            && !current.DeviceRevoked
            && string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal)
            && string.Equals(current.UserId, session.UserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A device row written inside the caller's transaction, under the name the device-join approval
    /// uses (see <see cref="UpsertDeviceRegistrationInTransactionAsync"/>).
    /// </summary>
    internal static Task<DeviceRegistrationRecord> UpsertDeviceRecordAsync(
        DbConnection connection,
        DbTransaction transaction,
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
        CancellationToken cancellationToken,
        EmailDeviceBindingProof? emailBindingProof,
        VellaTor.Server.ContactClipboard.ContactClipboardKeysetStore.TrustedDeviceKeyReplacement? trustedReplacement) =>
        UpsertDeviceRegistrationInTransactionAsync(connection, transaction, deviceId, userId, deviceName, platform,
            publicKey, nowUtc, allowUnrevoke, e2eSupported, e2ePublicKey, clipboardE2eSupported, isServerAgent,
            fullFolderSyncSupported, trafficType, lifecycleLedger, clientVersion, cancellationToken, emailBindingProof,
            trustedReplacement, null);

    /// <summary>The client version a request carries, as the lifecycle ledger records it (see <see cref="ResolveClientVersion"/>).</summary>
    internal static string GetLifecycleCommitCommand(HttpRequest request) => ResolveClientVersion(request);

    /// <summary>
    /// The answer when a device-join decision lost its compare-and-set: the transaction is rolled
    /// back and the request's current status is reported as 409 already_decided (404 when the
    /// request is gone).
    /// </summary>
    internal static async Task<IResult> DeviceJoinDecisionCasConflictAsync(
        DbTransaction transaction,
        string requestId,
        string decision,
        CancellationToken cancellationToken)
    {
        var connection = transaction.Connection!;
        await transaction.RollbackAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT status FROM device_join_requests WHERE id = @id;";
        command.AddParam("@id", requestId);
        var status = await command.ExecuteScalarAsync(cancellationToken) as string;
        Serilog.Log.Information(
            "Lifecycle: {Event} {JoinRequestId} {Status} decision={Decision}",
            "device_join_request_decide", requestId, "lost_race", decision);
        return status is null
            ? Results.NotFound(new { error = "join_request_not_found", joinRequestId = requestId })
            : Results.Conflict(new { error = "already_decided", status });
    }

    /// <summary>
    /// Subscribes an approved joining device to the account's folders shared with all its devices
    /// (see <see cref="SetEnabledFolderDeviceIdsAsync"/>); the folder ids it was subscribed to.
    /// </summary>
    internal static Task<IReadOnlyList<string>> AutoSubscribeUserToPeerSpaceMembersAsync(
        string dbPath,
        string userId,
        string deviceId,
        DateTimeOffset nowUtc) =>
        SetEnabledFolderDeviceIdsAsync(dbPath, userId, deviceId, nowUtc);

    /// <summary>The folder key an invite carries for an E2E folder (sealed by the inviter), or null when it carries none.</summary>
    internal static string? ResolveE2eFolderKeyCiphertext(InviteRecord invite) =>
        string.IsNullOrWhiteSpace(invite.E2eFolderKeyCiphertext) ? null : invite.E2eFolderKeyCiphertext;

    /// <summary>A refused device-key proof, as the other problem answers (see <see cref="ProblemResult"/>).</summary>
    internal static IResult ProofFailure(int statusCode, string reasonCode, string detail) =>
        ProblemResult(statusCode, reasonCode, detail);

    /// <summary>The explicit recipients of each event, under the name the history handlers use (see <see cref="ListClipboardRecipientsAsync"/>).</summary>
    internal static Task<Dictionary<long, IReadOnlyList<string>>> GetEventRecipientDeviceIdsAsync(string dbPath, string? userId, IReadOnlyList<long> eventIds) =>
        ListClipboardRecipientsAsync(dbPath, userId, eventIds);

    /// <summary>
    /// The account's clipboard events, newest first, at most <paramref name="limit"/>: with
    /// <paramref name="includeAccountWide"/> every event of the account, else those the device may
    /// see (its own, broadcast ones and those naming it, as <see cref="ListClipboardEventsAsync"/>);
    /// with <paramref name="historyOnly"/> only history-eligible ones; with a positive
    /// <paramref name="beforeEventId"/> only events up to that id.
    /// </summary>
    internal static async Task<List<ClipboardEventRecord>> GetClipboardEventsAsync(
        string dbPath,
        int limit,
        string? userId,
        string deviceId,
        bool historyOnly,
        bool includeAccountWide,
        long beforeEventId)
    {
        var result = new List<ClipboardEventRecord>();
        if (string.IsNullOrWhiteSpace(userId))
        {
            return result;
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, origin_platform, origin_device_id, content_type, text, payload_base64, created_at_utc, folder_id,
                   encrypted, client_event_id, key_version, save_to_history
            FROM clipboard_events
            WHERE user_id = @user_id
              AND (@before_event_id = 0 OR id <= @before_event_id)
              AND (@history_only = 0 OR save_to_history = 1)
              AND (
                  @account_wide = 1
                  OR origin_device_id = @device_id
                  OR NOT EXISTS (SELECT 1 FROM clipboard_event_recipients cer WHERE cer.event_id = clipboard_events.id)
                  OR EXISTS (SELECT 1 FROM clipboard_event_recipients cer WHERE cer.event_id = clipboard_events.id AND cer.device_id = @device_id)
              )
            ORDER BY id DESC
            LIMIT @limit;
            """;
        command.AddParam("@user_id", userId.Trim());
        command.AddParam("@device_id", deviceId);
        command.AddParam("@before_event_id", Math.Max(0, beforeEventId));
        command.AddParam("@history_only", historyOnly ? 1 : 0);
        command.AddParam("@account_wide", includeAccountWide ? 1 : 0);
        command.AddParam("@limit", Math.Max(1, limit));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new ClipboardEventRecord(
                reader.GetI64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? "text/plain" : reader.GetString(3),
                reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                DateTimeOffset.Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                !reader.IsDBNull(8) && reader.GetI64(8) != 0,
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? 0 : reader.GetI32(10),
                reader.GetI64(11) != 0));
        }

        return result;
    }

    /// <summary>
    /// Restores a history event to the account's clipboard: a copy of it (content, origin, folder,
    /// encryption, history eligibility and recipients) becomes the newest event, which the devices'
    /// long polls then deliver. False when the account holds no such event.
    /// </summary>
    internal static async Task<bool> MarkClipboardEventRestoredAsync(string dbPath, long eventId, string userId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        await using var copy = connection.CreateCommand();
        copy.Transaction = transaction;
        copy.CommandText = """
            INSERT INTO clipboard_events(origin_platform, origin_device_id, content_type, text, payload_base64, created_at_utc, folder_id, user_id, encrypted, client_event_id, key_version, save_to_history)
            SELECT origin_platform, origin_device_id, content_type, text, payload_base64, @created_at_utc, folder_id, user_id, encrypted, NULL, key_version, save_to_history
            FROM clipboard_events
            WHERE id = @event_id AND user_id = @user_id
            RETURNING id;
            """;
        copy.AddParam("@created_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        copy.AddParam("@event_id", eventId);
        copy.AddParam("@user_id", userId);
        var restoredId = await copy.ExecuteScalarAsync();
        if (restoredId is null or DBNull)
        {
            await transaction.RollbackAsync();
            return false;
        }

        await using var recipients = connection.CreateCommand();
        recipients.Transaction = transaction;
        recipients.CommandText = """
            INSERT INTO clipboard_event_recipients(event_id, device_id)
            SELECT @restored_id, device_id FROM clipboard_event_recipients WHERE event_id = @event_id;
            """;
        recipients.AddParam("@restored_id", Convert.ToInt64(restoredId));
        recipients.AddParam("@event_id", eventId);
        await recipients.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        return true;
    }
}
