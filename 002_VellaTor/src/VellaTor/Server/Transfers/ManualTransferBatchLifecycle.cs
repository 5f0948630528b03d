/*
 * Moves or deletes the manual transfer batch rows owned by one user id, inside a transaction the
 * caller supplies. Rehoming first hands the contact-batch side to ManualContactBatchLifecycle. It
 * then repoints the batch rows and the sender-recovery rows from the previous user id to the
 * current one. Deletion touches only the batches table.
 */
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Transfers;

/// <summary>Account-level ownership moves/deletions for reusable transfer containers.</summary>
internal static class ManualTransferBatchLifecycle
{
    internal static async Task RehomeAccountAsync(
        DbConnection connection,
        DbTransaction transaction,
        string previousUserId,
        string currentUserId,
        bool accountSetKept = false)
    {
        // Runs before the batch updates and shares the caller's transaction; accountSetKept is
        // only passed through here.
        await ManualContactBatchLifecycle.RehomeAccountAsync(connection, transaction, previousUserId, currentUserId, accountSetKept);
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE manual_transfer_batches SET user_id = @current
            WHERE user_id = @previous;
            """;
        command.AddParam("@previous", previousUserId);
        command.AddParam("@current", currentUserId);
        await command.ExecuteNonQueryAsync();
        await using var recovery = connection.CreateCommand();
        recovery.Transaction = transaction;
        // Recovery rows key on owner_user_id rather than user_id, so they need their own update;
        // with equal ids both updates leave values unchanged.
        recovery.CommandText = "UPDATE manual_batch_sender_recovery SET owner_user_id=@current WHERE owner_user_id=@previous;";
        recovery.AddParam("@current", currentUserId);
        recovery.AddParam("@previous", previousUserId);
        await recovery.ExecuteNonQueryAsync();
    }

    internal static async Task DeleteAccountBatchesAsync(
        DbConnection connection,
        DbTransaction transaction,
        string userId)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Removes only batch rows; sender-recovery rows and contact batches are left as they are.
        command.CommandText = "DELETE FROM manual_transfer_batches WHERE user_id = @user_id;";
        command.AddParam("@user_id", userId);
        await command.ExecuteNonQueryAsync();
    }
}
