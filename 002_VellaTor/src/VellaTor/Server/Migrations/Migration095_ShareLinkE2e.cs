/*
 * Adds an encryption_version column, defaulting to 0, to share_links and share_link_finalizations,
 * so every existing link and finalization reads version 0.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration095_ShareLinkE2e : IMigration
{
    public int Version => 95;
    public string Description => "versioned end-to-end encrypted public share links";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "share_links",
            "encryption_version",
            "INTEGER NOT NULL DEFAULT 0");
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "share_link_finalizations",
            "encryption_version",
            "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Throws instead of removing the columns, so any rollback across this version stops here.
    /// </summary>
    public Task DownAsync(System.Data.Common.DbConnection db)
        => throw new NotSupportedException(
            "Share-link E2E cannot be downgraded to plaintext admission. Existing links remain legacy until expiry or revoke.");
}
