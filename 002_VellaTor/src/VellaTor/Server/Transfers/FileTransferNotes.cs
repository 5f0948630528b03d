/*
 * Keeps at most one plain-text note per manual transfer or share link, in two note tables keyed by
 * the owner's id. Each generic method takes a table and owner-column pair, and the named wrappers
 * fix that pair to one of the constant sets. Table and column names are placed into the SQL as
 * text, while owner ids, note text and other values are bound as parameters. InsertAsync needs a
 * transaction and non-empty text, because an absent note is the absence of a row. ReadTextAsync
 * turns a missing or empty note into null, and the subquery strings let owner-table queries pull
 * the note text inline.
 */
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Transfers;

/// <summary>
/// User-authored free text carried beside a guest transfer. It is lifecycle metadata,
/// never opaque payload, so it lives in its own table rather than columns of
/// manual_transfers or share_links.
///
/// An absent comment is stored as NO row, never as empty text, so every absence
/// predicate is the existing NULL/EXISTS pattern rather than a new "" case.
/// </summary>
internal static class FileTransferNotes
{
    /// <summary>
    /// Each table constant goes with the owner-column constant just below it, and the wrappers
    /// always pass them together.
    /// </summary>
    public const string ManualTransferTable = "manual_transfer_notes";
    public const string ManualTransferOwnerColumn = "transfer_id";
    public const string ShareLinkTable = "share_link_notes";
    public const string ShareLinkOwnerColumn = "share_link_id";

    /// <summary>
    /// Correlated on the outer query's owner table name, so that table must appear under that name,
    /// not an alias. ManualTransferTextSubquery gives "(SELECT note_text FROM manual_transfer_notes
    /// WHERE transfer_id = manual_transfers.id)", which is NULL when there is no note.
    /// </summary>
    public static string SelectTextSubquery(string table, string ownerColumn, string ownerTable, string ownerIdColumn) =>
        $"(SELECT note_text FROM {table} WHERE {ownerColumn} = {ownerTable}.{ownerIdColumn})";

    public static string ManualTransferTextSubquery =>
        SelectTextSubquery(ManualTransferTable, ManualTransferOwnerColumn, "manual_transfers", "id");

    public static string ShareLinkTextSubquery =>
        SelectTextSubquery(ShareLinkTable, ShareLinkOwnerColumn, "share_links", "id");

