using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 153 — carry <c>first_served_at_utc</c> on clipboard recipients.
/// </summary>
/// <remarks>
/// Companion to <c>Migration148</c>/<c>Migration150</c>: delivery to an asleep peer opens
/// on first online service and closes <c>ClipboardRecipientRetentionDays</c> later, instead
/// of spanning the whole fifteen-day backstop. Rows served before this migration keep NULL
/// and age out on the backstop clock. Cross-reference: rule-16-sync-semantics-change-documented.
/// </remarks>
public sealed class Migration153_ClipboardRecipientFirstServed : IMigration
{
    public int Version => 153;
    public string Description => "clipboard_event_recipients.first_served_at_utc (asleep-peer delivery window)";

    public async Task UpAsync(DbConnection db)
    {
        // Nothing to extend without the table.
        if (!await DbDialect.TableExistsAsync(db, "clipboard_event_recipients"))
            return;

        // No default is given, so rows already present stay NULL. That is what sends them to the
        // backstop clock instead of the new window.
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "clipboard_event_recipients",
            "first_served_at_utc",
            "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
