using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Derived compatibility authority for keyed content-hash sketches.
///
/// A folder is capable only when every current device that can belong to it
/// supports keyed content hashes.  Revoked/removed devices are excluded.
/// </summary>
internal static class KeyedContentHashCapability
{
    /// <summary>
    /// Returns true only when the folder has at least one live device and all of them support keyed
    /// hashes; an empty folder is reported as not capable.
    /// </summary>
    public static async Task<bool> AllFolderDevicesSupportAsync(
        DbConnection db,
        string folderId,
        CancellationToken cancellationToken = default)
    {
        var cmd = db.CreateCommand();
        // DISTINCT keeps a device that appears through more than one active membership row from
        // being counted twice.
        cmd.CommandText = """
            SELECT COUNT(*),
                   COALESCE(SUM(CASE WHEN keyed_content_hash_supported = 1 THEN 1 ELSE 0 END), 0)
            FROM (
                SELECT DISTINCT d.id, d.keyed_content_hash_supported
                FROM devices d
                INNER JOIN folder_members fm ON fm.user_id = d.user_id
                WHERE fm.folder_id = @folder_id
                  AND fm.removed_at_utc IS NULL
                  AND fm.status = 'active'
                  AND d.revoked_at_utc IS NULL
            ) live;
            """;
        cmd.AddParam("@folder_id", folderId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return false;

        // COALESCE makes the supported count zero rather than null when no rows match, so both
        // reads see a number.
        var total = reader.GetI64(0);
        var supported = reader.GetI64(1);
        // For example, 3 devices with 2 supported gives false, and 0 devices gives false.
        return total > 0 && supported == total;
    }
}
