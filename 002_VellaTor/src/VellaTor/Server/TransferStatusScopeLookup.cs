using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Shared folder lookup for relay request scope: the folder of the staged blob's file record,
/// or else the folder of its most recent change event.
/// </summary>
internal static class TransferStatusScopeLookup
{
    public static async Task<string?> GetFolderIdAsync(
        DbConnection connection,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        var command = connection.CreateCommand();
            // The file record's folder wins; the latest change event (highest event_id) is used
            // only when there is no file record or its folder_id is null.
            command.CommandText = @"SELECT COALESCE(fr.folder_id, (
    SELECT ce.folder_id
    FROM change_events ce
    WHERE ce.record_id = sb.id
    ORDER BY ce.event_id DESC
    LIMIT 1
))
FROM staged_blobs sb
LEFT JOIN file_records fr ON fr.id = sb.id
WHERE sb.id = @id
LIMIT 1;";
        command.AddParam("@id", recordId);
        var folderId = await command.ExecuteScalarAsync(cancellationToken);
        // Null means no staged blob with this id exists, or neither source has a folder.
        return folderId is null or DBNull ? null : Convert.ToString(folderId);
    }
}
