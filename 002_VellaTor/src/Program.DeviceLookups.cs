using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// Ids of the user's live (non-revoked) devices other than <paramref name="exceptDeviceId"/>,
    /// most recently seen first: the devices to tell about something the given device did.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> LoadOtherDeviceIdsAsync(string dbPath, string userId, string exceptDeviceId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id\n" +
            "FROM devices\n" +
            "WHERE user_id = @user_id AND id <> @except_device_id AND revoked_at_utc IS NULL\n" +
            "ORDER BY last_seen_utc DESC;";
        command.AddParam("@user_id", userId);
        command.AddParam("@except_device_id", exceptDeviceId ?? string.Empty);
        var deviceIds = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            deviceIds.Add(reader.GetString(0));
        return deviceIds;
    }
}
