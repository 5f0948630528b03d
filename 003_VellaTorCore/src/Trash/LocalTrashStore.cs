using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace VellaTor.Core.Trash;

/// <summary>
/// A sync folder's local trash: before sync deletes or replaces a file it keeps a copy here, so
/// nothing synced is lost by a delete. Copies live under the folder's
/// <c>.vellator/trash/items/&lt;id&gt;/payload</c>; files the delete path already moved aside
/// (<c>.vellator/trash/retained/&lt;intent&gt;/payload</c>) are indexed where they are. The index
/// is a small SQLite database.
/// </summary>
public sealed class LocalTrashStore
{
    public const string ItemsRoot = ".vellator/trash/items";
    public const string RetainedRoot = ".vellator/trash/retained";
    public const string RetainedIdPrefix = "retained-";

    private readonly string _root;
    private readonly string _connectionString;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private int _schemaReady;

    /// <param name="syncRoot">The sync folder whose trash this is.</param>
    /// <param name="indexPath">The trash index database (for example the agent's <c>trash/index.db</c>).</param>
    public LocalTrashStore(string syncRoot, string indexPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(syncRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexPath);
        _root = Path.GetFullPath(syncRoot);
        var index = Path.GetFullPath(indexPath);
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = index,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    /// <summary>
    /// Copies an object-store object (the synced bytes of <paramref name="relativePath"/>) into the
    /// trash. Returns null when the object is gone.
    /// </summary>
    public Task<LocalTrashItem?> CaptureObjectAsync(
        string objectPath,
        string relativePath,
        string? contentHash,
        int version,
        TrashReason reason,
        string source,
        CancellationToken cancellationToken) =>
        CaptureCopyAsync(objectPath, relativePath, contentHash, version, reason, source, cancellationToken);

    /// <summary>
    /// Copies the file at <paramref name="fullPath"/> into the trash before sync removes it. Returns
    /// null when no complete copy could be made; the caller must then leave the file in place.
    /// </summary>
    public Task<LocalTrashItem?> CaptureFileAsync(
        string fullPath,
        string relativePath,
        int version,
        TrashReason reason,
        string source,
        CancellationToken cancellationToken) =>
        CaptureCopyAsync(fullPath, relativePath, null, version, reason, source, cancellationToken);

    /// <summary>
    /// Indexes a file the delete path already moved to <c>retained/&lt;intentId&gt;/payload</c>.
    /// Indexing the same intent again returns the existing item.
    /// </summary>
    public async Task<LocalTrashItem> IndexRetainedFileAsync(
        string intentId,
        string relativePath,
        int? version,
        DateTimeOffset createdAtUtc,
        CancellationToken cancellationToken,
        TrashReason reason = TrashReason.ExplicitDelete)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(intentId);
        var id = RetainedIdPrefix + intentId;
        if (Get(id) is { } existing) return existing;
        var payload = Path.Combine(_root, RetainedRoot.Replace('/', Path.DirectorySeparatorChar), intentId, "payload");
        if (!File.Exists(payload))
            throw new FileNotFoundException("The retained trash payload is missing.", payload);
        var item = new LocalTrashItem(
            id, relativePath, await HashFileAsync(payload, cancellationToken).ConfigureAwait(false), version, reason,
            "retained", createdAtUtc, payload, new FileInfo(payload).Length);
        await InsertAsync(item, cancellationToken).ConfigureAwait(false);
        return Get(id) ?? item;
    }

    /// <summary>The indexed item with <paramref name="id"/>, or null.</summary>
    public LocalTrashItem? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, relative_path, content_hash, version, reason, source, trashed_at_utc, payload_path, size_bytes\n" +
            "FROM trash_items WHERE id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new LocalTrashItem(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetInt32(3),
            Enum.TryParse<TrashReason>(reader.GetString(4), out var reason) ? reason : TrashReason.ExplicitDelete,
            reader.GetString(5),
            DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.GetString(7),
            reader.GetInt64(8));
    }

    private async Task<LocalTrashItem?> CaptureCopyAsync(
        string sourcePath,
        string relativePath,
        string? contentHash,
        int version,
        TrashReason reason,
        string source,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;

        var id = Guid.NewGuid().ToString("N");
        var directory = Path.Combine(_root, ItemsRoot.Replace('/', Path.DirectorySeparatorChar), id);
        var payload = Path.Combine(directory, "payload");
        try
        {
            Directory.CreateDirectory(directory);
            var partial = payload + ".partial";
            string hash;
            await using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                             81920, useAsync: true))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hasher.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
                hash = Convert.ToHexString(hasher.GetHashAndReset());
            }
            // The copy counts only once it is complete under its final name.
            File.Move(partial, payload);
            var item = new LocalTrashItem(id, relativePath, contentHash ?? hash, version, reason, source,
                DateTimeOffset.UtcNow, payload, new FileInfo(payload).Length);
            await InsertAsync(item, cancellationToken).ConfigureAwait(false);
            return item;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            // No index row without a complete copy, and no orphaned partial copy.
            try { Directory.Delete(directory, recursive: true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                Diagnostics.Telemetry.AddBreadcrumb("local trash could not remove a failed copy: " + cleanup.GetType().Name, "trash");
            }
            return null;
        }
    }

    private async Task InsertAsync(LocalTrashItem item, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = Open();
            await using var command = connection.CreateCommand();
            command.CommandText =
                "INSERT INTO trash_items (id, relative_path, content_hash, version, reason, source, trashed_at_utc, payload_path, size_bytes)\n" +
                "VALUES ($id, $relative_path, $content_hash, $version, $reason, $source, $trashed_at_utc, $payload_path, $size_bytes)\n" +
                "ON CONFLICT(id) DO NOTHING;";
            command.Parameters.AddWithValue("$id", item.Id);
            command.Parameters.AddWithValue("$relative_path", item.RelativePath);
            command.Parameters.AddWithValue("$content_hash", (object?)item.ContentHash ?? DBNull.Value);
            command.Parameters.AddWithValue("$version", (object?)item.Version ?? DBNull.Value);
            command.Parameters.AddWithValue("$reason", item.Reason.ToString());
            command.Parameters.AddWithValue("$source", item.Source);
            command.Parameters.AddWithValue("$trashed_at_utc", item.TrashedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$payload_path", item.PayloadPath);
            command.Parameters.AddWithValue("$size_bytes", item.SizeBytes);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        if (Volatile.Read(ref _schemaReady) == 0)
        {
            using var create = connection.CreateCommand();
            create.CommandText =
                "CREATE TABLE IF NOT EXISTS trash_items (\n" +
                "  id TEXT PRIMARY KEY,\n" +
                "  relative_path TEXT NOT NULL,\n" +
                "  content_hash TEXT NULL,\n" +
                "  version INTEGER NULL,\n" +
                "  reason TEXT NOT NULL,\n" +
                "  source TEXT NOT NULL,\n" +
                "  trashed_at_utc TEXT NOT NULL,\n" +
                "  payload_path TEXT NOT NULL,\n" +
                "  size_bytes INTEGER NOT NULL\n" +
                ");\n" +
                "CREATE INDEX IF NOT EXISTS trash_items_path ON trash_items(relative_path);";
            create.ExecuteNonQuery();
            // Set only after the table exists; a concurrent first open repeats the idempotent DDL.
            Volatile.Write(ref _schemaReady, 1);
        }
        return connection;
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
