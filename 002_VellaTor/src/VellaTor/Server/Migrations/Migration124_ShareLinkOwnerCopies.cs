using System.Data.Common;
namespace VellaTor.Server.Migrations;
/// <summary>
/// Adds an encrypted owner copy of each public-link capability. The column is additive and
/// ON DELETE CASCADE into share_links, so link expiry and account deletion retire both rows.
/// </summary>
public sealed class Migration124_ShareLinkOwnerCopies : IMigration
{
    public int Version => 124;
    public string Description => "encrypted owner copies of public-link capabilities";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // One owner copy at most per link, keyed by link_id. Deleting the share_links row removes
        // the copy with it. key_version records which key encrypted the ciphertext.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS share_link_owner_copies (\n    link_id TEXT PRIMARY KEY REFERENCES share_links(id) ON DELETE CASCADE,\n    key_version INTEGER NOT NULL,\n    nonce TEXT NOT NULL,\n    ciphertext TEXT NOT NULL\n);";
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "Owner capability copies must be retained until their links are removed.");
}
