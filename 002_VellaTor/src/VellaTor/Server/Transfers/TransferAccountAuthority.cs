/*
 * Verifies, inside the caller's transaction, that a sender's device is still active. Sender and
 * optional counterpart accounts are row-locked by no-op updates in ordinal order, then the device
 * is queried; a missing sender or inactive device throws TransferAccountUnavailableException.
 */
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Transfers;

/// <summary>
/// Shared transfer authority. Account locks are acquired in deterministic order before
/// reading device activity. The transaction then keeps these locks until commit.
/// </summary>
internal static class TransferAccountAuthority
{
    public static async Task RequireActiveSenderAsync(
        DbConnection connection,
        DbTransaction transaction,
        string userId, string deviceId, CancellationToken cancellationToken,
        string? counterpartUserId = null)
    {
        string[] accounts = string.IsNullOrWhiteSpace(counterpartUserId)
            ? [userId]
            : [userId, counterpartUserId];
        // Distinct drops a counterpart equal to the sender, and ordinal sorting gives every caller
        // the same lock order, e.g. "b","a" locks "a" first.
        foreach (string account in accounts.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            using DbCommand accountLock = connection.CreateCommand();
            accountLock.Transaction = transaction;
            accountLock.CommandText = "UPDATE users SET id=id WHERE id=@owner;";
            accountLock.AddParam("@owner", account);
            // A counterpart with no row (zero updated) is tolerated; only a missing sender throws.
            if (await accountLock.ExecuteNonQueryAsync(cancellationToken) != 1 &&
                string.Equals(account, userId, StringComparison.Ordinal))
                throw new TransferAccountUnavailableException();
        }

        using DbCommand active = connection.CreateCommand();
        active.Transaction = transaction;
        active.CommandText = """
            SELECT 1 FROM devices
            WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL LIMIT 1;
            """;
        active.AddParam("@device", deviceId);
        active.AddParam("@owner", userId);
        // Null means no unrevoked device with this id belongs to userId.
        if (await active.ExecuteScalarAsync(cancellationToken) is null)
            throw new TransferAccountUnavailableException();
    }
}