    public static async Task InsertAsync(
        DbConnection connection,
        DbTransaction transaction,
        string table,
        string ownerColumn,
        string ownerId,
        string authorUserId,
        string noteText,
        DateTimeOffset createdAtUtc,
        CancellationToken ct = default)
    {
        // The insert has to run inside the caller's transaction so the note commits or rolls back
        // with its owner row.
        ArgumentNullException.ThrowIfNull(transaction);
        // An empty note is rejected here rather than stored, which keeps "no note" meaning "no
        // row".
        if (string.IsNullOrEmpty(noteText))
        {
            throw new ArgumentException("An absent comment is stored as no row, never as empty text.", nameof(noteText));
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            INSERT INTO {table} ({ownerColumn}, note_id, author_user_id, content_kind, content_version, note_text, created_at_utc)
            VALUES (@owner_id, @note_id, @author_user_id, @content_kind, @content_version, @note_text, @created_at_utc);
            """;
        command.AddParam("@owner_id", ownerId);
        // Each note gets a new GUID in "N" format, which is 32 hex digits with no dashes.
        command.AddParam("@note_id", Guid.NewGuid().ToString("N"));
        command.AddParam("@author_user_id", authorUserId);
        // Every note written here is tagged plain_text, content version 1.
        command.AddParam("@content_kind", "plain_text");
        command.AddParam("@content_version", 1);
        command.AddParam("@note_text", noteText);
        // Stored as UTC round-trip "O" text, the same format used for other timestamps in these
        // tables.
        command.AddParam("@created_at_utc", createdAtUtc.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync(ct);
    }

    public static Task InsertManualTransferNoteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string transferId,
        string authorUserId,
        string noteText,
        DateTimeOffset createdAtUtc,
        CancellationToken ct = default) =>
        InsertAsync(connection, transaction, ManualTransferTable, ManualTransferOwnerColumn, transferId, authorUserId, noteText, createdAtUtc, ct);

    public static Task InsertShareLinkNoteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string shareLinkId,
        string authorUserId,
        string noteText,
        DateTimeOffset createdAtUtc,
        CancellationToken ct = default) =>
        InsertAsync(connection, transaction, ShareLinkTable, ShareLinkOwnerColumn, shareLinkId, authorUserId, noteText, createdAtUtc, ct);

    public static async Task DeleteAsync(
        DbConnection connection,
        string table,
        string ownerColumn,
        string ownerId,
        DbTransaction? transaction = null,
        CancellationToken ct = default)
    {
        await using var command = connection.CreateCommand();
        // Without a transaction the delete runs on its own on the connection.
        if (transaction is not null)
        {
            command.Transaction = transaction;
        }
        // Removes every note row for the owner; an owner with no note deletes nothing and does not
        // fail.
        command.CommandText = $"DELETE FROM {table} WHERE {ownerColumn} = @owner_id;";
        command.AddParam("@owner_id", ownerId);
        await command.ExecuteNonQueryAsync(ct);
    }

    public static Task DeleteManualTransferNoteAsync(
        DbConnection connection,
        string transferId,
        DbTransaction? transaction = null,
        CancellationToken ct = default) =>
        DeleteAsync(connection, ManualTransferTable, ManualTransferOwnerColumn, transferId, transaction, ct);

    public static Task DeleteShareLinkNoteAsync(
        DbConnection connection,
        string shareLinkId,
        DbTransaction? transaction = null,
        CancellationToken ct = default) =>
        DeleteAsync(connection, ShareLinkTable, ShareLinkOwnerColumn, shareLinkId, transaction, ct);

    public static async Task<string?> ReadTextAsync(
        DbConnection connection,
        string table,
        string ownerColumn,
        string ownerId,
        CancellationToken ct = default)
    {
        await using var command = connection.CreateCommand();
        // ExecuteScalar returns the first column of the first row, and LIMIT 1 keeps that to a
        // single row.
        command.CommandText = $"SELECT note_text FROM {table} WHERE {ownerColumn} = @owner_id LIMIT 1;";
        command.AddParam("@owner_id", ownerId);
        var value = await command.ExecuteScalarAsync(ct);
        // A missing row, a database null or empty text all come back as null, so callers test one
        // absence case.
        return value is string text && text.Length > 0 ? text : null;
    }

    public static Task<string?> ReadManualTransferNoteAsync(
        DbConnection connection,
        string transferId,
        CancellationToken ct = default) =>
        ReadTextAsync(connection, ManualTransferTable, ManualTransferOwnerColumn, transferId, ct);

    public static Task<string?> ReadShareLinkNoteAsync(
        DbConnection connection,
        string shareLinkId,
        CancellationToken ct = default) =>
        ReadTextAsync(connection, ShareLinkTable, ShareLinkOwnerColumn, shareLinkId, ct);

    /// <summary>
    /// Delete note rows whose owner is selected by a caller-supplied predicate over the
    /// owner table, without moving them anywhere.
    /// </summary>
    public static async Task DeleteWhereOwnerMatchesAsync(
        DbConnection connection,
        string table,
        string ownerColumn,
        string ownerTable,
        string ownerIdColumn,
        string ownerPredicate,
        Action<DbCommand> bindParameters,
        DbTransaction? transaction = null,
        CancellationToken ct = default)
    {
        await using var command = connection.CreateCommand();
        if (transaction is not null)
        {
            command.Transaction = transaction;
        }
        // The predicate is raw SQL over the owner table, and only owners it selects lose their
        // notes.
        command.CommandText = $"""
            DELETE FROM {table}
            WHERE {ownerColumn} IN (SELECT {ownerIdColumn} FROM {ownerTable} WHERE {ownerPredicate});
            """;
        // The callback must bind every parameter the predicate refers to before the command runs.
        bindParameters(command);
        await command.ExecuteNonQueryAsync(ct);
    }
}
