/*
 * Adds save_to_history to clipboard_events and to clipboard_publish_idempotency; rollback throws.
 */
using System.Data.Common;
namespace VellaTor.Server.Migrations;
/// <summary>Persists explicit canonical clipboard history intent without changing live-only behavior.</summary>
public sealed class Migration121_ClipboardHistoryEligibility : IMigration
{
    public int Version => 121;
    public string Description => "separate clipboard delivery from immutable history eligibility";
    public async Task UpAsync(DbConnection db)
    {
        // NOT NULL DEFAULT 1 makes every existing event read as saved to history, while the
        // idempotency column stays NULL for existing rows.
        await MigrationRunner.AddColumnIfMissingAsync(db,"clipboard_events","save_to_history","INTEGER NOT NULL DEFAULT 1");
        await MigrationRunner.AddColumnIfMissingAsync(db,"clipboard_publish_idempotency","save_to_history","INTEGER NULL");
    }
    public Task DownAsync(DbConnection db) => throw new NotSupportedException("Clipboard history eligibility is immutable event intent and cannot be removed.");
}
