/*
 * Keeps a time-limited quarantine on a device's contact keys, and the holder cut times that limit
 * which keyset and grant rows still count for that device. The quarantine start is stored on the
 * device row. ActiveStartAsync and EndsAtAsync compare it with EffectiveDuration, CarryAsync
 * copies a stamp to another device, and LiftAsync clears it. The cut queries read
 * contact_key_holder_cut_at_utc first and then filter keysets and grants to rows after it. Every
 * method except ReadEndsAtAsync runs on the caller's connection and optional transaction. Times
 * are written as round-trip UTC text by Utc and read back through TryParseUtc.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.ContactClipboard;

/// <summary>A 72-hour quarantine on a device's contact keys, counted from a start stamp stored
/// on the device row.</summary>
internal static class ContactKeyQuarantine
{
    /// <summary>
    /// Default window. EffectiveDuration replaces it when either override below is set.
    /// </summary>
    internal static readonly TimeSpan Duration = TimeSpan.FromHours(72);

    /// <summary>Test-only override of the duration for the current async flow.</summary>
    internal static readonly AsyncLocal<TimeSpan?> DurationTestHook = new();
    /// <summary>
    /// Computed once when the type is first used, so changing the environment variable later in the
    /// process has no effect.
    /// </summary>
    private static readonly TimeSpan? DurationOverride = ParseOverride();

    /// <summary>
    /// Precedence is the async-local hook for the current flow, then the environment override, then
    /// the 72-hour default. Every start-to-end computation in this class goes through this
    /// property, so a hook set before a call also applies to the awaited calls that call makes.
    /// </summary>
    internal static TimeSpan EffectiveDuration => DurationTestHook.Value ?? DurationOverride ?? Duration;

    internal const string Refusal = "contact_keys_quarantined";
    internal const string HolderRequiredRefusal = "contact_key_reset_requires_holder";
    internal const string EndsAtField = "quarantineEndsAtUtc";

    /// <summary>The quarantine start while it is active; `null` once the end has passed.</summary>
    public static async Task<DateTimeOffset?> ActiveStartAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var start = await ReadStartAsync(db, tx, ownerUserId, deviceId, cancellationToken);
        // The end is exclusive. With a start at 09:00 and the 72-hour default, a check three days
        // later at 08:59 still returns the start, but a check at exactly 09:00 returns null. A
        // missing device row also gives null here.
        if (start == null || nowUtc >= start.Value + EffectiveDuration) return null;
        return start;
    }

    public static async Task<DateTimeOffset?> EndsAtAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var active = await ActiveStartAsync(db, tx, ownerUserId, deviceId, nowUtc, cancellationToken);
        // The end is derived from the active start, so it is null exactly when ActiveStartAsync is
        // null. A start at 09:00 gives an end at 09:00 three days later.
        return active == null ? null : active.Value + EffectiveDuration;
    }

    /// <summary>Reads the quarantine end straight from the database at the given path.</summary>
    public static async Task<DateTimeOffset?> ReadEndsAtAsync(
        string dbPath,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Opens its own connection, which is disposed when the method returns, and passes no
        // transaction to EndsAtAsync.
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        return await EndsAtAsync(db, null, ownerUserId, deviceId, nowUtc, cancellationToken);
    }

    /// <summary>Carries a granter's stamp to the target device, unless the target already has an
    /// active stamp at or after it.</summary>
    public static async Task CarryAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string targetDeviceId,
        DateTimeOffset startUtc,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Only an active target stamp is compared. An expired one counts as absent and is
        // overwritten by the carried start.
        var current = await ActiveStartAsync(db, tx, ownerUserId, targetDeviceId, nowUtc, cancellationToken);
        // A later or equal target stamp is kept, so carrying never shortens a window. If the
        // target started at 12:00 and the granter at 09:00, the target stays at 12:00. If the
        // granter started at 14:00, the target is rewritten to 14:00 and its end moves later.
        if (current is { } existing && existing >= startUtc) return;
        // The start is stored as round-trip UTC text, so ReadStartAsync can parse it back through
        // TryParseUtc.
        await WriteStartAsync(db, tx, ownerUserId, targetDeviceId, Utc(startUtc), cancellationToken);
    }

    /// <summary>Lifts the target device's quarantine by clearing its stamp.</summary>
    public static Task LiftAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string targetDeviceId,
        CancellationToken cancellationToken = default) =>
        WriteStartAsync(db, tx, ownerUserId, targetDeviceId, null, cancellationToken);

    /// <summary>True when the device has neither published a keyset nor received a completed or
    /// approved grant under the given key, counting only rows after its holder cut if one is
    /// recorded.</summary>
    public static async Task<bool> IsNewRecipientAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string devicePublicHashB64,
        CancellationToken cancellationToken = default)
    {
        // The cut is read first because it decides which query text is used and whether @cut is
        // bound at all.
        var cut = await ReadHolderCutAsync(db, tx, ownerUserId, deviceId, cancellationToken);
        var command = db.CreateCommand();
        command.Transaction = tx;
        // One row from either branch of the UNION ALL proves the device is already known under
        // this key, and LIMIT 1 stops at the first. Grants retired for a requester code mismatch
        // never count. A grant counts only once it is completed or its join request for the same
        // owner is approved. In the cut branch the comparison is strict, so a row stamped exactly
        // at the cut is excluded.
        command.CommandText = cut == null
            ? "SELECT 1 FROM contact_clipboard_keysets\n" +
              "WHERE owner_user_id=@owner AND published_by_device_id=@device\n" +
              "  AND published_by_device_public_hash=@hash\n" +
              "UNION ALL\n" +
              "SELECT 1 FROM contact_clipboard_device_grants g\n" +
              "WHERE g.owner_user_id=@owner AND g.target_device_id=@device\n" +
              "  AND g.target_device_public_hash=@hash\n" +
              "  AND (g.retired_reason IS NULL OR g.retired_reason<>@mismatch_reason)\n" +
              "  AND (g.completed_at_utc IS NOT NULL OR EXISTS (\n" +
              "        SELECT 1 FROM device_join_requests j\n" +
              "        WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id\n" +
              "          AND j.status='approved'))\n" +
              "LIMIT 1;"
            // With a cut recorded, only keysets and grants after the cut count.
            : "SELECT 1 FROM contact_clipboard_keysets\n" +
              "WHERE owner_user_id=@owner AND published_by_device_id=@device\n" +
              "  AND published_by_device_public_hash=@hash AND published_at_utc>@cut\n" +
              "UNION ALL\n" +
              "SELECT 1 FROM contact_clipboard_device_grants g\n" +
              "WHERE g.owner_user_id=@owner AND g.target_device_id=@device\n" +
              "  AND g.target_device_public_hash=@hash AND g.created_at_utc>@cut\n" +
              "  AND (g.retired_reason IS NULL OR g.retired_reason<>@mismatch_reason)\n" +
              "  AND (g.completed_at_utc IS NOT NULL OR EXISTS (\n" +
              "        SELECT 1 FROM device_join_requests j\n" +
              "        WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id\n" +
              "          AND j.status='approved'))\n" +
              "LIMIT 1;";
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device", deviceId);
        command.AddParam("@hash", devicePublicHashB64, DbType.String);
        // The same reason string is bound in every grant query of this class, so grants retired
        // with it are ignored by all of them.
        command.AddParam("@mismatch_reason", "requester_code_mismatch");
        if (cut != null) command.AddParam("@cut", cut, DbType.String);
        // No row means nothing links the device to this key, so a null scalar maps to true.
        return await command.ExecuteScalarAsync(cancellationToken) == null;
    }

    /// <summary>True for an automatic device-link grant on the given key without a join request
    /// row, counting only grants created after the device's recorded holder cut.</summary>
    public static async Task<bool> HasEarlierAutoGrantOnKeyAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string devicePublicHashB64,
        CancellationToken cancellationToken = default)
    {
        var cut = await ReadHolderCutAsync(db, tx, ownerUserId, deviceId, cancellationToken);
        var command = db.CreateCommand();
        command.Transaction = tx;
        // Unlike IsNewRecipientAsync, completion is not required here. Any join request row under
        // the same owner disqualifies a grant. The cut filter is appended only when a cut exists,
        // and it is strict.
        command.CommandText =
            "SELECT 1 FROM contact_clipboard_device_grants g\n" +
            "WHERE g.owner_user_id=@owner AND g.target_device_id=@device\n" +
            "  AND g.target_device_public_hash=@hash\n" +
            // Only an automatically created device-link grant carries a GUID-length join-request ID.
            "  AND LENGTH(g.join_request_id) IN (32, 36)\n" +
            "  AND (g.retired_reason IS NULL OR g.retired_reason<>@mismatch_reason)\n" +
            "  AND NOT EXISTS (\n" +
            "        SELECT 1 FROM device_join_requests j\n" +
            "        WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id)" +
            (cut == null ? "" : " AND g.created_at_utc>@cut") + " LIMIT 1;";
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device", deviceId);
        command.AddParam("@hash", devicePublicHashB64, DbType.String);
        command.AddParam("@mismatch_reason", "requester_code_mismatch");
        if (cut != null) command.AddParam("@cut", cut, DbType.String);
        // Any matching row gives true. This is the reverse of the null test in
        // IsNewRecipientAsync.
        return await command.ExecuteScalarAsync(cancellationToken) != null;
    }

    /// <summary>Starts a new holder history for one device: its holder and removal cuts are set
    /// and its grants are retired as revoked.</summary>
    public static async Task CutHolderHistoryAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The device's grants are retired in the same transaction as the cut.
        var command = db.CreateCommand();
        command.Transaction = tx;
        // Both cuts get the same instant. The grant update reaches rows that are not retired or
        // that have no retired time. It overwrites their reason with device_revoked, and COALESCE
        // keeps any retired time already set. Rows with both a reason and a time, including
        // mismatch retirements, are left unchanged.
        command.CommandText =
            "UPDATE devices SET contact_key_holder_cut_at_utc=@cut, contact_key_removal_cut_at_utc=@cut\n" +
            "WHERE id=@device AND user_id=@owner;\n" +
            "UPDATE contact_clipboard_device_grants\n" +
            "SET retired_reason=@device_revoked, retired_at_utc=COALESCE(retired_at_utc, @cut)\n" +
            "WHERE owner_user_id=@owner AND target_device_id=@device\n" +
            "  AND (retired_reason IS NULL OR retired_at_utc IS NULL);";
        // The cut is stored as round-trip UTC text. ReadHolderCutAsync later returns it in that
        // same form and binds it back as @cut.
        command.AddParam("@cut", Utc(nowUtc), DbType.String);
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device_revoked", "device_revoked", DbType.String);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Sweep companion of <see cref="CutHolderHistoryAsync"/>: every revoked device of the
    /// owner gets its holder cut and its grants retired as revoked.</summary>
    public static async Task CutRevokedDevicesHolderHistoryAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        // Unlike CutHolderHistoryAsync, only the holder cut is set, not the removal cut. It is
        // written on every revoked device of the owner on each run, so any earlier cut is replaced
        // by this run's time. Grants targeting those devices are retired by the same rule as in
        // the single-device cut.
        command.CommandText =
            "UPDATE devices SET contact_key_holder_cut_at_utc=@cut\n" +
            "WHERE user_id=@owner AND revoked_at_utc IS NOT NULL;\n" +
            "UPDATE contact_clipboard_device_grants\n" +
            "SET retired_reason=@device_revoked, retired_at_utc=COALESCE(retired_at_utc, @cut)\n" +
            "WHERE owner_user_id=@owner\n" +
            "  AND (retired_reason IS NULL OR retired_at_utc IS NULL)\n" +
            "  AND target_device_id IN (\n" +
            "      SELECT id FROM devices WHERE user_id=@owner AND revoked_at_utc IS NOT NULL);";
        command.AddParam("@cut", Utc(nowUtc), DbType.String);
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device_revoked", "device_revoked", DbType.String);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>SQL fragment: the keyset was not published at or before its publishing device's
    /// holder cut (a keyset without a publish time counts as cut).</summary>
    internal static string PublisherNotCutSql(string keysetAlias) =>
        $"NOT EXISTS (\n" +
        $"    SELECT 1 FROM devices cut_d\n" +
        $"    WHERE cut_d.id={keysetAlias}.published_by_device_id AND cut_d.user_id={keysetAlias}.owner_user_id\n" +
        $"      AND cut_d.contact_key_holder_cut_at_utc IS NOT NULL\n" +
        $"      AND ({keysetAlias}.published_at_utc IS NULL\n" +
        $"           OR {keysetAlias}.published_at_utc<=cut_d.contact_key_holder_cut_at_utc))";

    /// <summary>SQL fragment: the grant was not created at or before its target device's holder
    /// cut (a grant without a creation time counts as cut).</summary>
    internal static string GrantNotCutSql(string grantAlias) =>
        $"NOT EXISTS (\n" +
        $"    SELECT 1 FROM devices cut_g\n" +
        $"    WHERE cut_g.id={grantAlias}.target_device_id AND cut_g.user_id={grantAlias}.owner_user_id\n" +
        $"      AND cut_g.contact_key_holder_cut_at_utc IS NOT NULL\n" +
        $"      AND ({grantAlias}.created_at_utc IS NULL\n" +
        $"           OR {grantAlias}.created_at_utc<=cut_g.contact_key_holder_cut_at_utc))";

    /// <summary>True when this device still has a publisher keyset row on this relay, counting
    /// only keysets published after its last holder cut.</summary>
    internal static async Task<bool> PublisherRecordCountsAsync(
        DbConnection db,
        DbTransaction? tx,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        // Unlike the hash-scoped queries, any key counts here. Rows are matched by relay, owner
        // and publishing device, and the cut rule comes from PublisherNotCutSql on alias k. Once a
        // cut exists, a keyset with a null publish time never counts.
        command.CommandText =
            "SELECT 1 FROM contact_clipboard_keysets k\n" +
            "WHERE k.relay_domain=@relay AND k.owner_user_id=@owner AND k.published_by_device_id=@device\n" +
            "  AND " + PublisherNotCutSql("k") + "\n" +
            "LIMIT 1;";
        command.AddParam("@relay", relayDomain);
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device", deviceId);
        // True as soon as one qualifying keyset exists.
        return await command.ExecuteScalarAsync(cancellationToken) != null;
    }

    internal static async Task<string?> ReadHolderCutAsync(DbConnection db, DbTransaction? tx, string ownerUserId, string deviceId, CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT contact_key_holder_cut_at_utc FROM devices\n" +
                              "WHERE id=@device AND user_id=@owner LIMIT 1;";
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        // DBNull falls to the default arm and becomes null. The trailing Length pattern then
        // yields null for anything that is not non-empty text.
        return await command.ExecuteScalarAsync(cancellationToken) is var raw
               && raw switch
               {
                   string text when !string.IsNullOrWhiteSpace(text) => text,
                   DateTimeOffset offset => Utc(offset),
                   DateTime local => Utc(new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Utc))),
                   _ => null,
               } is { Length: > 0 } value
            ? value
            : null;
    }

    /// <summary>The earliest automatic device-link grant for the device's current contact key,
    /// or `null` when the key has no such grant or already has other linking material.</summary>
    public static async Task<DateTimeOffset?> AutoGrantStartOnCurrentKeyAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // The current key is identified by hashing the device row's public key. If that key
        // changes, the lookup moves to a different set of keysets and grants.
        var hash = await CurrentKeyHashAsync(db, tx, ownerUserId, deviceId, cancellationToken);
        if (hash == null) return null;
        var cut = await ReadHolderCutAsync(db, tx, ownerUserId, deviceId, cancellationToken);
        // Only rows after the last recorded holder cut count.
        var keysetAfterCut = cut == null ? "" : " AND published_at_utc>@cut";
        var grantAfterCut = cut == null ? "" : " AND g.created_at_utc>@cut";
        // Other linking material: a keyset published by this device under the current key, or a
        // grant for the current key that is not automatic or whose join request was approved.
        var command = db.CreateCommand();
        command.Transaction = tx;
        // The cut fragments are fixed text pasted into the query, while the cut value itself is
        // always bound as a parameter. Grants retired for a requester code mismatch are ignored,
        // so they never count as other material.
        command.CommandText =
            $"SELECT 1 FROM contact_clipboard_keysets\n" +
            $"WHERE owner_user_id=@owner AND published_by_device_id=@device\n" +
            $"  AND published_by_device_public_hash=@hash{keysetAfterCut}\n" +
            $"UNION ALL\n" +
            $"SELECT 1 FROM contact_clipboard_device_grants g\n" +
            $"WHERE g.owner_user_id=@owner AND g.target_device_id=@device\n" +
            $"  AND g.target_device_public_hash=@hash{grantAfterCut}\n" +
            $"  AND (g.retired_reason IS NULL OR g.retired_reason<>@mismatch_reason)\n" +
            $"  AND (LENGTH(g.join_request_id) NOT IN (32, 36) OR EXISTS (\n" +
            $"        SELECT 1 FROM device_join_requests j\n" +
            $"        WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id\n" +
            $"          AND j.status='approved'))\n" +
            $"LIMIT 1;";
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@device", deviceId);
        command.AddParam("@hash", hash, DbType.String);
        command.AddParam("@mismatch_reason", "requester_code_mismatch");
        if (cut != null) command.AddParam("@cut", cut, DbType.String);
        // Any other linking material means the key is already linked by other means, so no
        // automatic start is reported.
        if (await command.ExecuteScalarAsync(cancellationToken) != null) return null;

        // No other material: fall back to the earliest automatic device-link grant without a
        // join request row for the current key.
        var fallback = db.CreateCommand();
        fallback.Transaction = tx;
        // Every matching creation time is returned instead of a SQL MIN. The minimum is taken in
        // C# after parsing, so values compare as instants whatever text form they are stored in.
        fallback.CommandText =
            $"SELECT g.created_at_utc FROM contact_clipboard_device_grants g\n" +
            $"WHERE g.owner_user_id=@owner AND g.target_device_id=@device\n" +
            $"  AND g.target_device_public_hash=@hash{grantAfterCut}\n" +
            $"  AND LENGTH(g.join_request_id) IN (32, 36)\n" +
            $"  AND (g.retired_reason IS NULL OR g.retired_reason<>@mismatch_reason)\n" +
            $"  AND NOT EXISTS (\n" +
            $"        SELECT 1 FROM device_join_requests j\n" +
            $"        WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id);";
        fallback.AddParam("@owner", ownerUserId);
        fallback.AddParam("@device", deviceId);
        fallback.AddParam("@hash", hash, DbType.String);
        fallback.AddParam("@mismatch_reason", "requester_code_mismatch");
        if (cut != null) fallback.AddParam("@cut", cut, DbType.String);
        DateTimeOffset? earliest = null;
        await using var reader = await fallback.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Null or unparseable creation times are skipped. If every row is skipped, the result
            // is null, just as when no row matches.
            if (reader.IsDBNull(0) || !TryParseUtc(reader.GetValue(0), out var createdAt)) continue;
            // With creation times of 10:00 and 08:30 on the same day, the first row sets earliest
            // to 10:00 and the second lowers it to 08:30.
            if (earliest == null || createdAt < earliest.Value) earliest = createdAt;
        }
        return earliest;
    }

    /// <summary>
    /// Returns the Base64 SHA-256 of the device row's stored public key, the form compared against
    /// the public hash columns. Returns null when the row is missing, the value is not a string,
    /// the value is blank, or it is not valid Base64.
    /// </summary>
    internal static async Task<string?> CurrentKeyHashAsync(DbConnection db, DbTransaction? tx, string ownerUserId, string deviceId, CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT e2e_public_key FROM devices WHERE id=@device AND user_id=@owner LIMIT 1;";
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        var raw = await command.ExecuteScalarAsync(cancellationToken) as string;
        if (raw == null || string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Surrounding whitespace is trimmed before decoding. The 32-byte digest always encodes
            // to 44 Base64 characters.
            var bytes = Convert.FromBase64String(raw.Trim());
            return Convert.ToBase64String(SHA256.HashData(bytes));
        }
        catch (FormatException)
        {
            // A malformed key gives null, which makes AutoGrantStartOnCurrentKeyAsync return null
            // without querying grants.
            return null;
        }
    }

    /// <summary>
    /// Turns a raw column value into an instant. Null, DBNull, blank text and unparseable text
    /// return false with value set to default.
    /// </summary>
    internal static bool TryParseUtc(object? raw, out DateTimeOffset value)
    {
        switch (raw)
        {
            case DateTimeOffset offset:
                value = offset;
                return true;
            case DateTime local:
                // The clock value is kept and only relabeled as UTC. It is not converted from
                // local time.
                value = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Utc));
                return true;
            case string text when !string.IsNullOrWhiteSpace(text):
                // Text without an offset is read as UTC, and text with an offset is shifted to
                // UTC. For example, 10:00+02:00 becomes 08:00 with a zero offset.
                return DateTimeOffset.TryParse(
                    text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out value);
            default:
                value = default;
                return false;
        }
    }

    /// <summary>
    /// Writes one audit line and one telemetry notice per refusal. A null end prints as a dash. The
    /// tag includes the operation, so notices group by operation.
    /// </summary>
    public static void ReportRefused(string operation, string ownerUserId, string deviceId, DateTimeOffset? endsAtUtc)
    {
        Console.WriteLine(
            $"[contact-clipboard-audit] contact-key-quarantine outcome=refused operation={operation} " +
            $"owner={ownerUserId} device={deviceId} endsAt={(endsAtUtc is { } end ? Utc(end) : "-")}");
        Telemetry.CaptureNotice(
            $"[contact-clipboard] {operation} refused: the device received the contact keys automatically less than 72 hours ago",
            "contact_clipboard",
            new[] { $"contact-keys-quarantine-refused-{operation}" });
    }

    /// <summary>
    /// Writes an audit line only, with no telemetry notice. The start is printed in round-trip UTC.
    /// </summary>
    public static void ReportCarried(string ownerUserId, string granterDeviceId, string targetDeviceId, DateTimeOffset startUtc)
    {
        Console.WriteLine(
            $"[contact-clipboard-audit] contact-key-quarantine outcome=carried owner={ownerUserId} " +
            $"from={granterDeviceId} to={targetDeviceId} start={Utc(startUtc)}");
    }

    /// <summary>
    /// Reads the raw quarantine stamp. A missing row, DBNull or blank text means no quarantine. A
    /// value TryParseUtc cannot read is reported and replaced by the current clock time, so the
    /// device counts as freshly quarantined on each read rather than free. The stored value itself
    /// is not rewritten.
    /// </summary>
    private static async Task<DateTimeOffset?> ReadStartAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            "SELECT contact_key_quarantine_started_at_utc FROM devices\n" +
            "WHERE id=@device AND user_id=@owner LIMIT 1;";
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        var raw = await command.ExecuteScalarAsync(cancellationToken);
        if (raw == null || raw is DBNull || (raw is string text && string.IsNullOrWhiteSpace(text)))
            return null;
        if (TryParseUtc(raw, out var value)) return value;
        ReportUnreadableStamp(ownerUserId, deviceId);
        return DateTimeOffset.UtcNow;
    }

    private static void ReportUnreadableStamp(string ownerUserId, string deviceId)
    {
        Console.WriteLine(
            "[contact-clipboard-audit] contact-key-quarantine outcome=unreadable_stamp " +
            $"owner={ownerUserId} device={deviceId}");
        // The tag is fixed, so every unreadable stamp is grouped under one notice regardless of
        // owner or device.
        Telemetry.CaptureNotice(
            "[contact-clipboard] contact-key quarantine stamp is unreadable; the device is treated as quarantined",
            "contact_clipboard",
            new[] { "contact-key-quarantine-stamp-unreadable" });
    }

    /// <summary>
    /// Sets the stamp, or clears it when startText is null. The UPDATE matches on both device and
    /// owner, so a wrong pairing changes no row and raises no error.
    /// </summary>
    private static async Task WriteStartAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string? startText,
        CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            "UPDATE devices SET contact_key_quarantine_started_at_utc=@start\n" +
            "WHERE id=@device AND user_id=@owner;";
        // Null has to be bound as DBNull.Value to write SQL NULL. The cast to object lets ??
        // combine the string and DBNull operands.
        command.AddParam("@start", startText ?? (object)DBNull.Value, DbType.String);
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Converts to UTC first, then formats with the round-trip O pattern, which has seven
    /// fractional digits and a trailing Z. Two stamps written here therefore also compare in time
    /// order as text.
    /// </summary>
    private static string Utc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses the environment value as seconds using the invariant culture, so fractions and
    /// exponents are accepted. A missing, non-numeric or negative value gives null. Zero is
    /// allowed, and it makes a stamp expire as soon as its start is reached.
    /// </summary>
    private static TimeSpan? ParseOverride()
    {
        var raw = Environment.GetEnvironmentVariable("VELLATOR_TEST_CONTACT_KEY_QUARANTINE_SECONDS");
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0
            ? TimeSpan.FromSeconds(seconds)
            : null;
    }
}
