using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Backfills the contact-key quarantine for devices that received contact keys
/// automatically within the last 72 h.
/// A grant counts as automatic when:
/// • its join_request_id has a UUID-shaped length (32 or 36);
/// • it was not retired for a requester code mismatch;
/// • no join request of the owner's account has that id.
/// For each owner, device and key hash, the earliest such grant becomes the quarantine
/// start, but only when all of these hold:
/// • the start is less than 72 h ago;
/// • the grant still names the device's current, unrevoked key;
/// • the device does not hold the keys by other means.
/// Devices that already have a quarantine start are left unchanged.
/// </summary>
public sealed class Migration141_ContactKeyQuarantineBackfill : IMigration
{
    /// <summary>
    /// A grant at least this old earns no quarantine. The cut is strict, so a grant exactly 72 h
    /// old is skipped.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromHours(72);
    private readonly DateTimeOffset? nowOverride;

    public Migration141_ContactKeyQuarantineBackfill()
    {
    }

    /// <summary>
    /// Lets a caller fix the clock, so the window check gives repeatable results.
    /// </summary>
    internal Migration141_ContactKeyQuarantineBackfill(DateTimeOffset nowUtc)
    {
        nowOverride = nowUtc;
    }

    public int Version => 141;
    public string Description => "backfill the contact-key quarantine of devices auto-granted in the last 72 h";

    public async Task UpAsync(DbConnection db)
    {
        // Read once, so every grant is judged against the same instant.
        var nowUtc = nowOverride ?? DateTimeOffset.UtcNow;

        // Candidates: automatic grants (UUID-shaped join request id that no join request of
        // the owner's account carries, not retired for a requester code mismatch). Keep the
        // earliest grant per owner, device and key hash.
        var earliest = new Dictionary<(string Owner, string Device, string Hash), DateTimeOffset>();
        await using (var autoGrants = db.CreateCommand())
        {
            // 32 and 36 are the lengths of a UUID written without and with its four hyphens. A
            // join request of the owner with that id excludes the grant whatever its status.
            autoGrants.CommandText = $"""
                SELECT g.owner_user_id, g.target_device_id, g.target_device_public_hash, g.created_at_utc
                FROM contact_clipboard_device_grants g
                WHERE LENGTH(g.join_request_id) IN (32, 36)
                  AND (g.retired_reason IS NULL OR g.retired_reason<>'requester_code_mismatch')
                  AND NOT EXISTS (
                        SELECT 1 FROM device_join_requests j
                        WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id);
                """;
            await using var reader = await autoGrants.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL in a key part or in the timestamp would make GetString or the parse fail,
                // so such rows are skipped.
                if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2) || reader.IsDBNull(3)) continue;
                // Convert.ToString accepts either text or a date value. Text without an offset is
                // read as UTC, and unparseable rows are skipped instead of failing the migration.
                if (!DateTimeOffset.TryParse(
                        Convert.ToString(reader.GetValue(3), CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var start))
                {
                    continue;
                }
                var key = (reader.GetString(0), reader.GetString(1), reader.GetString(2));
                // Several grants for the same owner, device and hash collapse to the earliest
                // instant.
                if (!earliest.TryGetValue(key, out var prior) || start < prior)
                {
                    earliest[key] = start;
                }
            }
        }

        foreach (var ((owner, device, hash), rawStart) in earliest)
        {
            // Only grants inside the 72 h window earn a row.
            var start = rawStart;
            // Example: a start 71 h ago is kept and one 72 h ago is skipped. A start in the future
            // gives a negative gap and is kept.
            if (nowUtc - start >= Window) continue;

            // The grant must still name the device's current key.
            var current = await CurrentKeyHashAsync(db, owner, device);
            // A null hash (device gone, revoked or key undecodable) never equals a grant hash. A
            // device has one current key, so at most one entry per device reaches the write.
            if (current != hash) continue;

            // A device that holds the keys by other means is not quarantined.
            if (await HoldsByOtherMeansAsync(db, owner, device, hash)) continue;

            await using var write = db.CreateCommand();
            // IS NULL leaves devices that already have a start untouched, so a rerun changes
            // nothing.
            write.CommandText = """
                UPDATE devices SET contact_key_quarantine_started_at_utc=@start
                WHERE id=@device AND user_id=@owner AND contact_key_quarantine_started_at_utc IS NULL;
                """;
            // UtcDateTime has UTC kind, so the round-trip format ends in Z.
            write.AddParam("@start", start.UtcDateTime.ToString("O", CultureInfo.InvariantCulture), DbType.String);
            write.AddParam("@device", device);
            write.AddParam("@owner", owner);
            await write.ExecuteNonQueryAsync();
        }
    }

    /// <summary>Returns the SHA-256 (base64) of the device's current E2E key. Returns null when
    /// the device is gone or revoked, or when the key cannot be decoded.</summary>
    private static async Task<string?> CurrentKeyHashAsync(DbConnection db, string owner, string device)
    {
        await using var read = db.CreateCommand();
        // The owner filter means a device id under another user yields null.
        read.CommandText = """
            SELECT e2e_public_key FROM devices
            WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL LIMIT 1;
            """;
        read.AddParam("@device", device);
        read.AddParam("@owner", owner);
        // A NULL or non-text value, or a blank string, yields null.
        if (await read.ExecuteScalarAsync() is not string b64 || string.IsNullOrWhiteSpace(b64)) return null;
        try
        {
            // Whitespace is trimmed before decoding. The result is base64 of 32 bytes, a
            // 44-character string compared exactly with the stored grant hash.
            return Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(b64.Trim())));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when the device holds the keys for the exact key hash by other means.
    /// That means either a keyset the device published for the owner, or a grant that is not
    /// automatic. A grant is not automatic when its join_request_id is not UUID-shaped, or
    /// when it belongs to an approved join request of the owner's account.
    /// </summary>
    private static async Task<bool> HoldsByOtherMeansAsync(DbConnection db, string owner, string device, string hash)
    {
        await using var read = db.CreateCommand();
        // One row from either branch is enough, and ExecuteScalar gives null when neither returns
        // a row. Unlike the candidate query, only an approved join request makes a UUID-shaped
        // grant count here. Grants retired for a code mismatch never count.
        read.CommandText = """
            SELECT 1 FROM contact_clipboard_keysets
            WHERE owner_user_id=@owner AND published_by_device_id=@device
              AND published_by_device_public_hash=@hash
            UNION ALL
            SELECT 1 FROM contact_clipboard_device_grants g
            WHERE g.owner_user_id=@owner AND g.target_device_id=@device
              AND g.target_device_public_hash=@hash
              AND (g.retired_reason IS NULL OR g.retired_reason<>'requester_code_mismatch')
              AND (LENGTH(g.join_request_id) NOT IN (32, 36) OR EXISTS (
                    SELECT 1 FROM device_join_requests j
                    WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id
                      AND j.status='approved'))
            LIMIT 1;
            """;
        read.AddParam("@owner", owner);
        read.AddParam("@device", device);
        read.AddParam("@hash", hash, DbType.String);
        return await read.ExecuteScalarAsync() != null;
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
