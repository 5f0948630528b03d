/*
 * Holds the SQL that lists a folder's open email invites that are not yet linked to an account.
 */
namespace VellaTor.Server.Membership;

internal static class PendingFolderInviteQuery
{
    internal const string Sql =
        "SELECT id, email, expires_at_utc\n" +
        "FROM invites\n" +
        "WHERE folder_id = @folder_id\n" +
        "  AND (account_user_id IS NULL OR account_user_id = '')\n" +
        "  AND consumed_at_utc IS NULL\n" +
        "  AND revoked_at_utc IS NULL\n" +
        "  AND expires_at_utc > @now_utc\n" +
        "ORDER BY expires_at_utc ASC;";
}
