/*
 * Adds a nullable process_ownership_identity text column to durable_upload_reservation_writers;
 * existing rows read NULL, and rollback does nothing.
 */
using System.Data.Common;
namespace VellaTor.Server.Migrations;
public sealed class Migration118_DurableWriterLinuxOwnership : IMigration
{
    public int Version => 118;
    public string Description => "Additive typed Linux durable writer ownership";
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(
        db,"durable_upload_reservation_writers","process_ownership_identity","TEXT NULL");
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
