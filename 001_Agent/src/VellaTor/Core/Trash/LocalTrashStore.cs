/*
 * Keeps recoverable copies of synced files together with an SQLite index of them. A capture
 * streams its source into a new items/<guid> directory while hashing it, then adds an index row;
 * retained payloads are hashed where they lie and indexed under an id built from the intent. All
 * database access goes through one connection serialized by a lock, while copying and hashing run
 * outside that lock. A failed capture removes its directory and returns null instead of throwing.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace VellaTor.Core.Trash;

/// <summary>
/// This device's local trash for a sync folder: before the agent removes or replaces a synced
/// file it keeps a recoverable copy here. Copies live under <c>items/&lt;id&gt;/</c> of the trash
/// root; bytes retained by a guarded delete stay in their <c>retained/&lt;id&gt;/payload</c>
/// workspace and are only indexed. The index is an SQLite database (<c>index.db</c>).
/// </summary>
internal sealed class LocalTrashStore : IDisposable
{
    /// <summary>
    /// Guards the single connection: every query and insert takes this lock, and so does Dispose,
    /// so the connection cannot close in the middle of a command.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _trashRoot;
    private readonly SqliteConnection _connection;

    public LocalTrashStore(string trashRoot)
    {
        _trashRoot = Path.GetFullPath(trashRoot);
        Directory.CreateDirectory(_trashRoot);
        // Pooling is off, so disposing the connection closes the database file itself.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_trashRoot, "index.db"),
            Pooling = false,
        }.ConnectionString);
        _connection.Open();
        using var command = _connection.CreateCommand();
        // Sets WAL journaling and a 5000 ms busy timeout, and creates the table if it is missing,
        // so a new trash root starts with an empty index.
        command.CommandText =
            @"PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;
              CREATE TABLE IF NOT EXISTS trash_items(
                id TEXT PRIMARY KEY,
                relative_path TEXT NOT NULL,
                stored_path TEXT NOT NULL,
                content_hash TEXT NOT NULL,
                size_bytes INTEGER NOT NULL,
                version INTEGER NULL,
                reason TEXT NOT NULL,
                origin TEXT NOT NULL,
                trashed_at_utc TEXT NOT NULL);";
        command.ExecuteNonQuery();
    }

    /// <summary>The indexed item with this id, or null.</summary>
    public LocalTrashItem? Get(string id)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"SELECT id, relative_path, stored_path, content_hash, size_bytes, version, reason, origin, trashed_at_utc
                  FROM trash_items WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            using var reader = command.ExecuteReader();
            // An id with no row returns null.
            if (!reader.Read())
                return null;
            // A reason string that does not parse reads back as LocalDelete, and the timestamp is
            // parsed round-trip from the "O" form that Insert writes.
            return new LocalTrashItem(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.IsDBNull(5) ? null : reader.GetInt32(5),
                Enum.TryParse<TrashReason>(reader.GetString(6), out var reason) ? reason : TrashReason.LocalDelete,
                reader.GetString(7),
                DateTimeOffset.Parse(reader.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind));
        }
    }

    /// <summary>
    /// Copies a cached object (the synced content of <paramref name="relativePath" />) into the
    /// trash. Null when the object is gone or does not hash to <paramref name="contentHash" />.
    /// </summary>
    public Task<LocalTrashItem?> CaptureObjectAsync(
        string objectPath,
        string relativePath,
        string contentHash,
        int version,
        TrashReason reason,
        string origin,
        CancellationToken cancellationToken)
        => CaptureCopyAsync(objectPath, relativePath, contentHash, version, reason, origin, cancellationToken);

    /// <summary>Copies the local file at <paramref name="fullPath" /> into the trash; null when it cannot be read.</summary>
    public Task<LocalTrashItem?> CaptureFileAsync(
        string fullPath,
        string relativePath,
        int version,
        TrashReason reason,
        string origin,
        CancellationToken cancellationToken)
        => CaptureCopyAsync(fullPath, relativePath, null, version, reason, origin, cancellationToken);

    /// <summary>
    /// Indexes bytes a guarded delete already moved into <c>retained/&lt;intentId&gt;/payload</c>.
    /// Indexing is idempotent: an intent indexed before keeps its first entry.
    /// </summary>
    public async Task<LocalTrashItem> IndexRetainedFileAsync(
        string intentId,
        string relativePath,
        int? version,
        DateTimeOffset createdAtUtc,
        CancellationToken cancellationToken,
        TrashReason reason = TrashReason.ExplicitDelete)
    {
        // The id is built from the intent, so repeated calls for one intent find the same row, and
        // an existing row is returned without hashing again.
        var id = "retained-" + intentId;
        if (Get(id) is { } existing)
            return existing;
        var payload = Path.Combine(_trashRoot, "retained", intentId, "payload");
        string hash;
        long size;
        // Opening throws if the payload is missing; this method does not catch I/O errors as the
        // captures do.
        await using (var stream = new FileStream(payload, FileMode.Open, FileAccess.Read,
                         FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            size = stream.Length;
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        }
        var item = new LocalTrashItem(id, relativePath, payload, hash, size, version, reason, "retained-delete", createdAtUtc);
        // INSERT OR IGNORE followed by a fresh read means two calls racing for one intent both
        // return the one stored row.
        Insert(item);
        return Get(id) ?? item;
    }

    public void Dispose()
    {
        lock (_gate)
            _connection.Dispose();
    }

    private async Task<LocalTrashItem?> CaptureCopyAsync(
        string sourcePath,
        string relativePath,
        string? expectedHash,
        int version,
        TrashReason reason,
        string origin,
        CancellationToken cancellationToken)
    {
        // A new GUID for every capture gives each copy its own directory, so two captures of the
        // same path never collide.
        var id = Guid.NewGuid().ToString("N");
        var itemDirectory = Path.Combine(_trashRoot, "items", id);
        var leaf = Path.GetFileName(relativePath.Replace('/', Path.DirectorySeparatorChar));
        var storedPath = Path.Combine(itemDirectory, string.IsNullOrEmpty(leaf) ? "content" : leaf);
        try
        {
            Directory.CreateDirectory(itemDirectory);
            string hash;
            long size;
            // The source is opened with read, write and delete sharing so a file in use can still
            // be copied; CreateNew makes the copy fail if its target path already exists.
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var target = new FileStream(storedPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 81920, FileOptions.Asynchronous))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                size = 0;
                int read;
                // The hash and the size come from the same buffer that is written, so they
                // describe the copy and not a second read of the source.
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    size += read;
                }
                await target.FlushAsync(cancellationToken);
                // The copy is flushed to disk before its index row is inserted, so an indexed copy
                // is already durable.
                target.Flush(flushToDisk: true);
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }
            // A copy that is not the expected content protects nothing, so it is not kept.
            if (expectedHash is not null && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteDirectory(itemDirectory);
                return null;
            }
            var item = new LocalTrashItem(id, relativePath, storedPath, hash, size, version, reason, origin, DateTimeOffset.UtcNow);
            Insert(item);
            return item;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            // An I/O, access or SQLite failure removes the partial directory and returns null;
            // other exceptions, cancellation included, pass through without this cleanup.
            TryDeleteDirectory(itemDirectory);
            return null;
        }
    }

    private void Insert(LocalTrashItem item)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"INSERT OR IGNORE INTO trash_items(id, relative_path, stored_path, content_hash, size_bytes, version, reason, origin, trashed_at_utc)
                  VALUES($id, $path, $stored, $hash, $size, $version, $reason, $origin, $at)";
            command.Parameters.AddWithValue("$id", item.Id);
            command.Parameters.AddWithValue("$path", item.RelativePath);
            command.Parameters.AddWithValue("$stored", item.StoredPath);
            command.Parameters.AddWithValue("$hash", item.ContentHash);
            command.Parameters.AddWithValue("$size", item.SizeBytes);
            // A null version is stored as SQL NULL, which Get reads back as null.
            command.Parameters.AddWithValue("$version", item.Version is { } version ? version : DBNull.Value);
            command.Parameters.AddWithValue("$reason", item.Reason.ToString());
            command.Parameters.AddWithValue("$origin", item.Origin);
            // The round-trip "O" format keeps the offset, so Get parses the exact instant back.
            command.Parameters.AddWithValue("$at", item.TrashedAtUtc.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            // Errors while deleting are swallowed, so cleanup never replaces the result the caller
            // gets.
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
