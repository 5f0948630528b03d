/*
 * Keeps a per-contact clipboard history in one JSON file: metadata rows plus, for accepted items,
 * AES-GCM encrypted content stored as base64 under a hash of the row's binding fields. Reads take
 * the per-path gate and load the file. Writes go through Update, which locks the gate and a
 * sibling .lock file, loads, applies a change function and enforces size limits. Update then
 * replaces the file with an owner-only temp file. Each change function starts from Merge, which
 * prunes expired rows and drops content whose row is gone. Content keys live in the secret store,
 * one per relay, account, device and participant.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed partial class ContactClipboardHistoryStore
{
    /// <summary>
    /// Cap on stored rows across all participants; Merge rejects a change that would exceed it.
    /// </summary>
    private const int MaxRecords = 4096;
    /// <summary>
    /// Limit on the serialized metadata alone, measured in Update without the content map.
    /// </summary>
    private const long MaxMetadataBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Limit on the whole serialized document, content included.
    /// </summary>
    private const long MaxBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Limit on the total base64 characters of stored content, checked in SaveAccepted before
    /// encrypting.
    /// </summary>
    private const long MaxContentCharacters = 24L * 1024 * 1024;
    /// <summary>
    /// Base64 length of a 28-byte nonce-and-tag header plus an 8 MiB payload: 4 * (8388638 / 3) = 4
    /// * 2796212 = 11184848 characters.
    /// </summary>
    private const int MaxEncodedContent = 4 * ((28 + 8 * 1024 * 1024 + 2) / 3);
    /// <summary>
    /// One lock object per history file in the process; keys are ignore-case on Windows and macOS,
    /// so differently cased paths to the same file share a gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
    private readonly string _path;
    private readonly string? _legacyPath;
    private readonly object _gate;
    private readonly IContactSecretStore _secrets;
    private readonly HashSet<string> _reportedWriteRefusals = new(StringComparer.Ordinal);

    public ContactClipboardHistoryStore(string? path = null, IContactSecretStore? secrets = null)
    {
        // The path is made absolute and the macOS root alias normalized, so the Gates key matches
        // for every spelling of the same file.
        _path = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(path ?? Path.Combine(
            LauncherRuntimeOptions.GetVellaTorPath(), "contact-security-v2", "clipboard-history-v2.json")));
        // Set only when the default location is used; a caller-supplied path gets no legacy file.
        _legacyPath = path == null ? LauncherRuntimeOptions.GetVellaTorPath("contact-clipboard-history.json") : null;
        _gate = Gates.GetOrAdd(_path, _ => new object());
        _secrets = secrets ?? ContactSecretStore.Create();
    }

    /// <summary>
    /// Returns the caller's retained rows, each flagged with whether its encrypted content is
    /// present, alongside the file's availability.
    /// </summary>
    public ContactClipboardHistoryLoad Read(
        TransferOperationContext context,
        Guid participant,
        long nowUnixMs)
    {
        lock (_gate)
        {
            var all = Load();
            var rows = all.Items.Where(row => row.OwnedBy(context, participant) &&
                ContactClipboardLifecyclePolicy.Retained(row.CreatedAtUnixMs, nowUnixMs)).Select(row =>
                row with { HasLocalContent = all.Contents.ContainsKey(ContentId(row)) }).ToArray();
            return new ContactClipboardHistoryLoad(all.Available, rows);
        }
    }

    public bool Upsert(
        TransferOperationContext context,
        Guid participant,
        IEnumerable<ContactClipboardHistoryRecord> observations,
        long nowUnixMs,
        CancellationToken cancellationToken)
    {
        // Merge rejects the whole batch if any observation is invalid or foreign, so nothing is
        // written in that case.
        return Update(all => Merge(context, participant, observations, nowUnixMs, all), cancellationToken);
    }

    public bool SaveAccepted(
        TransferOperationContext context,
        Guid participant,
        ContactClipboardHistoryRecord record,
        ClipboardBundle bundle,
        long nowUnixMs,
        CancellationToken cancellationToken)
    {
        // Checked before taking the lock: only the current account generation and the two accepted
        // statuses may carry content.
        if (!record.OwnedBy(context, participant) ||
            record.Generation != context.AccountGeneration ||
            record.Status is not "copied" and not "unconfirmed")
            return RefuseWrite("record-rejected");
        return Update(all =>
        {
            // Runs inside the gate, so a bundle cleared while waiting for the lock is caught here.
            bundle.ThrowIfCleared();
            if (ContactClipboardEnvelope.FormatOf(bundle) != record.Format ||
                bundle.CanonicalSizeBytes != checked((long)record.Size)) return null;
            var merged = Merge(context, participant, [record], nowUnixMs, all);
            // The record may have been dropped as expired during Merge; content for a row that
            // will not be kept is refused.
            if (merged == null || !merged.Items.Any(row => ContentId(row) == ContentId(record)))
                return null;
            var id = ContentId(record);
            // Content already stored under this id is kept as is rather than re-encrypted.
            if (merged.Contents!.ContainsKey(id)) return merged;
            // Estimated base64 length of header plus payload, assuming the serialized bundle is
            // CanonicalSizeBytes long; for 100 bytes, 4 * ((28 + 100 + 2) / 3) = 4 * 43 = 172.
            var encoded = checked(4L * ((28L + bundle.CanonicalSizeBytes + 2L) / 3L));
            if (merged.Contents.Values.Sum(value => (long)value.Length) + encoded > MaxContentCharacters)
                return null;
            // May create the participant's key; null means no usable key, which rejects the
            // change.
            var key = ReadKey(record, true, all);
            if (key == null) return null;
            byte[]? plaintext = null;
            try
            {
                plaintext = bundle.Serialize();
                // Layout: 12-byte nonce, 16-byte tag, then ciphertext. ReadContent splits the
                // bytes the same way.
                var output = new byte[checked(28 + plaintext.Length)];
                RandomNumberGenerator.Fill(output.AsSpan(0, 12));
                using var aes = new AesGcm(key, 16);
                // The binding fields are passed as associated data, so content moved to another
                // row's id fails tag verification on decrypt.
                aes.Encrypt(output.AsSpan(0, 12), plaintext, output.AsSpan(28), output.AsSpan(12, 16),
                    ContentBinding(record));
                merged.Contents[id] = Convert.ToBase64String(output);
                return merged;
            }
            finally
            {
                // The key and plaintext copies are wiped whether encryption succeeds or throws.
                CryptographicOperations.ZeroMemory(key);
                if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
            }
        }, cancellationToken);
    }

    public ClipboardBundle? ReadContent(
        TransferOperationContext context,
        Guid participant,
        ContactClipboardHistoryRecord record,
        long nowUnixMs)
    {
        lock (_gate)
        {
            byte[]? key = null;
            byte[]? plaintext = null;
            try
            {
                // Ownership, validity and retention are checked before touching the file, so
                // foreign or expired records never read content.
                if (!record.OwnedBy(context, participant) || !Valid(record) ||
                    !ContactClipboardLifecyclePolicy.Retained(record.CreatedAtUnixMs, nowUnixMs)) return null;
                var all = Load();
                var id = ContentId(record);
                // The record must still be stored for this owner, not just match an id in the
                // content map.
                if (!all.Available || !all.Items.Any(row => row.OwnedBy(context, participant) && ContentId(row) == id) ||
                    !all.Contents.TryGetValue(id, out var encoded))
                    return null;
                key = ReadKey(record, false, all);
                if (key == null) return null;
                var encrypted = Convert.FromBase64String(encoded);
                // Anything shorter than the nonce-and-tag header cannot be valid ciphertext.
                if (encrypted.Length < 28) return null;
                plaintext = new byte[encrypted.Length - 28];
                using var aes = new AesGcm(key, 16);
                // A wrong key, altered bytes or mismatched binding fields make Decrypt throw
                // CryptographicException, which the catch below turns into null.
                aes.Decrypt(encrypted.AsSpan(0, 12), encrypted.AsSpan(28), encrypted.AsSpan(12, 16),
                    plaintext, ContentBinding(record));
                var bundle = ClipboardBundle.Decode(plaintext);
                if (ContactClipboardEnvelope.FormatOf(bundle) != record.Format ||
                    bundle.CanonicalSizeBytes != checked((long)record.Size))
                {
                    // A decoded bundle that disagrees with the record's format or size is disposed
                    // here because the caller never receives it.
                    bundle.Dispose();
                    return null;
                }
                return bundle;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                JsonException or InvalidDataException or CryptographicException or FormatException or
                ArgumentException)
            {
                return null;
            }
            finally
            {
                // Runs on every exit, so the decrypted buffer is cleared even after a successful
                // decode.
                if (key != null) CryptographicOperations.ZeroMemory(key);
                if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    public bool DeleteContent(
        TransferOperationContext context,
        Guid participant,
        ContactClipboardHistoryRecord record,
        long nowUnixMs,
        CancellationToken cancellationToken)
    {
        return Update(all =>
        {
            // Removes only the encrypted content; the metadata row stays, so Read then reports
            // HasLocalContent false.
            if (!record.OwnedBy(context, participant) || !Valid(record)) return null;
            var id = ContentId(record);
            if (!all.Items.Any(row => row.OwnedBy(context, participant) && ContentId(row) == id)) return null;
            // An empty merge still prunes expired rows and their content before this removal.
            var merged = Merge(context, participant, [], nowUnixMs, all);
            merged!.Contents!.Remove(id);
            return merged;
        }, cancellationToken);
    }

    private static Document? Merge(
        TransferOperationContext context,
        Guid participant,
        IEnumerable<ContactClipboardHistoryRecord> observations,
        long nowUnixMs,
        Loaded all)
    {
        // Expiry is applied to every participant's rows, not only the caller's.
        var merged = all.Items.Where(row => ContactClipboardLifecyclePolicy.Retained(row.CreatedAtUnixMs, nowUnixMs))
            .ToList();
        foreach (var row in observations)
        {
            // One bad observation rejects the whole batch instead of being skipped.
            if (!Valid(row) || !row.OwnedBy(context, participant)) return null;
            // Expired observations are ignored silently, unlike invalid ones.
            if (!ContactClipboardLifecyclePolicy.Retained(row.CreatedAtUnixMs, nowUnixMs)) continue;
            var index = merged.FindIndex(old => old.OwnedBy(context, participant) && old.OfferId == row.OfferId);
            if (index < 0) merged.Add(row);
            else
            {
                var old = merged[index];
                // An offer id may not be rebound to different content; that would orphan or
                // mismatch stored ciphertext.
                if (ContentId(old) != ContentId(row)) return null;
                // The higher revision wins, with ties going to the new row; ArchivedOnce is
                // sticky. Old revision 3 archived against new revision 4 not archived keeps the
                // new row with ArchivedOnce true.
                merged[index] = row.Revision >= old.Revision
                    ? row with { ArchivedOnce = old.ArchivedOnce || row.ArchivedOnce }
                    : old with { ArchivedOnce = old.ArchivedOnce || row.ArchivedOnce };
            }
        }
        if (merged.Count > MaxRecords) return null;
        // Content survives only if some kept row still hashes to its key, so expired or replaced
        // rows take their ciphertext with them.
        var retained = merged.Select(ContentId).ToHashSet(StringComparer.Ordinal);
        return new Document(2, merged, all.Contents.Where(pair => retained.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal));
    }

    private bool Update(
        Func<Loaded, Document?> change,
        CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            try
            {
                // Cancellation propagates as OperationCanceledException, which the catch below
                // does not handle.
                cancellationToken.ThrowIfCancellationRequested();
                if (!OwnerOnlyFileContactSecretStore.TryPrepareDirectory(Path.GetDirectoryName(_path)))
                    return RefuseWrite("directory-unavailable");
                // Both the history file and the lock file are checked, so a write never goes
                // through a symbolic link or junction.
                RejectLink(_path);
                RejectLink(_path + ".lock");
                // Holding the lock file open with FileShare.None keeps other processes out for the
                // whole load-change-write cycle; a conflicting open throws IOException and becomes
                // a refusal.
                using var lockStream = new FileStream(_path + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                var all = Load();
                if (!all.Available) return RefuseWrite("history-unavailable");
                var merged = change(all);
                if (merged == null) return RefuseWrite("change-rejected");
                // Measuring a copy without Contents bounds the metadata separately from the
                // content.
                if (JsonSerializer.SerializeToUtf8Bytes(new Document(1, merged.Items)).LongLength > MaxMetadataBytes)
                    return RefuseWrite("metadata-limit");
                var raw = JsonSerializer.SerializeToUtf8Bytes(merged);
                if (raw.LongLength > MaxBytes) return RefuseWrite("content-limit");
                // A unique name plus CreateNew keeps concurrent or leftover temp files from being
                // reused.
                var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // Owner-only permissions are set before any bytes are written.
                        if (!OperatingSystem.IsWindows())
                            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                        stream.Write(raw);
                        // Flushing to disk before the move keeps the renamed file from appearing
                        // with unwritten data.
                        stream.Flush(true);
                    }
                    // A cancellation here still leaves the old file intact; the finally block
                    // removes the temp file.
                    cancellationToken.ThrowIfCancellationRequested();
                    File.Move(temp, _path, true);
                    return true;
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
                InvalidDataException or CryptographicException or FormatException or ArgumentException or
                ObjectDisposedException)
            {
                return RefuseWrite(ex.GetType().Name);
            }
        }
    }

    private bool RefuseWrite(string cause)
    {
        // The lock is reentrant, so calls from inside Update are fine; each cause is reported once
        // per store instance.
        lock (_gate)
            if (_reportedWriteRefusals.Add(cause))
                Telemetry.CaptureNotice("contact clipboard history write refused", "contact-clipboard-history",
                    "contact-clipboard-history-write-refused", cause);
        return false;
    }

    /// <summary>
    /// The same bytes serve as AES-GCM associated data and as the ContentId hash input. Changing
    /// any field or the label makes existing content unreadable and changes its id. Account is
    /// lowercased so case variants bind alike.
    /// </summary>
    private static byte[] ContentBinding(ContactClipboardHistoryRecord row) =>
        JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            "contact-history-content-v2", row.Relay, row.Account.ToLowerInvariant(), row.Device,
            row.Participant, row.OfferId, row.Digest, row.CreatedAtUnixMs, row.Format, row.Size
        });
    private static string ContentId(ContactClipboardHistoryRecord row) => Convert.ToHexString(
        SHA256.HashData(ContentBinding(row)));
    /// <summary>
    /// The key is shared by all offers of one relay, account, device and participant, so the slot
    /// leaves out offer, digest and time.
    /// </summary>
    private static string KeySlot(ContactClipboardHistoryRecord row) => "contact-history.key." +
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new object[]
        { row.Relay, row.Account.ToLowerInvariant(), row.Device, row.Participant })));

    private byte[]? ReadKey(ContactClipboardHistoryRecord row, bool create, Loaded all)
    {
        var slot = KeySlot(row);
        var read = _secrets.Read(slot);
        if (read.Status == ContactSecretReadStatus.Missing && create)
        {
            // A new key would leave content already stored under this slot undecryptable, so
            // creation is refused while such content exists.
            if (all.Items.Any(old => KeySlot(old) == slot && all.Contents.ContainsKey(ContentId(old))))
                return null;
            var generated = RandomNumberGenerator.GetBytes(32);
            try
            {
                if (!_secrets.Write(slot, Convert.ToBase64String(generated))) return null;
                // Reading back confirms the store really persisted the generated key before it is
                // used.
                read = _secrets.Read(slot);
                if (read.Status != ContactSecretReadStatus.Found ||
                    read.Value != Convert.ToBase64String(generated)) return null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(generated);
            }
        }
        if (read.Status != ContactSecretReadStatus.Found) return null;
        var key = Convert.FromBase64String(read.Value ?? string.Empty);
        // Only a 32-byte value is accepted as an AES-256 key; anything else is wiped and refused.
        if (key.Length == 32) return key;
        CryptographicOperations.ZeroMemory(key);
        return null;
    }

    /// <summary>
    /// Throws only for an existing reparse point; Update catches the InvalidDataException and
    /// refuses the write.
    /// </summary>
    private static void RejectLink(string path)
    {
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Clipboard history path is not a regular file.");
    }

    /// <summary>
    /// Contents is optional so the metadata-only copy in Update serializes without it.
    /// </summary>
    private sealed record Document(
        int Version,
        List<ContactClipboardHistoryRecord> Items,
        Dictionary<string, string>? Contents = null);

    /// <summary>
    /// Available is false when the stored history could not be used; Update refuses to write in
    /// that case.
    /// </summary>
    private sealed record Loaded(
        bool Available,
        List<ContactClipboardHistoryRecord> Items,
        Dictionary<string, string> Contents);
}
