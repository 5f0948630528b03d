using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

/// <summary>One device that should receive this caller-owned folder key.</summary>
/// <param name="FolderId">Folder the device is subscribed to.</param>
/// <param name="DeviceId">Target device id.</param>
/// <param name="E2ePublicKey">Device public key used to wrap the folder key.</param>
internal sealed record FolderKeyPendingGrant(
    string FolderId,
    string DeviceId,
    string E2ePublicKey);

/// <summary>
/// Server-side enumeration of which (member device, folder) pairs should receive the caller's
/// current folder key.
/// </summary>
internal static class FolderKeyPendingGrants
{
    /// <summary>Folder key envelope version the grants are listed for.</summary>
    public const int FolderKeyVersion = 1;

    /// <summary>
    /// Devices whose last-seen timestamp is older than this are treated as abandoned and excluded
    /// from the pending grants.
    /// </summary>
    public static readonly TimeSpan StaleDeviceCutoff = TimeSpan.FromDays(30);

    /// <summary>
    /// Every (folder, device) pair among the caller's active folders whose subscribed, non-revoked
    /// device with a public key still needs the current folder key envelope, other than the
    /// caller's own device. Cross-account targets are filtered by <see cref="FolderKeyGrantScope"/>.
    /// Stale devices (older than <see cref="StaleDeviceCutoff"/>) are excluded.
    /// </summary>
    public static async Task<IReadOnlyList<FolderKeyPendingGrant>> ListAsync(
        DbConnection connection,
        string callerUserId,
        string callerDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // One row per (folder, target member row, device). Devices are joined on user_id, so the
        // caller's own other devices appear through the caller's own member row. A device
        // qualifies if it has an enabled subscription. Failing that, it qualifies if it has no
        // subscription row, the folder is not 'selected' scope (a missing folder row counts as
        // 'all_devices'), and the device supports full-folder sync.
        var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT caller_m.folder_id, d.id, d.e2e_public_key,
                   e.recipient_public_key_fingerprint, e.key_version, e.created_at_utc, e.acknowledged_at_utc,
                   d.user_id, caller_m.role, target_m.role
            FROM folder_members caller_m
            JOIN folder_members target_m
                   ON target_m.folder_id = caller_m.folder_id
                  AND target_m.removed_at_utc IS NULL
                  AND target_m.status = 'active'
            JOIN devices d ON d.user_id = target_m.user_id
            LEFT JOIN folders f ON f.id = caller_m.folder_id
            LEFT JOIN folder_device_subs s
                   ON s.folder_id = caller_m.folder_id
                  AND s.device_id = d.id
            LEFT JOIN folder_key_envelopes e
                   ON e.folder_id = caller_m.folder_id
                  AND e.target_device_id = d.id
                  AND e.key_version = @key_version
            WHERE caller_m.user_id = @user_id
              AND caller_m.removed_at_utc IS NULL
              AND caller_m.status = 'active'
              AND (s.enabled = 1
                   OR (s.folder_id IS NULL
                       AND COALESCE(f.default_scope, 'all_devices') <> 'selected'
                       AND d.full_folder_sync_supported <> 0))
              AND d.id <> @device_id
              AND d.revoked_at_utc IS NULL
              AND d.e2e_public_key IS NOT NULL
              AND d.last_seen_utc >= @stale_cutoff_utc;
            """;

        DbExtensions.AddParam(command, "@user_id", callerUserId);
        DbExtensions.AddParam(command, "@device_id", callerDeviceId);
        DbExtensions.AddParam(command, "@key_version", FolderKeyVersion);
        // The cutoff is now minus 30 days, sent as round-trip "O" text. For example, now at 12:00
        // UTC gives a cutoff at 12:00 UTC thirty days earlier. A device last seen before that is
        // dropped.
        DbExtensions.AddParam(command, "@stale_cutoff_utc", (nowUtc - StaleDeviceCutoff).UtcDateTime.ToString("O"));

        var grants = new List<FolderKeyPendingGrant>();
        // The joins can return the same folder/device pair more than once, for example when the
        // target user has several qualifying member rows. Only the first row that passes every
        // check is kept.
        var seen = new HashSet<(string FolderId, string DeviceId)>();

        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var folderId = reader.GetString(0);
            var targetDeviceId = reader.GetString(1);
            var pub = reader.GetString(2);
            var envelopePub = reader.IsDBNull(3) ? null : reader.GetString(3);
            var envelopeVersion = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
            var createdUtc = ParseUtcStamp(reader, 5);
            var ackUtc = ParseUtcStamp(reader, 6);

            // Cross-account authorisation: (A) own active device is always eligible; (B) another
            // account's device needs an active member caller AND (caller is active owner OR target
            // user is active owner) on the shared folder — never plain member–member.
            var targetUserId = reader.GetString(7);
            var callerRole = reader.GetString(8);
            var targetRole = reader.GetString(9);
            // Ids and roles are compared ordinally, so a role stored as "Owner" does not count as
            // owner.
            var sameAccount = string.Equals(targetUserId, callerUserId, StringComparison.Ordinal);
            var callerActiveOwner = string.Equals(callerRole, "owner", StringComparison.Ordinal);
            var targetActiveOwner = string.Equals(targetRole, "owner", StringComparison.Ordinal);
            if (!FolderKeyGrantScope.IsGrantAllowed(
                    sameAccount,
                    targetDeviceIsEligible: true,
                    callerIsActiveMember: true, // enumeration already required active caller membership
                    callerActiveOwner,
                    targetIsActiveMember: true, // target device belongs to this active folder member
                    targetActiveOwner))
            {
                continue;
            }

            // Envelope data is read from the version-1 envelope only. When there is no envelope,
            // the fingerprint is null, the version is 0 and both stamps are null.
            if (!FolderKeyGrantIdentity.ShouldDeliver(
                    envelopePub,
                    envelopeVersion,
                    createdUtc,
                    ackUtc,
                    pub,
                    FolderKeyVersion,
                    nowUtc))
            {
                continue;
            }

            // The dedup check runs after both filters. A rejected duplicate row therefore cannot
            // block a later row for the same pair that would pass.
            if (!seen.Add((folderId, targetDeviceId)))
            {
                continue;
            }

            grants.Add(new FolderKeyPendingGrant(folderId, targetDeviceId, pub));
        }

        return grants;
    }

    /// <summary>
    /// Timestamps may come back as DateTimeOffset, DateTime or text depending on the provider. Each
    /// is normalised to UTC.
    /// </summary>
    private static DateTimeOffset? ParseUtcStamp(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        // A DateTime of any kind is relabelled as UTC without shifting its value. Text without an
        // offset is taken as UTC. Text that cannot be parsed, and any other type, yields null, the
        // same as a missing stamp.
        return reader.GetValue(ordinal) switch
        {
            DateTimeOffset stamped => stamped.ToUniversalTime(),
            DateTime utc => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)),
            string text when DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed) => parsed,
            _ => null,
        };
    }
}
