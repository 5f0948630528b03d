/*
 * Adds a nullable metadata_erase_after_utc column to manual_contact_batches and indexes it. It
 * then stamps the current UTC time on batches whose sender or recipient no longer has a users row.
 */
using System.Data.Common;
namespace VellaTor.Server.Migrations;
/// <summary>Adds fail-closed post-deletion retention for resumable batches.</summary>
public sealed class Migration119_DeletedAccountBatchRetention : IMigration
{
    public int Version => 119;
    public string Description => "Bound retained contact batch metadata after account deletion";
    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(db,"manual_contact_batches","metadata_erase_after_utc","TEXT NULL"); await using var command=db.CreateCommand();
        // Only rows that are still NULL are stamped, so a rerun keeps earlier values. The time is
        // written as round-trip ISO 8601 text, which keeps the text order the same as the time
        // order.
        command.CommandText="CREATE INDEX IF NOT EXISTS idx_manual_contact_batch_erase ON manual_contact_batches(metadata_erase_after_utc);\nUPDATE manual_contact_batches SET metadata_erase_after_utc=@now\nWHERE metadata_erase_after_utc IS NULL AND (\n    NOT EXISTS(SELECT 1 FROM users u WHERE u.id=manual_contact_batches.sender_user_id) OR\n    NOT EXISTS(SELECT 1 FROM users u WHERE u.id=manual_contact_batches.recipient_user_id));"; var parameter=command.CreateParameter(); parameter.ParameterName="@now"; parameter.Value=DateTimeOffset.UtcNow.UtcDateTime.ToString("O"); command.Parameters.Add(parameter); await command.ExecuteNonQueryAsync();
    }
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
