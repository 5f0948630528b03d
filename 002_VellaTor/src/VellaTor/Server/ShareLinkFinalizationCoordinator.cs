using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Idempotent share-link creation records (<c>share_link_finalizations</c>, migrations 72/95/114):
/// one row per (user, route, operation id) remembers which link an upload became and how that
/// ended, so a client retrying an operation learns its outcome instead of creating a second link.
/// Rows are kept 30 days; older operations answer "outcome unknown".
/// </summary>
internal sealed partial class ShareLinkFinalizationCoordinator
{
    internal const string LookupHorizonUnknown = "lookup_horizon_unknown";

    private readonly string _databasePath;

    public ShareLinkFinalizationCoordinator(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = databasePath;
    }

    /// <summary>
    /// The upload id an owner-scoped chunked operation is recorded under: a stable id derived from
    /// the owner and the client's operation id, so two accounts' operation ids never collide.
    /// </summary>
    internal static string OwnerScopedUploadId(string userId, string operationId)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("share-upload-owner-scope\n" + userId + "\n" + operationId));
        return new Guid(digest.AsSpan(0, 16)).ToString("N");
    }

    /// <summary>
    /// What became of an operation: Found with its record, Conflict when the caller's fingerprint
    /// names a different request under the same operation id, or OutcomeUnknown
    /// (<see cref="LookupHorizonUnknown"/>) when no record is kept for it.
    /// </summary>
    internal async Task<ShareLinkLookupResult> LookupAsync(
        string userId,
        string route,
        string operationId,
        string? fingerprint,
        CancellationToken cancellationToken)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT f.fingerprint, f.status, f.link_id, f.original_file_name, f.size_bytes, f.content_hash,
                   f.encryption_version, f.created_at_utc, f.expires_at_utc, f.recipient_email, f.last_error,
                   s.revoked_at_utc, s.expires_at_utc, s.id
            FROM share_link_finalizations f
            LEFT JOIN share_links s ON s.id = f.link_id
            WHERE f.user_id = @user AND f.route = @route AND f.idempotency_key = @operation
            LIMIT 1;
            """;
        command.AddParam("@user", userId);
        command.AddParam("@route", route);
        command.AddParam("@operation", operationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new ShareLinkLookupResult(ShareLinkLookupDisposition.OutcomeUnknown, null, LookupHorizonUnknown);
        }

        var storedFingerprint = reader.GetString(0);
        if (!string.IsNullOrWhiteSpace(fingerprint)
            && !string.Equals(storedFingerprint, fingerprint.Trim(), StringComparison.Ordinal))
        {
            return new ShareLinkLookupResult(ShareLinkLookupDisposition.Conflict, null, "fingerprint_mismatch");
        }

        string? Text(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        var lastError = Text(10);
        var linkRevokedAt = Text(11);
        var linkExpiresAt = Text(12);
        var linkPresent = !reader.IsDBNull(13);
        var status = reader.GetString(1) switch
        {
            "committed" when lastError == "share_link_revoked" || !string.IsNullOrWhiteSpace(linkRevokedAt) => "revoked",
            "committed" when lastError == "share_link_expired" || !linkPresent
                || (DateTimeOffset.TryParse(linkExpiresAt, out var expires) && expires <= DateTimeOffset.UtcNow) => "expired",
            "committed" => "link-ready",
            "failed" => "failed-retryable",
            "cleanup_pending" => "cleanup-pending",
            _ => "in-progress"
        };
        var linkId = reader.GetString(2);
        return new ShareLinkLookupResult(
            ShareLinkLookupDisposition.Found,
            new ShareLinkLookupRecord(
                operationId,
                storedFingerprint,
                status,
                ActivityId: status == "link-ready" ? linkId : null,
                OriginalFileName: reader.GetString(3),
                SizeBytes: reader.GetInt64(4),
                ContentHash: reader.GetString(5),
                EncryptionVersion: reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6)),
                CreatedAtUtc: Text(7),
                ExpiresAtUtc: Text(8),
                RecipientEmail: Text(9),
                ReasonCode: status is "failed-retryable" or "revoked" or "expired" ? lastError : null));
    }

    /// <summary>
    /// True when <paramref name="creatorUserId"/> is a guest account that was merged into
    /// <paramref name="userId"/>'s account (its id stands as an alias of that account's
    /// participant id), so the merged account still owns the guest's uploads.
    /// </summary>
    internal async Task<bool> IsMergedCreatorAliasAsync(
        string userId,
        string creatorUserId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(creatorUserId))
            return false;
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM participant_aliases a
            JOIN users u ON u.id = @user
            WHERE a.alias_participant_id = @creator
              AND a.canonical_participant_id = COALESCE(NULLIF(u.participant_id, ''), u.id)
            LIMIT 1;
            """;
        command.AddParam("@user", userId);
        command.AddParam("@creator", creatorUserId);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }
}
