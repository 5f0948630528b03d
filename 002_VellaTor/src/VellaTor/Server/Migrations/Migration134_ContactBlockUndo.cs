using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// The owner needs to undo a block without obtaining fresh evidence from a contact being blocked away.
/// An accepted contact's share is dropped when it becomes a block (its final job), so once blocked
/// neither the share nor the responder row that identified the counterparty exists any more; the
/// contact is reachable only as an opaque co-participant. BlockAsync therefore records the pre-block
/// status here, and UndoBlockAsync restores it from the blocked relationship itself. NULL until a block
/// lands and again once an undo consumes it, so nothing else reads it. Additive; a Down that dropped it
/// would strand an in-flight undo mid-status, so it is refused.
/// </summary>
public sealed class Migration134_ContactBlockUndo : IMigration
{
    public int Version => 134;
    public string Description => "contact_relationships.status_before_block so a fresh block can be undone to the prior status";

    /// <summary>
    /// Existing relationships keep NULL, so blocks made before this migration have no recorded
    /// status to undo to.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "contact_relationships", "status_before_block", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "status_before_block is additive and read only by UndoBlockAsync; keep it.");
}
