/// <summary>
/// Relay usage helpers the quota and metrics code in Program.StorageAccounting calls.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Physical staged bytes on the relay: the account's own (see <see cref="GetUserStagedBytes"/>)
    /// or, with no <paramref name="userId"/>, the whole relay's (see <see cref="GetStagedBlobStats"/>).
    /// </summary>
    internal static long GetStagedLedgerBytes(string dbPath, string? userId) =>
        userId is null ? GetStagedBlobStats(dbPath).StagedBytes : GetUserStagedBytes(dbPath, userId);
}
