/*
 * Adds two nullable TEXT columns to folder_members, and returns early when that table is missing.
 * Each column goes through AddColumnIfMissingAsync on its own. After a partial run, a re-run adds
 * only the column that is still absent.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 156 — add <c>folder_members.seat_refused_at_utc</c> and
/// <c>folder_members.seat_refused_for_expires_at_utc</c>.
/// Cross-reference rule-16-sync-semantics-change-documented.
/// </summary>
public sealed class Migration156_SeatRefusalMarker : IMigration
{
    public int Version => 156;

    public string Description =>
        "folder_members.seat_refused_at_utc and seat_refused_for_expires_at_utc";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "folder_members"))
            return;

        // There is no default, so every existing membership row reads NULL for both new columns
        // until other code writes them.
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "folder_members",
            "seat_refused_at_utc",
            "TEXT NULL");

        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "folder_members",
            "seat_refused_for_expires_at_utc",
            "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
