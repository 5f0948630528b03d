/*
 * Decides whether an email sign-in may bind to a device id, and shapes the telemetry and HTTP
 * refusals that follow from that decision. CheckAsync reads the devices row and takes one of three
 * branches. With no row, it checks for a pending join request. With a row owned by the target
 * account, it looks for a matching live bearer session or a key proof against a trusted stored
 * key. With a row owned by another account, it allows the sign-in only on that owner's live
 * bearer. The decision it returns feeds ReportLiveRowUnproven, whose text comes from
 * LiveRowUnprovenNotice, and the Refuse overloads. When a transaction is passed on Postgres, every
 * read locks the rows it touches.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>
/// Email sign-in device-account binding. Fail-closed.
///
/// An email sign-in may adopt a live device id only when it named that
/// device's own session, or proved the device possesses the private key
/// whose public half is committed on the devices row.
/// </summary>
internal static class EmailDeviceBindingGuard
{
    /// <summary>
    /// Reason codes for a sign-in on an owned live row that matched neither a bearer nor a key
    /// proof; UnprovenReasonFor or CheckAsync picks one, and LiveRowUnprovenNotice maps it to a
    /// fingerprint and cause text.
    /// </summary>
    internal const string UnprovenNoProof = "no-proof";
    internal const string UnprovenProofInvalid = "proof-invalid";
    internal const string UnprovenChallengeUnknown = "challenge-unknown";
    internal const string UnprovenRowKeyless = "row-keyless";
    /// <summary>
    /// key-replacement-unapproved. The sign-in presented a key proof, but the row's
    /// key is not trusted and its replacement could not be proven.
    /// </summary>
    internal const string UnprovenKeyReplacement = "key-replacement-unapproved";
    /// <summary>
    /// Returned as the decision's refusal code and echoed as the "code" extension of the 403
    /// problem that Refuse builds.
    /// </summary>
    internal const string PendingJoinReasonCode = "device_id_pending_join";
    /// <summary>
    /// Fingerprints sent as the first telemetry extra, so captures group by cause.
    /// </summary>
    internal const string PendingJoinFingerprint = "email-verify-device_id_pending_join";
    internal const string LiveRowUnprovenFingerprint = "email-verify-live-device-unproven";
    internal const string KeyProofInvalidFingerprint = "email-verify-key-proof-invalid";
    internal const string KeyProofChallengeUnknownFingerprint = "email-verify-key-proof-challenge-unknown";
    internal const string KeyReplacementUnapprovedFingerprint = "email-verify-key-replacement-unapproved";

    public static async Task<EmailDeviceBindingDecision> CheckAsync(
        string dbPath,
        EmailDeviceBindingProof proof,
        DateTimeOffset nowUtc)
    {
        // Opens its own connection and passes no transaction, so rowLock stays empty and no row is
        // locked.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        return await CheckAsync(connection, null, proof, nowUtc);
    }

    public static async Task<EmailDeviceBindingDecision> CheckAsync(
        DbConnection connection,
        DbTransaction? transaction,
        EmailDeviceBindingProof proof,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Row locks are added only on Postgres inside a transaction; BearerMatchesAsync reads this
        // string's length to decide whether to lock the token and session rows too.
        var rowLock = transaction != null && ServerDb.Backend == DbBackend.Postgres ? " FOR UPDATE" : string.Empty;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // custody_trusted_key is the last key the owning account approved;
        // custody_proven_key is the row's current key.
        command.CommandText =
            "SELECT user_id, revoked_at_utc, e2e_public_key, custody_proof_required_at_utc, " +
            "custody_proven_key_sha256, custody_trusted_key_sha256 FROM devices WHERE id = @id" +
            rowLock + ";";
        command.AddParam("@id", proof.DeviceId);

        string? rowUserId;
        bool rowRevoked;
        string? storedKey;
        bool suspended;
        bool trusted;
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
            {
                // The reader is disposed before IsNamedByPendingJoinAsync runs another command on
                // the same connection, since an open reader can block further commands on it.
                await reader.DisposeAsync();
                // No row yet: first contact, unless the id belongs to a pending
                // join request on the account.
                return await IsNamedByPendingJoinAsync(connection, transaction, proof, cancellationToken)
                    ? new EmailDeviceBindingDecision(false, null, PendingJoinReasonCode, false, false, false, false, null, null, null)
                    : new EmailDeviceBindingDecision(true, null, null, false, false, false, false, null, null, null);
            }

            rowUserId = reader.IsDBNull(0) ? null : reader.GetString(0);
            // A non-null but blank revoked_at_utc counts as not revoked.
            rowRevoked = !reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1));
            // A blank key becomes null, so later checks only need to test for null.
            storedKey = reader.IsDBNull(2) || string.IsNullOrWhiteSpace(reader.GetString(2)) ? null : reader.GetString(2);
            // Suspension is worked out by DeviceCustodyProof from three inputs: whether a
            // proof-required time is set, the stored key, and the proven-key hash.
            suspended = DeviceCustodyProof.IsSuspended(
                !reader.IsDBNull(3) && !string.IsNullOrWhiteSpace(reader.GetString(3)),
                storedKey,
                reader.IsDBNull(4) ? null : reader.GetString(4));
            // Trust comes from comparing the trusted-key hash with the stored key; the replacement
            // check below can still turn an untrusted result into trusted.
            trusted = DeviceCustodyProof.IsProvable(
                reader.IsDBNull(5) ? null : reader.GetString(5), storedKey);
        }

        // The row belongs to the account being signed into.
        if (string.Equals(rowUserId, proof.TargetUserId, StringComparison.Ordinal))
        {
            // A revoked row of the account is refused while a join request for
            // the same id is pending.
            if (rowRevoked)
            {
                return await IsNamedByPendingJoinAsync(connection, transaction, proof, cancellationToken)
                    ? new EmailDeviceBindingDecision(false, rowUserId, PendingJoinReasonCode, false, false, false, false, null, null, null)
                    : new EmailDeviceBindingDecision(true, rowUserId, null, false, false, false, false, null, null, null);
            }

            // An approved replacement is only looked for when the row holds an untrusted key and
            // the sign-in brought a key-possession delegate.
            if (!trusted && storedKey != null && proof.KeyPossession != null)
                trusted = await DeviceCustodyProof.MayProveReplacedKeyAsync(
                    connection, transaction, proof.ContactRelayDomain, rowUserId!, proof.DeviceId, nowUtc, cancellationToken);

            // The bearer is checked first, and KeyPossession is invoked only when no bearer
            // matched, so a matching session never runs the key check.
            bool bearerMatched = await BearerMatchesAsync(
                connection, transaction, proof, rowUserId!, nowUtc, rowLock, cancellationToken);
            // The key proof only counts against a trusted key the row holds.
            bool keyProven = !bearerMatched && storedKey != null && trusted
                && (proof.KeyPossession?.Invoke(storedKey) ?? false);
            // Example: a stored key that is still untrusted, with a delegate present, gives
            // key-replacement-unapproved. With no stored key and a delegate present,
            // UnprovenReasonFor gives row-keyless instead.
            string? unprovenReason = bearerMatched || keyProven
                ? null
                : storedKey != null && !trusted && proof.KeyPossession != null
                    ? UnprovenKeyReplacement
                    : UnprovenReasonFor(proof, storedKey);
            // An owned, unrevoked row is always allowed here; the flags record whether the bearer,
            // the key or neither proved it. The stored key is repeated as the proven key only when
            // the key proof succeeded.
            return new EmailDeviceBindingDecision(
                true, rowUserId, null, !bearerMatched && !keyProven, keyProven, bearerMatched, suspended,
                keyProven ? storedKey : null, unprovenReason, storedKey);
        }

        // The row has no owner, or belongs to another account and is revoked: refused with no
        // reason code.
        if (string.IsNullOrWhiteSpace(rowUserId) || rowRevoked)
            return new EmailDeviceBindingDecision(false, rowUserId, null, false, false, false, false, null, null, null);

        // Another account's live row may only be taken over by presenting a live bearer of that
        // account's session for this device.
        return new EmailDeviceBindingDecision(
            await BearerMatchesAsync(connection, transaction, proof, rowUserId, nowUtc, rowLock, cancellationToken),
            rowUserId, null, false, false, false, false, null, null, null);
    }

    /// <summary>
    /// Whether the presented access token belongs to a live session of this device
    /// and owner: first by the per-token table, then by the session's current hash
    /// or its previous hash within the rotation grace.
    /// </summary>
    private static async Task<bool> BearerMatchesAsync(
        DbConnection connection,
        DbTransaction? transaction,
        EmailDeviceBindingProof proof,
        string owner,
        DateTimeOffset nowUtc,
        string rowLock,
        CancellationToken cancellationToken)
    {
        // With no token hash there is nothing to match, and no query runs.
        if (string.IsNullOrWhiteSpace(proof.AccessTokenHash))
            return false;

        await using var tokenCommand = connection.CreateCommand();
        tokenCommand.Transaction = transaction;
        // The join requires the token and its session to agree on session, device and user, so a
        // token from another device or account cannot match.
        tokenCommand.CommandText =
            "SELECT t.expires_at_utc, s.revoked_at_utc\n" +
            "FROM auth_access_tokens t\n" +
            "JOIN auth_sessions s ON s.session_id = t.session_id\n" +
            "  AND s.device_id = t.device_id AND s.user_id = t.user_id\n" +
            "WHERE t.access_token_hash = @hash\n" +
            "  AND t.device_id = @device_id AND t.user_id = @user_id\n" +
            "LIMIT 1" + (rowLock.Length == 0 ? string.Empty : " FOR UPDATE OF t, s") + ";";
        tokenCommand.AddParam("@hash", proof.AccessTokenHash);
        tokenCommand.AddParam("@device_id", proof.DeviceId);
        tokenCommand.AddParam("@user_id", owner);
        await using (var tokenReader = await tokenCommand.ExecuteReaderAsync(cancellationToken))
        {
            // Once a per-token row exists it decides the outcome alone; an expired or revoked
            // token does not fall back to the session table.
            if (await tokenReader.ReadAsync(cancellationToken))
            {
                // The session must be unrevoked, and the token's expiry must parse and lie after
                // nowUtc; a missing or unparsable expiry gives false.
                return (tokenReader.IsDBNull(1) || string.IsNullOrWhiteSpace(tokenReader.GetString(1)))
                    && !tokenReader.IsDBNull(0)
                    && DateTimeOffset.TryParse(tokenReader.GetString(0), out var expiresAt)
                    && expiresAt > nowUtc;
            }
        }

        // Fallback for tokens without a per-token row: the hash is matched against the session's
        // current or previous access hash.
        await using var sessionCommand = connection.CreateCommand();
        sessionCommand.Transaction = transaction;
        sessionCommand.CommandText =
            "SELECT access_token_hash, access_expires_at_utc, revoked_at_utc, rotated_at_utc\n" +
            "FROM auth_sessions\n" +
            "WHERE device_id = @device_id AND user_id = @user_id\n" +
            "  AND (access_token_hash = @hash OR prev_access_token_hash = @hash)\n" +
            "LIMIT 1" + rowLock + ";";
        sessionCommand.AddParam("@hash", proof.AccessTokenHash);
        sessionCommand.AddParam("@device_id", proof.DeviceId);
        sessionCommand.AddParam("@user_id", owner);
        await using var sessionReader = await sessionCommand.ExecuteReaderAsync(cancellationToken);
        // Any non-null revoked_at_utc refuses here, even a blank one, unlike the devices-row
        // check.
        if (!await sessionReader.ReadAsync(cancellationToken) || !sessionReader.IsDBNull(2))
            return false;

        string? currentHash = sessionReader.IsDBNull(0) ? null : sessionReader.GetString(0);
        // The current hash is accepted until its access expiry passes.
        if (string.Equals(currentHash, proof.AccessTokenHash, StringComparison.Ordinal))
        {
            return !sessionReader.IsDBNull(1)
                && DateTimeOffset.TryParse(sessionReader.GetString(1), out var accessExpiresAt)
                && accessExpiresAt > nowUtc;
        }
        // Otherwise the previous hash matched and counts only within the grace after rotation.
        // Example: rotated 30 seconds ago with a 60-second grace gives true; rotated 90 seconds
        // ago gives false.
        return !sessionReader.IsDBNull(3)
            && DateTimeOffset.TryParse(sessionReader.GetString(3), out var rotatedAt)
            && nowUtc - rotatedAt <= proof.RotationGrace;
    }

    /// <summary>
    /// Whether the account has a pending join request for this device id.
    /// </summary>
    private static async Task<bool> IsNamedByPendingJoinAsync(
        DbConnection connection,
        DbTransaction? transaction,
        EmailDeviceBindingProof proof,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only requests with status 'pending' for this account and device id count.
        command.CommandText =
            "SELECT 1 FROM device_join_requests\n" +
            "WHERE account_user_id = @account AND joining_device_id = @id AND status = 'pending'\n" +
            "LIMIT 1;";
        command.AddParam("@account", proof.TargetUserId);
        command.AddParam("@id", proof.DeviceId);
        // Any returned row means a pending request exists.
        return await command.ExecuteScalarAsync(cancellationToken) != null;
    }

    /// <summary>
    /// Example: no delegate and no proof presented gives no-proof; a proof presented without a
    /// delegate gives challenge-unknown; a delegate with a stored key gives proof-invalid.
    /// </summary>
    internal static string UnprovenReasonFor(EmailDeviceBindingProof proof, string? storedKey)
    {
        if (proof.KeyPossession == null)
            return proof.KeyProofPresented ? UnprovenChallengeUnknown : UnprovenNoProof;
        return storedKey != null ? UnprovenProofInvalid : UnprovenRowKeyless;
    }

    /// <summary>
    /// Records that a sign-in continued a live device row without either the
    /// bearer it named or a key proof the row holds.
    /// </summary>
    public static void ReportLiveRowUnproven(EmailDeviceBindingDecision decision, string platform)
    {
        // Computed in a separate helper so the notice is assertable without a
        // capture client to receive it.
        var (text, extra) = LiveRowUnprovenNotice(decision, platform);
        // Sent under the "server-auth" category with the fingerprint and platform token as extras.
        Telemetry.CaptureNotice(text, "server-auth", extra);
    }

    internal static (string Text, string[] Extra) LiveRowUnprovenNotice(
        EmailDeviceBindingDecision decision, string platform)
    {
        string platformToken = PlatformToken(platform);
        // No-proof, null and any other unmatched reason take the default arm. Row-keyless shares
        // the default fingerprint but carries its own cause text.
        var (fingerprint, cause) = decision.UnprovenReason switch
        {
            UnprovenProofInvalid =>
                (KeyProofInvalidFingerprint,
                 "presented a device key proof that did not match the key on the row"),
            UnprovenChallengeUnknown =>
                (KeyProofChallengeUnknownFingerprint,
                 "presented a device key proof for an unknown, expired or used challenge"),
            UnprovenKeyReplacement =>
                (KeyReplacementUnapprovedFingerprint,
                 "presented a device key proof for a key an unproven session put on the row"),
            UnprovenRowKeyless =>
                (LiveRowUnprovenFingerprint,
                 "presented a device key proof but the row has no key yet"),
            _ =>
                (LiveRowUnprovenFingerprint,
                 "sent neither its session nor a device key proof"),
        };
        // Carries the platform token so a capture can be told apart by
        // client kind.
        return ($"Email sign-in named a live device of the account and {cause} (platform={platformToken}); " +
                "issued a new session and suspended its contact-clipboard custody.",
            new[] { fingerprint, platformToken });
    }

    /// <summary>
    /// Broad platform class for the diagnostic extra. Reporter-asserted and
    /// never a basis for an authentication decision.
    /// </summary>
    internal static string PlatformToken(string? platform)
    {
        // Null or blank input normalizes to an empty string, which ends up as "other".
        string normalized = (platform ?? string.Empty).Trim().ToLowerInvariant();
        // Example: "Win32" becomes "win32" and maps to windows; "OSX" maps to macos; "iPadOS" maps
        // to ios; "darwin" maps to other. Exact names are checked before prefixes.
        return normalized is "windows" or "macos" or "linux" or "ios" or "android"
            ? normalized
            : normalized.StartsWith("win", StringComparison.Ordinal) ? "windows"
            : normalized.StartsWith("mac", StringComparison.Ordinal) || normalized == "osx" ? "macos"
            : normalized.StartsWith("iphone", StringComparison.Ordinal) || normalized.StartsWith("ipad", StringComparison.Ordinal) ? "ios"
            : "other";
    }

    /// <summary>
    /// A pending-join refusal gets a 403 problem the client can act on; every other decision falls
    /// through to the generic 401.
    /// </summary>
    public static IResult Refuse(EmailDeviceBindingDecision decision)
    {
        if (decision.RefusalCode == PendingJoinReasonCode)
        {
            Telemetry.CaptureNotice(
                "Email sign-in refused: it named the device id of a pending device link on the account.",
                "server-auth", new[] { PendingJoinFingerprint });
            return Results.Problem(
                "This device id is waiting for approval on your account. Approve or deny that request instead.",
                statusCode: StatusCodes.Status403Forbidden,
                title: "Device link pending",
                extensions: new Dictionary<string, object?> { ["code"] = PendingJoinReasonCode });
        }
        return Refuse();
    }

    /// <summary>
    /// Only a denied exception that carries a decision is routed by that decision; any other
    /// exception gets the generic refusal.
    /// </summary>
    public static IResult Refuse(Exception refusal)
        => refusal is EmailDeviceBindingDeniedException denied
            && denied.Decision is { } decision
            ? Refuse(decision)
            : Refuse();

    /// <summary>
    /// Generic refusal with a single fixed fingerprint, returned as 401 without any detail on why
    /// binding failed.
    /// </summary>
    public static IResult Refuse()
    {
        Telemetry.CaptureNotice(
            "Email sign-in refused an unproven device-account binding.",
            "server-auth",
            new[] { "email-device-binding-unproven" });
        return Results.Unauthorized();
    }
}
