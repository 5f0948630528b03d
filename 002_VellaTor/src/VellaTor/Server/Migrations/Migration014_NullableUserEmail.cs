using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 014 — users.email: NOT NULL → NULL (anonymous-first onboarding).
///
/// In the new flow, a user may sign up with a device public key alone, without an email address.
/// The <c>email</c> column must therefore accept <c>NULL</c>. This is cosmetic metadata used for
/// human-readable account identification and future email-OTP alerts — it is NOT the identity anchor.
///
/// IMPORTANT: the user_id is the identity anchor, not email. The per-user AEAD key (not
/// yet merged) is derived from the account_key wrapped in account_key_envelopes (Migration016) —
/// not from email.
///
/// PostgreSQL: direct ALTER TABLE users ALTER COLUMN email DROP NOT NULL.
///
/// SQLite: table recreate pattern (SQLite does not support ALTER COLUMN):
///   ALTER TABLE users RENAME TO users_old;
///   CREATE TABLE users (... email TEXT NULL ...);
///   INSERT INTO users SELECT … FROM users_old;
///   DROP TABLE users_old;
///
/// Idempotent: if email is already NULL-able, UpAsync returns early.
/// DownAsync is a no-op — reverting NULL → NOT NULL is unsafe once NULLs exist.
/// </summary>
public sealed class Migration014_NullableUserEmail : IMigration
{
    public int Version => 14;
    public string Description => "users.email: NOT NULL → NULL (anonymous-first onboarding, Phase 0)";

    // No down migration: reverting to NOT NULL when NULLs exist is destructive and unsafe.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;

    /// <summary>
    /// This ends with one recreated users table on either backend; the SQLite path is guarded so a
    /// re-run does nothing.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        // ---------------------------------------------------------------------------
        // PostgreSQL: single ALTER COLUMN statement
        // ---------------------------------------------------------------------------
        if (ServerDb.Backend == DbBackend.Postgres)
        {
            await using var alter = db.CreateCommand();
            // This string is not passed through DbDialect.Ddl because it is PostgreSQL-only
            // syntax.
            alter.CommandText = "ALTER TABLE users ALTER COLUMN email DROP NOT NULL;";
            await alter.ExecuteNonQueryAsync();
            return;
        }

        // ---------------------------------------------------------------------------
        // SQLite: check if already nullable, then recreate the table
        // ---------------------------------------------------------------------------

        // Read the CREATE TABLE statement of 'users' from sqlite_master.
        await using var inspectCmd = db.CreateCommand();
        inspectCmd.CommandText = DbDialect.Ddl(
            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'users';");
        // A null result means no users table exists; then the heuristic is skipped and the rebuild
        // goes ahead.
        var tableSql = (string?)await inspectCmd.ExecuteScalarAsync();

        // If the CREATE TABLE statement does not contain "NOT NULL" for the email column,
        // the column is already nullable — nothing to do.
        if (tableSql is not null && !IsEmailNotNull(tableSql))
        {
            return;
        }

        // Determine whether email_verified_at_utc exists (migration 003 may or may not have run).
        await using var colCheckCmd = db.CreateCommand();
        colCheckCmd.CommandText = DbDialect.Ddl(
            "SELECT COUNT(*) FROM pragma_table_info('users') WHERE name = 'email_verified_at_utc';");
        var colCount = Convert.ToInt32(await colCheckCmd.ExecuteScalarAsync());
        // The copy below must name only columns users_old really has, so the column list depends
        // on this check.
        var hasVerifiedAt = colCount > 0;

        // Move the current table aside so it can be recreated with a nullable email column.
        await using var renameCmd = db.CreateCommand();
        // Once the rename runs, the users name is free; a failure after this point leaves data in
        // users_old.
        renameCmd.CommandText = DbDialect.Ddl(
            "ALTER TABLE users RENAME TO users_old;");
        await renameCmd.ExecuteNonQueryAsync();

        await using var createCmd = db.CreateCommand();
        // The column list is fixed here, so any users column missing from it is lost when
        // users_old is dropped.
        createCmd.CommandText = DbDialect.Ddl(
            "CREATE TABLE users (\n" +
            "    id                      TEXT PRIMARY KEY,\n" +
            "    email                   TEXT NULL,\n" +
            "    display_name            TEXT NOT NULL,\n" +
            "    plan                    TEXT NOT NULL,\n" +
            "    relay_quota_bytes       INTEGER NOT NULL,\n" +
            "    created_at_utc          TEXT NOT NULL,\n" +
            "    email_verified_at_utc   TEXT NULL\n" +
            ");");
        await createCmd.ExecuteNonQueryAsync();

        await using var copyCmd = db.CreateCommand();
        // Without the verified-at column on the old table, the new column stays NULL for every
        // copied row.
        if (hasVerifiedAt)
        {
            copyCmd.CommandText = DbDialect.Ddl(
                "INSERT INTO users (id, email, display_name, plan, relay_quota_bytes, created_at_utc, email_verified_at_utc)\n" +
                "SELECT id, email, display_name, plan, relay_quota_bytes, created_at_utc, email_verified_at_utc\n" +
                "FROM users_old;");
        }
        else
        {
            copyCmd.CommandText = DbDialect.Ddl(
                "INSERT INTO users (id, email, display_name, plan, relay_quota_bytes, created_at_utc)\n" +
                "SELECT id, email, display_name, plan, relay_quota_bytes, created_at_utc\n" +
                "FROM users_old;");
        }
        await copyCmd.ExecuteNonQueryAsync();

        await using var dropCmd = db.CreateCommand();
        // users_old is dropped only after the copy has finished.
        dropCmd.CommandText = DbDialect.Ddl("DROP TABLE users_old;");
        await dropCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Heuristic check: look for "NOT NULL" near the email column in the CREATE TABLE SQL.
    /// </summary>
    private static bool IsEmailNotNull(string createTableSql)
    {
        // Find the first occurrence of "email" in the table DDL
        var emailIdx = createTableSql.IndexOf("email", StringComparison.OrdinalIgnoreCase);
        if (emailIdx < 0) return false;

        // Look at up to 80 characters starting at the email column name
        var rest = createTableSql.AsSpan(emailIdx, Math.Min(80, createTableSql.Length - emailIdx));
        return rest.IndexOf("NOT NULL", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
