using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The durable side of a single-collection send (the cross-platform route): one record a
/// collection (its files, the account generation it was started under, where its output is
/// checked out to, and its state) and the account content a send prepared, kept in the profile
/// folder so a resumed or abandoned submission is told apart from a finished one after the pass
/// that started it ended. A record in a terminal state (released or completed) is never turned
/// back by a later check-in, and a record another account generation holds is left alone.
/// </summary>
internal sealed class CollectionStore
{
    private const string FolderName = "single-collections";
    private const string AccountContentFileName = "account-content.json";

    /// <summary>Released and completed records are dropped once they are this old.</summary>
    private static readonly TimeSpan TerminalRetention = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>One writer at a time: every read-modify-write of a record runs under it.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _root;

    public CollectionStore() : this(LauncherRuntimeOptions.GetVellaTorPath(FolderName)) { }

    internal CollectionStore(string root) { _root = Path.GetFullPath(root); }

    /// <summary>Where a collection's output stands relative to the store.</summary>
    internal enum RecordState
    {
        /// <summary>Held by the store between passes: a retry continues it.</summary>
        CheckedIn,

        /// <summary>Given up: released to its checked-out output; nothing resumes it.</summary>
        Released,

        /// <summary>Every file was sent; the local plaintext references are gone.</summary>
        Completed,
    }

    internal sealed record CollectionRecord(
        string CollectionId,
        long Generation,
        IReadOnlyList<string> Files,
        string ExportRoot,
        RecordState State,
        DateTimeOffset UpdatedUtc);

    private sealed record AccountContentRecord(
        string OwnerHash,
        long Generation,
        byte[]? ContactsBytes,
        byte[]? DisplayNamesBytes,
        DateTimeOffset PreparedUtc);

    /// <summary>
    /// Checks a collection back in after a pass, keeping the state its record already has: a
    /// record released or completed meanwhile stays so, and one another account generation holds
    /// (a sign-out/switch released it and a new account reserved it) is not touched. Otherwise the
    /// record is (re)written as checked in with <paramref name="files"/> under
    /// <paramref name="generation"/>.
    /// </summary>
    public async Task CheckInKeepingStateAsync(
        string collectionId,
        long generation,
        IReadOnlyList<string> files,
        string exportRoot,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionId);
        ArgumentNullException.ThrowIfNull(files);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = Load(collectionId);
            if (existing is not null
                && (existing.State != RecordState.CheckedIn || existing.Generation != generation))
            {
                return;
            }

            Save(new CollectionRecord(
                collectionId,
                generation,
                files.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray(),
                exportRoot ?? string.Empty,
                RecordState.CheckedIn,
                DateTimeOffset.UtcNow));
            PruneTerminalRecords();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Gives a collection up: its record becomes released to <paramref name="exportRoot"/> (the
    /// files it named are kept, so what was handed out stays traceable), and the account content
    /// the send prepared is dropped. A completed record stays completed.
    /// </summary>
    public async Task ReleaseAsync(string collectionId, string exportRoot, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = Load(collectionId);
            if (existing?.State != RecordState.Completed)
            {
                Save(new CollectionRecord(
                    collectionId,
                    existing?.Generation ?? 0,
                    existing?.Files ?? Array.Empty<string>(),
                    exportRoot ?? existing?.ExportRoot ?? string.Empty,
                    RecordState.Released,
                    DateTimeOffset.UtcNow));
            }

            DeleteAccountContent();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A collection was sent in full: its record no longer names the local plaintext paths and is
    /// marked completed, and the account content the send prepared is deleted.
    /// </summary>
    public void ExpirePlaintext(string collectionId, long generation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionId);
        _gate.Wait();
        try
        {
            var existing = Load(collectionId);
            Save(new CollectionRecord(
                collectionId,
                existing?.Generation ?? generation,
                Array.Empty<string>(),
                existing?.ExportRoot ?? string.Empty,
                RecordState.Completed,
                DateTimeOffset.UtcNow));
            DeleteAccountContent();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores the account content a send prepared for its owner as one transaction: both parts are
    /// written to a temporary record, and it replaces the stored one only while
    /// <paramref name="isCurrent"/> still holds, so a sign-out/switch during the write leaves the
    /// new account's slot alone.
    /// </summary>
    public async Task<bool> BeginAccountContentAsync(
        string ownerIdentity,
        long generation,
        byte[]? contactsBytes,
        byte[]? displayNamesBytes,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ownerIdentity);
        ArgumentNullException.ThrowIfNull(isCurrent);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = Path.Combine(_root, AccountContentFileName);
            var temporary = path + ".write.tmp";
            WriteDurably(temporary, new AccountContentRecord(
                Hash(ownerIdentity),
                generation,
                contactsBytes,
                displayNamesBytes,
                DateTimeOffset.UtcNow));
            if (cancellationToken.IsCancellationRequested || !isCurrent())
            {
                File.Delete(temporary);
                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }

            File.Move(temporary, path, overwrite: true);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private string PathFor(string collectionId) => Path.Combine(_root, Hash(collectionId) + ".json");

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private CollectionRecord? Load(string collectionId)
    {
        var path = PathFor(collectionId);
        try
        {
            if (!File.Exists(path)) return null;
            var record = JsonSerializer.Deserialize<CollectionRecord>(File.ReadAllText(path), Json);
            // A record that names another collection (a hash collision or a hand edit) is not this one.
            return record is not null && string.Equals(record.CollectionId, collectionId, StringComparison.Ordinal)
                ? record
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Save(CollectionRecord record)
    {
        var path = PathFor(record.CollectionId);
        var temporary = path + ".write.tmp";
        WriteDurably(temporary, record);
        File.Move(temporary, path, overwrite: true);
    }

    private void WriteDurably<T>(string path, T value)
    {
        Directory.CreateDirectory(_root);
        // Flushed before the rename, so the move never puts a partly written record in place.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, value, Json);
        stream.Flush(true);
    }

    private void DeleteAccountContent()
    {
        var path = Path.Combine(_root, AccountContentFileName);
        if (File.Exists(path)) File.Delete(path);
    }

    private void PruneTerminalRecords()
    {
        if (!Directory.Exists(_root)) return;
        var cutoff = DateTimeOffset.UtcNow - TerminalRetention;
        foreach (var path in Directory.EnumerateFiles(_root, "*.json"))
        {
            if (string.Equals(Path.GetFileName(path), AccountContentFileName, StringComparison.Ordinal)) continue;
            try
            {
                var record = JsonSerializer.Deserialize<CollectionRecord>(File.ReadAllText(path), Json);
                if (record is { State: not RecordState.CheckedIn } && record.UpdatedUtc < cutoff)
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // An unreadable record is left for the next check-in; pruning is housekeeping only.
            }
        }
    }
}
