using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// The approving device needs to see whether the joiner finished the handshake, so CompleteAsync
/// stamps the grant row. Nothing read this before: a join whose first chunk never arrived left the
/// joiner waiting forever, which is the hang this fixes. Additive; a Down that dropped the column
/// would erase exactly the evidence a stuck join is chased with, so it is refused.
/// </summary>
public sealed class Migration131_ContactClipboardGrantCompleted : IMigration
{
    public int Version => 131;
    public string Description => "contact_clipboard_device_grants.completed_at_utc so the approving device can see the joiner finished";

    /// <summary>
    /// Grants completed before this migration keep NULL, because none are backfilled.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "contact_clipboard_device_grants", "completed_at_utc", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "completed_at_utc is additive and read only by the approver's status endpoint; keep it.");
}
