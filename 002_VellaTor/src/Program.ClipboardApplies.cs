/*
 * Records whether each receiving device applied or skipped a clipboard event, reports and lists
 * those outcomes, deletes events, and appends file change events, on either SQLite or PostgreSQL
 * as chosen by ServerDb.Backend. Each public-facing method opens its own connection from dbPath.
 * The apply and skip writers first lock the event row, then insert only when SQL eligibility
 * checks pass, and return null when no row was written. An apply is refused once a skip exists for
 * the same device, and a skip is refused once an apply exists. InsertChangeEventAsync writes
 * inside a caller's transaction, while AppendChangeEventAsync wraps it in its own transaction and
 * pulses the folder feed after commit.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Threading.Channels;
using System.Web;
using System.Linq;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Data.Sqlite;
using Npgsql;
using Serilog;
using Serilog.Events;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
    /// <summary>
    /// Returns null when the event is not the user's or the insert conditions reject the device;
    /// otherwise it returns the row as stored, with applied_format read back after the upsert.
    /// </summary>
    internal static async Task<ClipboardAppliedRecord?> MarkClipboardAppliedAsync(string dbPath, string userId, long eventId, string receiverPlatform, string receiverDeviceId, string contentType, string? appliedFormat)
    {
        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                // Taken once so the stored applied_at_utc and the returned record carry the same
                // instant.
                var now = DateTimeOffset.UtcNow;
                await using var transaction = await connection.BeginTransactionAsync();

                await using (var lockCommand = connection.CreateCommand())
                {
                    lockCommand.Transaction = transaction;
                    // PostgreSQL locks the row with FOR UPDATE, while SQLite uses a no-op UPDATE
                    // to take its write lock. Either way, concurrent apply and skip calls for one
                    // event run one after another, so the NOT EXISTS check against the other table
                    // sees any row the other call committed.
                    lockCommand.CommandText = ServerDb.Backend == DbBackend.PostgreSql
                        ? "SELECT id FROM clipboard_events WHERE id = @event_id AND user_id = @user_id FOR UPDATE;"
                        : "UPDATE clipboard_events SET id = id WHERE id = @event_id AND user_id = @user_id;";
                    lockCommand.AddParam("@event_id", eventId);
                    lockCommand.AddParam("@user_id", userId);

                    // PostgreSQL returns the id or null, and SQLite reports the affected row
                    // count, so exactly 1 means the event exists and belongs to userId.
                    var exists = ServerDb.Backend == DbBackend.PostgreSql
                        ? await lockCommand.ExecuteScalarAsync() is not null
                        : await lockCommand.ExecuteNonQueryAsync() == 1;
                    if (!exists)
                    {
                        // Nothing has been written yet, so rolling back releases the lock, and
                        // null tells the caller the event was not found for this user.
                        await transaction.RollbackAsync();
                        return null;
                    }
                }

                // Blank input becomes text/plain and other input is trimmed and lowercased, so "
                // Text/HTML " is stored as text/html. This receiver-reported value is what gets
                // stored and returned, not the event's own content type.
                var resolvedContentType = string.IsNullOrWhiteSpace(contentType)
                    ? "text/plain"
                    : contentType.Trim().ToLowerInvariant();

                await using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    // One row is selected only if all of these hold: the event is the user's; it
                    // has no recipient rows or names this device; the device is the user's, not
                    // revoked and clipboard-enabled; no skip exists for it. A rich format is
                    // accepted only for encrypted text/plain events. A repeat apply updates the
                    // existing row and keeps the earlier format when the new one is null.
                    insertCommand.CommandText = @"INSERT INTO clipboard_applies(event_id, receiver_platform, receiver_device_id, content_type, applied_at_utc, applied_format)
SELECT ce.id, @receiver_platform, @receiver_device_id, @content_type, @applied_at_utc, @applied_format
FROM clipboard_events ce
WHERE ce.id = @event_id
  AND ce.user_id = @user_id
  AND (
      NOT EXISTS (
          SELECT 1 FROM clipboard_event_recipients cer
          WHERE cer.event_id = ce.id
      )
      OR EXISTS (
          SELECT 1 FROM clipboard_event_recipients cer
          WHERE cer.event_id = ce.id AND cer.device_id = @receiver_device_id
      )
  )
  AND EXISTS (
      SELECT 1 FROM devices d
      WHERE d.id = @receiver_device_id
        AND d.user_id = @user_id
        AND d.revoked_at_utc IS NULL
        AND d.clipboard_enabled = 1
  )
  AND NOT EXISTS (
      SELECT 1 FROM clipboard_skips skipped
      WHERE skipped.event_id = ce.id
        AND skipped.receiver_device_id = @receiver_device_id
  )
  AND (
      @applied_format IS NULL
      OR @applied_format <> 'rich'
      OR (ce.encrypted = 1 AND ce.content_type = 'text/plain')
  )
ON CONFLICT(event_id, receiver_device_id) DO UPDATE SET
    receiver_platform = excluded.receiver_platform,
    content_type = excluded.content_type,
    applied_at_utc = excluded.applied_at_utc,
    applied_format = COALESCE(excluded.applied_format, clipboard_applies.applied_format);";
                    insertCommand.AddParam("@user_id", userId);
                    insertCommand.AddParam("@event_id", eventId);
                    insertCommand.AddParam("@receiver_platform", receiverPlatform);
                    insertCommand.AddParam("@receiver_device_id", receiverDeviceId);
                    insertCommand.AddParam("@content_type", resolvedContentType);
                    // Times are stored as round-trip "O" strings, which the readers below parse
                    // back with DateTimeOffset.Parse.
                    insertCommand.AddParam("@applied_at_utc", now.UtcDateTime.ToString("O"));
                    // A null format binds as DBNull with an explicit string type, which lets the
                    // SQL "@applied_format IS NULL" branch accept it.
                    insertCommand.AddParam("@applied_format", appliedFormat ?? (object)DBNull.Value, System.Data.DbType.String);

                    // Zero rows means a WHERE condition failed. A conflict that turns into an
                    // update still counts as a written row.
                    var inserted = await insertCommand.ExecuteNonQueryAsync();
                    if (inserted == 0)
                    {
                        await transaction.RollbackAsync();
                        return null;
                    }
                }

                await using (var readCommand = connection.CreateCommand())
                {
                    readCommand.Transaction = transaction;
                    // Read back because the COALESCE in the upsert may keep an earlier value: a
                    // first apply with "rich" and a second with null returns "rich".
                    readCommand.CommandText = "SELECT applied_format FROM clipboard_applies WHERE event_id = @event_id AND receiver_device_id = @receiver_device_id;";
                    readCommand.AddParam("@event_id", eventId);
                    readCommand.AddParam("@receiver_device_id", receiverDeviceId);
                    var actual = await readCommand.ExecuteScalarAsync();
                    var storedFormat = actual as string;
                    // Committed before the record is built, so a returned record always describes
                    // a committed row.
                    await transaction.CommitAsync();
                    return new ClipboardAppliedRecord(
                        eventId,
                        receiverPlatform,
                        receiverDeviceId,
                        resolvedContentType,
                        now,
                        storedFormat);
                }
            }

    /// <summary>
    /// Mirrors the apply path: same row lock, same recipient and device checks, and a rejection
    /// when an apply already exists. It returns the requested values rather than reading them back,
    /// because every skip column is overwritten on conflict.
    /// </summary>
    internal static async Task<ClipboardSkippedRecord?> MarkClipboardSkippedAsync(string dbPath, string userId, long eventId, string receiverPlatform, string receiverDeviceId, string reason)
    {
        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                // One timestamp serves both the stored skipped_at_utc and the returned record.
                var now = DateTimeOffset.UtcNow;
                await using var transaction = await connection.BeginTransactionAsync();

                await using (var lockCommand = connection.CreateCommand())
                {
                    lockCommand.Transaction = transaction;
                    // Same row lock as in the apply path, so a skip and an apply for one event
                    // cannot interleave.
                    lockCommand.CommandText = ServerDb.Backend == DbBackend.PostgreSql
                        ? "SELECT id FROM clipboard_events WHERE id = @event_id AND user_id = @user_id FOR UPDATE;"
                        : "UPDATE clipboard_events SET id = id WHERE id = @event_id AND user_id = @user_id;";
                    lockCommand.AddParam("@event_id", eventId);
                    lockCommand.AddParam("@user_id", userId);

                    var exists = ServerDb.Backend == DbBackend.PostgreSql
                        ? await lockCommand.ExecuteScalarAsync() is not null
                        : await lockCommand.ExecuteNonQueryAsync() == 1;
                    if (!exists)
                    {
                        await transaction.RollbackAsync();
                        return null;
                    }
                }

                await using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    // A repeated skip for the same device replaces its platform, reason and time.
                    // Unlike applies, there is no content-type or format condition.
                    insertCommand.CommandText = @"INSERT INTO clipboard_skips(event_id, receiver_platform, receiver_device_id, reason, skipped_at_utc)
SELECT ce.id, @receiver_platform, @receiver_device_id, @reason, @skipped_at_utc
FROM clipboard_events ce
WHERE ce.id = @event_id
  AND ce.user_id = @user_id
  AND (
      NOT EXISTS (
          SELECT 1 FROM clipboard_event_recipients cer
          WHERE cer.event_id = ce.id
      )
      OR EXISTS (
          SELECT 1 FROM clipboard_event_recipients cer
          WHERE cer.event_id = ce.id AND cer.device_id = @receiver_device_id
      )
  )
  AND EXISTS (
      SELECT 1 FROM devices d
      WHERE d.id = @receiver_device_id
        AND d.user_id = @user_id
        AND d.revoked_at_utc IS NULL
        AND d.clipboard_enabled = 1
  )
  AND NOT EXISTS (
      SELECT 1 FROM clipboard_applies applied
      WHERE applied.event_id = ce.id
        AND applied.receiver_device_id = @receiver_device_id
  )
ON CONFLICT(event_id, receiver_device_id) DO UPDATE SET
    receiver_platform = excluded.receiver_platform,
    reason = excluded.reason,
    skipped_at_utc = excluded.skipped_at_utc;";
                    insertCommand.AddParam("@user_id", userId);
                    insertCommand.AddParam("@event_id", eventId);
                    insertCommand.AddParam("@receiver_platform", receiverPlatform);
                    insertCommand.AddParam("@receiver_device_id", receiverDeviceId);
                    insertCommand.AddParam("@reason", reason);
                    insertCommand.AddParam("@skipped_at_utc", now.UtcDateTime.ToString("O"));

                    // Zero rows means the event does not target this device, the device is
                    // unusable, or an apply already exists.
                    var inserted = await insertCommand.ExecuteNonQueryAsync();
                    if (inserted == 0)
                    {
                        await transaction.RollbackAsync();
                        return null;
                    }
                }

                // Reached only after both the lock and the insert succeeded.
                await transaction.CommitAsync();
                return new ClipboardSkippedRecord(eventId, receiverPlatform, receiverDeviceId, reason, now);
            }

    /// <summary>
    /// Reports the outcome for one targeted event. The INNER JOIN means a row exists only when
    /// targetDeviceId is an explicit recipient and the event came from originDeviceId for this
    /// user; otherwise it returns null.
    /// </summary>
    internal static async Task<TargetedClipboardDeliveryStatus?> GetTargetedClipboardDeliveryStatusAsync(string dbPath, string userId, string originDeviceId, long eventId, string targetDeviceId)
    {
        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                await using var command = connection.CreateCommand();
                // The LEFT JOINs leave the apply and skip columns null when the target has not
                // acted yet.
                command.CommandText = @"SELECT ca.applied_at_utc, ca.applied_format, cs.skipped_at_utc, ce.created_at_utc
FROM clipboard_events ce
INNER JOIN clipboard_event_recipients cer
    ON cer.event_id = ce.id AND cer.device_id = @target_device_id
LEFT JOIN clipboard_applies ca
    ON ca.event_id = ce.id AND ca.receiver_device_id = cer.device_id
LEFT JOIN clipboard_skips cs
    ON cs.event_id = ce.id AND cs.receiver_device_id = cer.device_id
WHERE ce.id = @event_id
  AND ce.user_id = @user_id
  AND ce.origin_device_id = @origin_device_id
LIMIT 1;";
                command.AddParam("@event_id", eventId);
                command.AddParam("@user_id", userId);
                command.AddParam("@origin_device_id", originDeviceId);
                command.AddParam("@target_device_id", targetDeviceId);

                await using var reader = await command.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                {
                    return null;
                }

                // Column 0 is applied time, 1 is format, 2 is skipped time and 3 is creation time.
                // Both applied and skipped being null means the delivery is still pending.
                DateTimeOffset? appliedAtUtc = reader.IsDBNull(0) ? null : DateTimeOffset.Parse(reader.GetString(0));
                DateTimeOffset? skippedAtUtc = reader.IsDBNull(2) ? null : DateTimeOffset.Parse(reader.GetString(2));
                // Only the creation time is shifted, by the seconds that
                // ClipboardCreatedAtOffsetSeconds returns; the applied and skipped times are
                // passed through as stored.
                DateTimeOffset? createdAtUtc = reader.IsDBNull(3)
                    ? null
                    : DateTimeOffset.Parse(reader.GetString(3)).AddSeconds(ClipboardCreatedAtOffsetSeconds());

                return new TargetedClipboardDeliveryStatus(
                    appliedAtUtc,
                    skippedAtUtc,
                    createdAtUtc,
                    reader.IsDBNull(1) ? null : reader.GetString(1));
            }

    /// <summary>
    /// Returns up to limit events, newest id first. A selectedEventId of 0 means no id filter.
    /// historyOnly keeps save_to_history events, and currentOnly keeps non-history events from
    /// other devices that are at most 7 days old. The two flags require opposite save_to_history
    /// values, so currentOnly callers must pass historyOnly false to get rows.
    /// </summary>
    internal static async Task<List<ClipboardEventRecord>> ListClipboardEventsAsync(string dbPath, int limit, string? userId, string deviceId, bool historyOnly = true, bool currentOnly = false, long selectedEventId = 0)
    {
        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                // A blank userId binds as NULL, and "user_id = NULL" is never true, so the query
                // then returns no rows.
                var trimmedUserId = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
                await using var command = connection.CreateCommand();
                // A device sees its own events, events with no recipient list, and events whose
                // recipient list names it.
                command.CommandText = @"SELECT id, origin_platform, origin_device_id, content_type, text, payload_base64, created_at_utc, folder_id,
       encrypted, client_event_id, key_version, save_to_history
FROM clipboard_events
WHERE user_id IS NOT NULL
  AND user_id = @user_id
  AND (@selected_event_id = 0 OR id = @selected_event_id)
  AND (@history_only = 0 OR save_to_history = 1)
  AND (@current_only = 0 OR (save_to_history = 0 AND origin_device_id <> @device_id AND created_at_utc >= @cutoff))
  AND (
      origin_device_id = @device_id
      OR NOT EXISTS (
          SELECT 1 FROM clipboard_event_recipients cer
          WHERE cer.event_id = clipboard_events.id
      )
      OR EXISTS (
          SELECT 1 FROM clipboard_event_recipients cer
          WHERE cer.event_id = clipboard_events.id AND cer.device_id = @device_id
      )
  )
ORDER BY id DESC
LIMIT @limit;";
                command.AddParam("@user_id", trimmedUserId ?? (object)DBNull.Value);
                command.AddParam("@device_id", deviceId);
                command.AddParam("@limit", limit);
                command.AddParam("@selected_event_id", selectedEventId);
                command.AddParam("@history_only", historyOnly ? 1 : 0);
                command.AddParam("@current_only", currentOnly ? 1 : 0);
                // The cutoff is seven days before now, in the same round-trip format used for
                // stored timestamps.
                command.AddParam("@cutoff", DateTimeOffset.UtcNow.AddDays(-7).UtcDateTime.ToString("O"));

                var result = new List<ClipboardEventRecord>();
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Null content_type falls back to text/plain, null encrypted reads as false,
                    // and null key_version reads as 0. save_to_history is read without a null
                    // check.
                    result.Add(new ClipboardEventRecord(
                        reader.GetI64(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.IsDBNull(3) ? "text/plain" : reader.GetString(3),
                        reader.GetString(4),
                        reader.IsDBNull(5) ? null : reader.GetString(5),
                        DateTimeOffset.Parse(reader.GetString(6)),
                        reader.IsDBNull(7) ? null : reader.GetString(7),
                        !reader.IsDBNull(8) && reader.GetI64(8) != 0,
                        reader.IsDBNull(9) ? null : reader.GetString(9),
                        reader.IsDBNull(10) ? 0 : reader.GetI32(10),
                        reader.GetI64(11) != 0));
                }

                return result;
            }

    /// <summary>
    /// Empty input returns at once, without opening a connection or building an empty IN list.
    /// </summary>
    internal static async Task<List<ClipboardAppliedRecord>> ListClipboardAppliesAsync(string dbPath, string? userId, IReadOnlyList<long> eventIds)
    {
        if (eventIds.Count == 0)
        {
            return new List<ClipboardAppliedRecord>();
        }

        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                await using var command = connection.CreateCommand();
                // Generates one parameter name per id: ids [42, 7] produce "IN (@event_0,
                // @event_1)" bound to 42 and 7. Only the generated names are interpolated into the
                // SQL.
                var placeholders = eventIds.Select((_, index) => $"@event_{index}").ToArray();
                // The join to clipboard_events limits results to the user's events, even if other
                // ids are passed. Results are ordered newest apply first.
                command.CommandText = $@"SELECT ca.event_id, ca.receiver_platform, ca.receiver_device_id, ca.content_type, ca.applied_at_utc, ca.applied_format
FROM clipboard_applies ca
INNER JOIN clipboard_events ce ON ce.id = ca.event_id
WHERE ce.user_id = @user_id
  AND ca.event_id IN ({string.Join(", ", placeholders)})
ORDER BY ca.applied_at_utc DESC;";
                command.AddParam("@user_id", userId);
                for (var index = 0; index < eventIds.Count; index++)
                {
                    command.AddParam(placeholders[index], eventIds[index]);
                }

                var result = new List<ClipboardAppliedRecord>();
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    result.Add(new ClipboardAppliedRecord(
                        reader.GetI64(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.IsDBNull(3) ? "text/plain" : reader.GetString(3),
                        DateTimeOffset.Parse(reader.GetString(4)),
                        reader.IsDBNull(5) ? null : reader.GetString(5)));
                }

                return result;
            }

    /// <summary>
    /// Groups explicit recipients by event. Events with no recipient rows, which reach every
    /// device, are absent from the result rather than mapped to an empty list.
    /// </summary>
    internal static async Task<Dictionary<long, IReadOnlyList<string>>> ListClipboardRecipientsAsync(string dbPath, string? userId, IReadOnlyList<long> eventIds)
    {
        if (eventIds.Count == 0)
        {
            return new Dictionary<long, IReadOnlyList<string>>();
        }

        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                await using var command = connection.CreateCommand();
                var placeholders = eventIds.Select((_, index) => $"@event_{index}").ToArray();
                command.CommandText = $@"SELECT cer.event_id, cer.device_id
FROM clipboard_event_recipients cer
INNER JOIN clipboard_events ce ON ce.id = cer.event_id
WHERE ce.user_id = @user_id
  AND cer.event_id IN ({string.Join(", ", placeholders)})
ORDER BY cer.event_id DESC, cer.device_id;";
                command.AddParam("@user_id", userId);
                for (var index = 0; index < eventIds.Count; index++)
                {
                    command.AddParam(placeholders[index], eventIds[index]);
                }

                // Rows arrive sorted by event and then device id, so each list ends up in
                // device-id order.
                var recipients = new Dictionary<long, List<string>>();
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var eventId = reader.GetI64(0);
                    if (!recipients.TryGetValue(eventId, out var deviceIds))
                    {
                        deviceIds = new List<string>();
                        recipients[eventId] = deviceIds;
                    }

                    deviceIds.Add(reader.GetString(1));
                }

                // Copies the dictionary only to expose the lists as IReadOnlyList; the list
                // objects themselves are reused.
                return recipients.ToDictionary(
                    entry => entry.Key,
                    entry => (IReadOnlyList<string>)entry.Value);
            }

    /// <summary>
    /// Deletes applies and skips before the event in one transaction. Each subquery repeats the
    /// user filter, so another user's event id removes nothing. Returns true only when exactly one
    /// event row was deleted, and commits in either case.
    /// </summary>
    internal static async Task<bool> DeleteClipboardEventAsync(string dbPath, long eventId, string userId)
    {
        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();

                await using var transaction = await connection.BeginTransactionAsync();

                await using (var deleteApplied = connection.CreateCommand())
                {
                    deleteApplied.Transaction = transaction;
                    deleteApplied.CommandText = @"DELETE FROM clipboard_applies
WHERE event_id IN (
    SELECT id FROM clipboard_events WHERE id = @event_id AND user_id = @user_id
);";
                    deleteApplied.AddParam("@event_id", eventId);
                    deleteApplied.AddParam("@user_id", userId);
                    await deleteApplied.ExecuteNonQueryAsync();
                }

                await using (var deleteSkipped = connection.CreateCommand())
                {
                    deleteSkipped.Transaction = transaction;
                    deleteSkipped.CommandText = @"DELETE FROM clipboard_skips
WHERE event_id IN (
    SELECT id FROM clipboard_events WHERE id = @event_id AND user_id = @user_id
);";
                    deleteSkipped.AddParam("@event_id", eventId);
                    deleteSkipped.AddParam("@user_id", userId);
                    await deleteSkipped.ExecuteNonQueryAsync();
                }

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM clipboard_events WHERE id = @event_id AND user_id = @user_id;";
                command.AddParam("@event_id", eventId);
                command.AddParam("@user_id", userId);

                // When the event is missing or belongs to someone else, the earlier deletes
                // matched nothing as well, so committing here changes nothing.
                var deleted = await command.ExecuteNonQueryAsync();
                var ok = deleted == 1;

                await transaction.CommitAsync();
                return ok;
            }

    /// <summary>
    /// Owns its own connection and transaction around InsertChangeEventAsync. Callers that already
    /// hold a transaction should call InsertChangeEventAsync directly.
    /// </summary>
    internal static async Task AppendChangeEventAsync(string dbPath, FileRecord record, ChangeOperationType operation, string? uploadOperationId, bool pulse = true)
    {
        await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();
                // SQLite: IMMEDIATE takes the writer lock when the transaction is created,
                // before any reads — contending writers serialize at transaction start
                // instead of racing into their first INSERT with SQLITE_BUSY. Postgres
                // MVCC has no equivalent concern.
                var transaction = connection is SqliteConnection sqlite
                    ? sqlite.BeginTransaction(deferred: false)
                    : await connection.BeginTransactionAsync();
                // The finally block disposes the transaction on every path, and an uncommitted one
                // is rolled back, so a failed insert leaves no partial write.
                try
                {
                    await InsertChangeEventAsync(connection, transaction, record, operation, uploadOperationId);
                    await transaction.CommitAsync();
                    if (pulse)
                    {
                        // Pulsed only after commit, so a listener woken by the feed can already
                        // read the new row. Passing pulse false suppresses the notification.
                        FolderChangeFeed.Pulse(record.FolderId);
                    }
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }

    /// <summary>
    /// Writes one change row through the caller's connection and transaction without committing;
    /// the caller decides when it becomes visible.
    /// </summary>
    internal static async Task InsertChangeEventAsync(DbConnection connection, DbTransaction transaction, FileRecord record, ChangeOperationType operation, string? uploadOperationId)
    {
        await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = @"INSERT INTO change_events(
    record_id,
    relative_path,
    version,
    operation,
    is_deleted,
    renamed_to_relative_path,
    content_hash,
    size_bytes,
    upload_operation_id,
    folder_id,
    created_at_utc,
    logical_size_bytes,
    logical_content_hash,
    wire_size_bytes,
    wire_content_hash
)
VALUES (
    @record_id,
    @relative_path,
    @version,
    @operation,
    @is_deleted,
    @renamed_to_relative_path,
    @content_hash,
    @size_bytes,
    @upload_operation_id,
    @folder_id,
    @created_at_utc,
    @logical_size_bytes,
    @logical_content_hash,
    @wire_size_bytes,
    @wire_content_hash
);";
                command.AddParam("@record_id", record.Id);
                command.AddParam("@relative_path", record.RelativePath);
                command.AddParam("@version", record.Version);
                // RenameResolution is stored as "rename_resolution". Every other operation is
                // stored as its lowercased enum name, so a member named Rename would become
                // "rename".
                var operationValue = operation == ChangeOperationType.RenameResolution
                    ? "rename_resolution"
                    : operation.ToString().ToLowerInvariant();
                command.AddParam("@operation", operationValue);
                command.AddParam("@is_deleted", record.IsDeleted ? 1 : 0);
                command.AddParam("@renamed_to_relative_path", (object?)record.RenamedToRelativePath ?? DBNull.Value);
                // A blank or whitespace hash is stored as NULL rather than as an empty string.
                command.AddParam("@content_hash", !string.IsNullOrWhiteSpace(record.ContentHash) ? record.ContentHash : (object)DBNull.Value);
                command.AddParam("@size_bytes", record.Size);
                command.AddParam("@upload_operation_id", (object?)uploadOperationId ?? DBNull.Value);
                command.AddParam("@folder_id", record.FolderId);
                // The row's creation time is the moment of insertion, not a time taken from the
                // file record.
                command.AddParam("@created_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                // The logical and wire size and hash fields are optional, and each missing one is
                // stored as NULL.
                command.AddParam("@logical_size_bytes", (object?)record.LogicalSizeBytes ?? DBNull.Value);
                command.AddParam("@logical_content_hash", (object?)record.LogicalContentHash ?? DBNull.Value);
                command.AddParam("@wire_size_bytes", (object?)record.WireSizeBytes ?? DBNull.Value);
                command.AddParam("@wire_content_hash", (object?)record.WireContentHash ?? DBNull.Value);
                await command.ExecuteNonQueryAsync();
            }
}
