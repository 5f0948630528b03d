/*
 * Makes share-link creation idempotent per user, route and idempotency key, so a retried request
 * does not create a second link. BeginAsync takes an in-process striped lock, checks that the
 * account exists, and reads or writes a row in share_link_finalizations. It returns a scope that
 * keeps the lock and says what the caller may do. For a Created scope the caller writes the stored
 * file, runs InsertLinkAsync inside its own transaction, commits it, then calls MarkCommitted. A
 * row moves from prepared to committed; a failed row can be prepared again, and
 * ReconcileAbandonedDirectPreparationsAsync turns stale direct rows into failed ones.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Data;

namespace VellaTor.Server;

internal sealed partial class ShareLinkFinalizationCoordinator
{
    /// <summary>
    /// Public tokens are random and only their hash is stored, so a token cannot be derived
    /// again: a replay of a committed operation issues a fresh one (see <see cref="BeginAsync"/>).
    /// </summary>
    internal const string RandomTokenKeyVersion = "random-v1";

    /// <summary>
    /// Static, so all instances in the process share these 64 single-holder locks. Two operations
    /// that hash to the same stripe run one after the other, even when they are unrelated.
    /// </summary>
    private static readonly SemaphoreSlim[] Stripes =
        Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    /// <summary>
    /// The request a finalization row stands for: every field of the input except the caller's
    /// note, as lowercase hex SHA-256 over a fixed JSON shape.
    /// </summary>
    internal static string ComputeFingerprint(ShareLinkFinalizationInput input)
    {
        // Array order and contents define the fingerprint. Reordering or adding a field changes
        // the hash of every request, so retries of rows stored earlier would then come back as
        // Conflict. The content hash is uppercased, so "ab12" and "AB12" give the same
        // fingerprint.
        var canonical = JsonSerializer.SerializeToUtf8Bytes(new object?[]
        {
            input.Route, input.DeviceId, input.OriginalFileName, input.SizeBytes,
            input.ContentHash.ToUpperInvariant(), input.MaxDownloads, input.RecipientEmail,
            input.ExpiresInHours, input.EncryptionVersion, input.PhysicalUploadId
        });
        return Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
    }

    /// <summary>
    /// Starts one link creation under the (user, route, operation) stripe. Created: a prepared
    /// row now names a new link id and stored file name that the caller writes and then commits
    /// with <see cref="CommitAsync"/>. Replay: the operation already made a live link, returned
    /// with a newly issued token. Conflict, InProgress, CleanupPending and AccountUnavailable
    /// carry no work. The scope holds the stripe until it is disposed.
    /// </summary>
    internal async Task<ShareLinkFinalizationScope> BeginAsync(
        ShareLinkFinalizationInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        var fingerprint = ComputeFingerprint(input);
        // Newlines keep the fields apart, so user "a" with route "bc" does not collide with user
        // "ab" with route "c". Without an idempotency key a random GUID is hashed, which puts such
        // requests on an arbitrary stripe.
        var stripeKey = SHA256.HashData(Encoding.UTF8.GetBytes(
            input.UserId + "\n" + input.Route + "\n" + (input.IdempotencyKey ?? Guid.NewGuid().ToString("N"))));
        // The first hash byte is 0 to 255, and 256 is a multiple of 64, so each stripe is equally
        // likely. For example, byte 195 selects stripe 3.
        var stripe = Stripes[stripeKey[0] % Stripes.Length];
        // The wait comes before the try: if it is cancelled, the stripe was never taken, and the
        // catch must not release it.
        await stripe.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Every returned scope receives the stripe and becomes responsible for releasing it.
            ShareLinkFinalizationScope Scope(
                ShareLinkFinalizationDisposition disposition, string attemptId, string linkId,
                string storedFileName, ShareLinkFinalizationResult result) =>
                new(stripe, this, disposition, input, fingerprint, attemptId, linkId, storedFileName,
                    RandomTokenKeyVersion, result);
            ShareLinkFinalizationResult Empty() => new("", "", input.OriginalFileName, input.SizeBytes,
                input.ContentHash, input.MaxDownloads, input.RecipientEmail, input.EncryptionVersion, now, now);

            // Every return disposes the connection and transaction. The paths that return without
            // committing (AccountUnavailable, Conflict, InProgress, CleanupPending) have their
            // transaction rolled back when it is disposed.
            await using var connection = ServerDb.Create(_databasePath);
            await connection.OpenAsync(cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            await using (var account = connection.CreateCommand())
            {
                account.Transaction = transaction;
                account.CommandText = "SELECT 1 FROM users WHERE id = @user LIMIT 1;";
                account.AddParam("@user", input.UserId);
                // ExecuteScalarAsync returns null when no row matches, meaning the user no longer
                // exists.
                if (await account.ExecuteScalarAsync(cancellationToken) is null)
                    return Scope(ShareLinkFinalizationDisposition.AccountUnavailable, "", "", "", Empty());
            }

            // Fresh ids and a token are made on every call, but only the Created and Replay paths
            // use them. Replay keeps only the token.
            var attemptId = Guid.NewGuid().ToString("N");
            var linkId = Guid.NewGuid().ToString("N");
            var storedFileName = "share_" + linkId;
            var token = NewToken();
            // For example, 168 hours requested at noon gives an expiry seven days later at noon.
            var expiresAt = now.AddHours(input.ExpiresInHours);
            var created = new ShareLinkFinalizationResult(linkId, token, input.OriginalFileName,
                input.SizeBytes, input.ContentHash, input.MaxDownloads, input.RecipientEmail,
                input.EncryptionVersion, now, expiresAt);
            // Without a key, nothing is recorded and nothing can be replayed. The transaction
            // holds only the account check. InsertLinkAsync also skips the row update for such
            // scopes.
            if (input.IdempotencyKey is null)
            {
                await transaction.CommitAsync(cancellationToken);
                return Scope(ShareLinkFinalizationDisposition.Created, attemptId, linkId, storedFileName, created);
            }

            // status stays null when no row exists; the rest of the method uses that to choose
            // between insert and update.
            string? storedFingerprint = null, status = null, storedLinkId = null, storedName = null;
            string? createdAtText = null, expiresAtText = null;
            await using (var existing = connection.CreateCommand())
            {
                existing.Transaction = transaction;
                existing.CommandText = """
                    SELECT fingerprint, status, link_id, stored_file_name, created_at_utc, expires_at_utc
                    FROM share_link_finalizations
                    WHERE user_id = @user AND route = @route AND idempotency_key = @operation
                    LIMIT 1;
                    """;
                existing.AddParam("@user", input.UserId);
                existing.AddParam("@route", input.Route);
                existing.AddParam("@operation", input.IdempotencyKey);
                await using var reader = await existing.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    storedFingerprint = reader.GetString(0);
                    status = reader.GetString(1);
                    storedLinkId = reader.GetString(2);
                    storedName = reader.GetString(3);
                    createdAtText = reader.IsDBNull(4) ? null : reader.GetString(4);
                    expiresAtText = reader.IsDBNull(5) ? null : reader.GetString(5);
                }
            }

            if (status is not null)
            {
                // The same key came with a different request, so the caller gets the stored link
                // id and no work.
                if (!string.Equals(storedFingerprint, fingerprint, StringComparison.Ordinal))
                    return Scope(ShareLinkFinalizationDisposition.Conflict, "", storedLinkId!, storedName!, Empty());
                switch (status)
                {
                    case "committed":
                    {
                        // The first response was lost; only a fresh token can be handed out again.
                        await using var rotate = connection.CreateCommand();
                        // Replacing the stored hash makes the token issued earlier stop working.
                        // The guard limits this to a link that is not revoked and not expired.
                        // Both times use the same round-trip "O" format as the link insert, so
                        // comparing them as text follows time order.
                        rotate.Transaction = transaction;
                        rotate.CommandText = """
                            UPDATE share_links SET token_hash = @token_hash
                            WHERE id = @id AND user_id = @user AND revoked_at_utc IS NULL AND expires_at_utc > @now;
                            """;
                        rotate.AddParam("@token_hash", ServerHelpers.HashInviteSecret(token));
                        rotate.AddParam("@id", storedLinkId!);
                        rotate.AddParam("@user", input.UserId);
                        rotate.AddParam("@now", now.UtcDateTime.ToString("O"));
                        // The link was revoked or has expired, so no token is issued and the
                        // unchanged transaction rolls back.
                        if (await rotate.ExecuteNonQueryAsync(cancellationToken) == 0)
                            return Scope(ShareLinkFinalizationDisposition.Conflict, "", storedLinkId!, storedName!, Empty());
                        await transaction.CommitAsync(cancellationToken);
                        // The token is the new one. The other details come from this request,
                        // which the fingerprint check showed to be the same request. The times
                        // come from the row, or from this call when a stored value is null or does
                        // not parse.
                        var replay = created with
                        {
                            Id = storedLinkId!,
                            CreatedAtUtc = DateTimeOffset.TryParse(createdAtText, out var c) ? c : now,
                            ExpiresAtUtc = DateTimeOffset.TryParse(expiresAtText, out var e) ? e : expiresAt
                        };
                        return Scope(ShareLinkFinalizationDisposition.Replay, "", storedLinkId!, storedName!, replay);
                    }
                    case "cleanup_pending":
                        return Scope(ShareLinkFinalizationDisposition.CleanupPending, "", storedLinkId!, storedName!, Empty());
                    // A failed attempt may be retried: it falls through to the update below, which
                    // prepares the row again.
                    case "failed":
                        break;
                    default:
                        // "prepared" and any status not listed here mean another attempt owns the
                        // operation.
                        return Scope(ShareLinkFinalizationDisposition.InProgress, "", storedLinkId!, storedName!, Empty());
                }
            }

            await using (var write = connection.CreateCommand())
            {
                write.Transaction = transaction;
                // The update re-prepares only a failed row, with a new attempt id, link id and
                // stored name. The fingerprint and file columns are left alone because they
                // already match.
                write.CommandText = status is null
                    ? """
                      INSERT INTO share_link_finalizations(
                          user_id, route, idempotency_key, fingerprint, attempt_id, status, link_id,
                          stored_file_name, device_id, original_file_name, size_bytes, content_hash,
                          max_downloads, recipient_email, expires_in_hours, token_key_version,
                          created_at_utc, expires_at_utc, last_error, encryption_version, physical_upload_id)
                      VALUES (@user, @route, @operation, @fingerprint, @attempt, 'prepared', @link,
                          @stored, @device, @name, @size, @hash,
                          @max_downloads, @recipient, @hours, @key_version,
                          @created, @expires, NULL, @encryption, @physical);
                      """
                    : """
                      UPDATE share_link_finalizations
                      SET attempt_id = @attempt, status = 'prepared', link_id = @link, stored_file_name = @stored,
                          device_id = @device, token_key_version = @key_version, created_at_utc = @created,
                          expires_at_utc = @expires, last_error = NULL
                      WHERE user_id = @user AND route = @route AND idempotency_key = @operation AND status = 'failed';
                      """;
                write.AddParam("@user", input.UserId);
                write.AddParam("@route", input.Route);
                write.AddParam("@operation", input.IdempotencyKey);
                write.AddParam("@fingerprint", fingerprint);
                write.AddParam("@attempt", attemptId);
                write.AddParam("@link", linkId);
                write.AddParam("@stored", storedFileName);
                write.AddParam("@device", input.DeviceId);
                write.AddParam("@name", input.OriginalFileName);
                write.AddParam("@size", input.SizeBytes);
                write.AddParam("@hash", input.ContentHash);
                // Optional values are stored as SQL NULL instead of a null parameter value.
                write.AddParam("@max_downloads", (object?)input.MaxDownloads ?? DBNull.Value);
                write.AddParam("@recipient", (object?)input.RecipientEmail ?? DBNull.Value);
                write.AddParam("@hours", input.ExpiresInHours);
                write.AddParam("@key_version", RandomTokenKeyVersion);
                write.AddParam("@created", now.UtcDateTime.ToString("O"));
                write.AddParam("@expires", expiresAt.UtcDateTime.ToString("O"));
                write.AddParam("@encryption", input.EncryptionVersion);
                write.AddParam("@physical", (object?)input.PhysicalUploadId ?? DBNull.Value);
                await write.ExecuteNonQueryAsync(cancellationToken);
            }
            // The prepared row is committed before the caller writes its file. A process that
            // stops after this point leaves a prepared row without a link, which the startup
            // reconcile finds for the direct route.
            await transaction.CommitAsync(cancellationToken);
            return Scope(ShareLinkFinalizationDisposition.Created, attemptId, linkId, storedFileName, created);
        }
        catch
        {
            // The stripe is released here only on failure. On success the returned scope holds it
            // until it is disposed.
            stripe.Release();
            throw;
        }
    }

    /// <summary>
    /// Inserts the link of a Created scope and marks its finalization row committed, inside the
    /// caller's transaction; the caller commits it and then calls <see cref="MarkCommitted"/>.
    /// </summary>
    internal static async Task InsertLinkAsync(
        ShareLinkFinalizationScope scope, DbConnection connection, DbTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Replay and the other dispositions carry no new link to insert.
        if (scope.Disposition != ShareLinkFinalizationDisposition.Created)
            throw new InvalidOperationException("Only a created share-link finalization inserts its link.");
        var result = scope.Result;
        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO share_links(
                    id, token_hash, user_id, device_id, original_file_name, stored_file_name, size_bytes,
                    content_hash, max_downloads, download_count, created_at_utc, expires_at_utc, revoked_at_utc,
                    recipient_email, encryption_version)
                VALUES (@id, @token_hash, @user, @device, @name, @stored, @size,
                    @hash, @max_downloads, 0, @created, @expires, NULL,
                    @recipient, @encryption);
                """;
            insert.AddParam("@id", scope.LinkId);
            // Only the hash of the token is stored, so the plain token exists only in the result
            // handed back to the caller.
            insert.AddParam("@token_hash", ServerHelpers.HashInviteSecret(result.Token));
            insert.AddParam("@user", scope.Input.UserId);
            insert.AddParam("@device", scope.Input.DeviceId);
            insert.AddParam("@name", result.OriginalFileName);
            insert.AddParam("@stored", scope.StoredFileName);
            insert.AddParam("@size", result.SizeBytes);
            insert.AddParam("@hash", result.ContentHash);
            insert.AddParam("@max_downloads", (object?)result.MaxDownloads ?? DBNull.Value);
            insert.AddParam("@created", result.CreatedAtUtc.UtcDateTime.ToString("O"));
            insert.AddParam("@expires", result.ExpiresAtUtc.UtcDateTime.ToString("O"));
            insert.AddParam("@recipient", (object?)result.RecipientEmail ?? DBNull.Value);
            insert.AddParam("@encryption", result.EncryptionVersion);
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        if (scope.Input.IdempotencyKey is null)
            return;
        await using var commit = connection.CreateCommand();
        commit.Transaction = transaction;
        commit.CommandText = """
            UPDATE share_link_finalizations SET status = 'committed', last_error = NULL
            WHERE user_id = @user AND route = @route AND idempotency_key = @operation
              AND attempt_id = @attempt AND status = 'prepared';
            """;
        commit.AddParam("@user", scope.Input.UserId);
        commit.AddParam("@route", scope.Input.Route);
        commit.AddParam("@operation", scope.Input.IdempotencyKey);
        commit.AddParam("@attempt", scope.AttemptId);
        // Exactly one row must move from prepared to committed under this attempt id. If a later
        // attempt re-prepared the row, no row matches, and the throw reaches the caller before it
        // commits.
        if (await commit.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("The share-link finalization attempt no longer owns its operation.");
    }

    /// <summary>
    /// At startup no direct (single-request) finalization can still be running, so a direct row
    /// left prepared before <paramref name="cutoff"/> without its link belongs to a process that
    /// stopped mid-way: it becomes a retryable failure, which releases the bytes it held and
    /// leaves its unreferenced payload to the orphan sweep. Returns how many rows changed.
    /// </summary>
    internal async Task<int> ReconcileAbandonedDirectPreparationsAsync(
        DateTimeOffset cutoff, CancellationToken cancellationToken)
    {
        await using var connection = ServerDb.Create(_databasePath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // A row with a null creation time counts as older than any cutoff. The NOT EXISTS check
        // keeps rows whose link was inserted, even if their status was never updated. Only rows
        // for the direct route are touched.
        command.CommandText = """
            UPDATE share_link_finalizations
            SET status = 'failed', last_error = 'finalization_abandoned'
            WHERE route = 'direct' AND status = 'prepared'
              AND (created_at_utc IS NULL OR created_at_utc < @cutoff)
              AND NOT EXISTS (SELECT 1 FROM share_links s WHERE s.id = share_link_finalizations.link_id);
            """;
        command.AddParam("@cutoff", cutoff.UtcDateTime.ToString("O"));
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Records that the transaction holding <see cref="InsertLinkAsync"/> committed.</summary>
    internal static void MarkCommitted(ShareLinkFinalizationScope scope) => scope.Committed = true;

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=' of padding. Trimming it and
    /// swapping '+' and '/' gives a 43-character URL-safe token.
    /// </summary>
    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
