using System.Data.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Storage;
using VellaTor.Core.Data;
using VellaTor.Server;

/// <summary>Program members the identity, account and billing handlers read.</summary>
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

    // ---- The legacy sync handlers of Program.LegacyDeleteAndRename (trash, additive rename, rename hints, changes
    // batch, manual sweep and repair).

    /// <summary>The actor id the audit records for an operator-token change that names no account or device.</summary>
    private const string OperatorActorId = "operator";

    /// <summary>
    /// Who makes a sync mutation and in which role, or the refusal: the operator's API token acts as
    /// the folder's owner on behalf of the device it names (X-Device-Id; "operator" when none); a bearer session acts in
    /// its account's live role in the request's folder (403 folder_access_denied without one; a
    /// named X-Device-Id must be the session's device).
    /// </summary>
    internal static async Task<(SyncMutationActor? Actor, IResult? Failure)> ResolveSyncMutationActorAsync(HttpRequest request, string? apiToken, string dbPath)
    {
        var folderId = GetRequestFolderId(request);
        var claimedDevice = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
        var clientVersion = ResolveClientVersion(request);
        var platform = request.Headers["X-VellaTor-Platform"].FirstOrDefault()?.Trim();
        if (string.IsNullOrEmpty(platform))
        {
            platform = "unknown";
        }
        if (IsAuthorized(request, apiToken))
        {
            var folder = await GetFolderAsync(dbPath, folderId);
            return (new SyncMutationActor(folder?.UserId ?? OperatorActorId, string.IsNullOrEmpty(claimedDevice) ? OperatorActorId : claimedDevice,
                null, FolderRoleVocabulary.Owner, clientVersion, platform, request.HttpContext.TraceIdentifier), null);
        }

        var (session, failure) = await AuthorizeBearerSessionAsync(request, dbPath);
        if (failure is not null)
        {
            return (null, failure);
        }

        if (!string.IsNullOrEmpty(claimedDevice) && !string.Equals(claimedDevice, session!.DeviceId, StringComparison.Ordinal))
        {
            return (null, EndpointSecurityResponses.DeviceSessionMismatch(claimedDevice));
        }

        var role = await GetFolderRoleAsync(dbPath, session!.UserId, folderId);
        if (role is null)
        {
            return (null, Results.Json(new { error = "folder_access_denied", folderId }, statusCode: StatusCodes.Status403Forbidden));
        }

        return (new SyncMutationActor(session.UserId, session.DeviceId, session.SessionId, role, clientVersion, platform,
            request.HttpContext.TraceIdentifier), null);
    }

    /// <summary>Whether a folder role may change content: the owner and members (editors); a viewer may not.</summary>
    internal static bool CanChangeFolderContent(string? role) =>
        (role ?? string.Empty).Trim().ToLowerInvariant() is FolderRoleVocabulary.Owner
        || FolderRoleVocabulary.NormalizeGrantableStorageRole(role) == FolderRoleVocabulary.Member;

    /// <summary>403 content_mutation_role_denied: the caller's role in the folder may not change its content.</summary>
    internal static IResult ContentMutationRoleDenied(string folderId, string? role) =>
        Results.Problem(
            detail: "This folder role can read but not change the folder's content.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Content changes not allowed",
            extensions: new Dictionary<string, object?>
            {
                ["error"] = "content_mutation_role_denied",
                ["reasonCode"] = "content_mutation_role_denied",
                ["folderId"] = folderId,
                ["role"] = FolderRoleVocabulary.ToPresentationRole(role ?? string.Empty)
            });

    /// <summary>The highest version any record of the path holds in the folder; 0 when it has none.</summary>
    internal static async Task<int> GetLatestPathVersionAsync(string dbPath, string folderId, string relativePath)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM file_records WHERE folder_id = @folder_id AND relative_path = @relative_path;";
        command.AddParam("@folder_id", folderId);
        command.AddParam("@relative_path", relativePath);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// The record whose content a path's restore or rename copies: with
    /// <paramref name="skipDeletions"/> (a restore from trash) the newest record that still holds
    /// content, past the deletion; without, the path's newest record, null when that is a deletion.
    /// </summary>
    internal static async Task<FileRecord?> FindCopySourceRecordAsync(string dbPath, string folderId, string relativePath, bool skipDeletions)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + FileRecordColumns + """
             FROM file_records
            WHERE folder_id = @folder_id AND relative_path = @relative_path
              AND (@skip_deletions = 0 OR is_deleted = 0)
            ORDER BY version DESC
            LIMIT 1;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@relative_path", relativePath);
        command.AddParam("@skip_deletions", skipDeletions ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        var record = ReadFileRecord(reader);
        return record.IsDeleted ? null : record;
    }

    /// <summary>
    /// After a copy was refused because the source's content is gone: when the source's staged blob
    /// file is missing its row is expired (as the staged repair does), so the uploader is asked to
    /// restage it.
    /// </summary>
    internal static async Task ExpireMissingStagedSourceAsync(FileRecord source)
    {
        if (string.IsNullOrWhiteSpace(source.StoredFileName)
            || await stagedBlobStorage.ExistsAsync(source.StoredFileName, CancellationToken.None))
        {
            return;
        }

        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE staged_blobs SET status = 'expired' WHERE id = @id AND status = 'staged' AND stored_file_name = @stored_file_name;";
        update.AddParam("@id", source.Id);
        update.AddParam("@stored_file_name", source.StoredFileName);
        if (await update.ExecuteNonQueryAsync() > 0)
        {
            await RecordUploadOperationStateAsync(connection, transaction, source.Id, UploadOperationState.Expired,
                "expired due to missing staged blob file");
            Interlocked.Increment(ref stagedBlobsExpiredRepairCounter);
        }

        await transaction.CommitAsync();
    }

    /// <summary>Starts a maintenance sweep in the background (the write-count trigger); its failures are recorded by the sweep.</summary>
    internal static void StartWriteCountMaintenanceSweep()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await RunMaintenanceSweepAsync("write_count");
            }
            catch (Exception exception)
            {
                app.Logger.LogError(exception, "Maintenance sweep after writes failed");
            }
        });
    }

    /// <summary>Whether the same rename hint (source path and version to the same target) is already in the folder's change feed.</summary>
    internal static async Task<bool> IsRenameHintAnnouncedAsync(string dbPath, string folderId, string oldPath, int sourceVersion, string newPath)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM change_events
            WHERE folder_id = @folder_id AND relative_path = @old_path AND version = @version
              AND renamed_to_relative_path = @new_path AND operation IN ('renamehint', 'upsert')
            LIMIT 1;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@old_path", oldPath);
        command.AddParam("@version", sourceVersion);
        command.AddParam("@new_path", newPath);
        return await command.ExecuteScalarAsync() is not null;
    }

    private const string TrashItemColumns =
        "id, relative_path, deleted_record_id, deleted_version, deleted_at_utc, expires_at_utc, restored_at_utc, restore_record_id, folder_id";

    private static TrashItemRecord ReadTrashItem(DbDataReader reader) => new(
        reader.GetString(0),
        reader.GetString(1),
        reader.GetString(2),
        reader.GetI32(3),
        DateTimeOffset.Parse(reader.GetString(4)),
        DateTimeOffset.Parse(reader.GetString(5)),
        reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6)),
        reader.IsDBNull(7) ? null! : reader.GetString(7),
        reader.GetString(8));

    /// <summary>The folder's trash: entries not restored and not expired at <paramref name="nowUtc"/>, newest deletion first.</summary>
    internal static async Task<List<TrashItemRecord>> ListFolderTrashAsync(string dbPath, string folderId, DateTimeOffset nowUtc)
    {
        var items = new List<TrashItemRecord>();
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + TrashItemColumns + """
             FROM trash_items
            WHERE folder_id = @folder_id AND restored_at_utc IS NULL AND expires_at_utc > @now
            ORDER BY deleted_at_utc DESC;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(ReadTrashItem(reader));
        }

        return items;
    }

    /// <summary>The path's newest trash entry still restorable at <paramref name="nowUtc"/>; null when there is none.</summary>
    internal static async Task<TrashItemRecord?> FindTrashItemAsync(string dbPath, string folderId, string relativePath, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + TrashItemColumns + """
             FROM trash_items
            WHERE folder_id = @folder_id AND relative_path = @relative_path
              AND restored_at_utc IS NULL AND expires_at_utc > @now
            ORDER BY deleted_at_utc DESC
            LIMIT 1;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@relative_path", relativePath);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadTrashItem(reader) : null;
    }

    /// <summary>Links a trash entry to the record that restored it; an entry restored already keeps its first restore.</summary>
    internal static async Task LinkTrashItemToRestoreAsync(string dbPath, string trashItemId, string restoreRecordId, DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE trash_items SET restored_at_utc = @now, restore_record_id = @restore_record_id WHERE id = @id AND restored_at_utc IS NULL;";
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@restore_record_id", restoreRecordId);
        command.AddParam("@id", trashItemId);
        await command.ExecuteNonQueryAsync();
    }
}
