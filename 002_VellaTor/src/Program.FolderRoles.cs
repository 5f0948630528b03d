using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// The user's role in the folder ("owner", "editor", "reader", ...) from their live, active
    /// membership; null when the user has none (never invited, still pending, or removed).
    /// </summary>
    internal static async Task<string?> GetFolderRoleAsync(string dbPath, string userId, string folderId)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(folderId) || !MetadataDbExists(dbPath))
            return null;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT role
            FROM folder_members
            WHERE folder_id = @folder_id AND user_id = @user_id
              AND removed_at_utc IS NULL AND status = 'active'
            LIMIT 1;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@user_id", userId);
        return await command.ExecuteScalarAsync() is string role ? role : null;
    }

    /// <summary>
    /// Whether the user holds a live membership of the folder: an active one, or with
    /// <paramref name="requirePending"/> an invitation still pending their consent.
    /// </summary>
    internal static async Task<bool> HasAccessRole(string dbPath, string userId, string folderId, bool requirePending = false)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(folderId) || !MetadataDbExists(dbPath))
            return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1
            FROM folder_members
            WHERE folder_id = @folder_id AND user_id = @user_id
              AND removed_at_utc IS NULL AND status = @status
            LIMIT 1;
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@user_id", userId);
        command.AddParam("@status", requirePending ? "pending" : "active");
        return await command.ExecuteScalarAsync() is not null;
    }
}
