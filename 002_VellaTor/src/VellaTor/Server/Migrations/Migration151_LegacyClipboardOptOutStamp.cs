using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 151 — backfill <c>devices.clipboard_enabled_updated_ms = 1</c> for rows that
/// uploaded a legacy clipboard opt-out before the revision stamp existed.
/// </summary>
/// <remarks>
/// Sets the device's <c>clipboard_enabled_updated_ms</c> to <c>1</c> when:
///
/// <list type="bullet">
///   <item><c>devices.clipboard_enabled = 0</c> and <c>clipboard_enabled_updated_ms = 0</c></item>
///   <item>The owning user's <c>clipboard_e2e_enabled = 0</c> (legacy opt-out), OR the
///         user and device both have an acknowledged envelope covering the
///         advertised <c>(e2e_public_key, e2e_public_key_revision)</c> at the
///         user's current <c>clipboard_key_version</c>.</item>
/// </list>
///
/// When any of the columns needed for the envelope check is missing, only the first
/// condition applies. The single UPDATE is self-limiting (a re-run touches no rows once
/// clipboard_enabled_updated_ms > 0), so repeated runs produce the same final state.
/// </remarks>
public sealed class Migration151_LegacyClipboardOptOutStamp : IMigration
{
    public int Version => 151;
    public string Description => "devices.clipboard_enabled_updated_ms = 1 for legacy clipboard opt-outs (enabled = 0, stamp 0)";

    /// <summary>
    /// DDL columns whose presence gates reading any underlying row data.
    /// </summary>
    private static readonly (string Table, string Column)[] GuardColumns =
    {
        ("users", "clipboard_e2e_enabled"),
        ("users", "clipboard_key_version"),
        ("devices", "clipboard_e2e_supported"),
        ("devices", "e2e_public_key"),
        ("devices", "e2e_public_key_revision"),
        ("account_key_envelopes", "recipient_public_key_fingerprint"),
        ("account_key_envelopes", "recipient_public_key_revision"),
        ("account_key_envelopes", "envelope_fingerprint"),
        ("account_key_envelopes", "acknowledged_at_utc")
    };

    public async Task UpAsync(DbConnection db)
    {
        // If the clipboard columns themselves are missing there is nothing to backfill.
        if (!await DbDialect.ColumnExistsAsync(db, "devices", "clipboard_enabled"))
            return;
        if (!await DbDialect.ColumnExistsAsync(db, "devices", "clipboard_enabled_updated_ms"))
            return;

        // Starts true and is cleared by any missing guard column, so one absent column switches to
        // the plain UPDATE below.
        bool guardsMet = true;
        foreach (var (table, column) in GuardColumns)
        {
            // `&=` on bool does not short-circuit, so every column is probed even after one is
            // found missing.
            guardsMet &= await DbDialect.ColumnExistsAsync(db, table, column);
        }

        await using var cmd = db.CreateCommand();
        // With the LEFT JOIN, a device with no envelope row at the user's key version sees NULL
        // envelope columns. Only the opt-out branch can then match. TRIM checks treat
        // whitespace-only keys and fingerprints as absent.
        cmd.CommandText = guardsMet
            ? """
              UPDATE devices
              SET clipboard_enabled_updated_ms = 1
              WHERE clipboard_enabled = 0 AND clipboard_enabled_updated_ms = 0
                AND EXISTS (
                SELECT 1
                FROM users u
                LEFT JOIN account_key_envelopes ake
                  ON ake.user_id = u.id
                 AND ake.target_device_id = devices.id
                 AND ake.key_version = u.clipboard_key_version
                WHERE u.id = devices.user_id
                  AND (
                    u.clipboard_e2e_enabled = 0
                    OR (
                      u.clipboard_key_version > 0
                      AND devices.clipboard_e2e_supported = 1
                      AND devices.e2e_public_key IS NOT NULL
                      AND TRIM(devices.e2e_public_key) <> ''
                      AND devices.e2e_public_key_revision > 0
                      AND ake.recipient_public_key_fingerprint IS NOT NULL
                      AND TRIM(ake.recipient_public_key_fingerprint) <> ''
                      AND ake.recipient_public_key_revision = devices.e2e_public_key_revision
                      AND ake.envelope_fingerprint IS NOT NULL
                      AND TRIM(ake.envelope_fingerprint) <> ''
                      AND ake.acknowledged_at_utc IS NOT NULL
                      AND TRIM(ake.acknowledged_at_utc) <> ''
                    )
                  )
              );
              """
            : """
              UPDATE devices
              SET clipboard_enabled_updated_ms = 1
              WHERE clipboard_enabled = 0 AND clipboard_enabled_updated_ms = 0;
              """;
        // The value 1 is above 0, so a rerun's `clipboard_enabled_updated_ms = 0` filter skips
        // rows already stamped.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// No-op: stamped rows are not reset to 0.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
