using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The durable "what did this device already receive" journal (<c>received-transfers.json</c>).
///
/// Writes go to a temp file and then a durable same-volume rename, under a per-path write lock, and
/// <b>every mutation (and every read) re-reads the file first</b>, so several processes can share this one file and a
/// status flip or an appended receipt is never lost to a stale in-memory copy. Read failure blocks writes (never
/// clobber what it could not parse); invalid JSON is first moved to a unique <c>.corrupt</c> path.
/// </summary>
public sealed class ReceivedTransferStore
{
    /// <summary>The launcher's home journal (<c>VELLATOR_HOME</c>-aware).</summary>
    public ReceivedTransferStore()
        : this(LauncherRuntimeOptions.GetVellaTorPath("received-transfers.json")) { }

    /// <summary>Explicit path — for example a journal in another home.</summary>
    public ReceivedTransferStore(string path)
    {
        _path = Path.GetFullPath(path);
        // One shared lock object per full path, so different store instances for the same file
        // exclude each other inside this process. The cross-process lease covers other processes.
        _gate = PathGates.GetOrAdd(_path, _ => new object());
        var loaded = LoadFrom(_path);
        _items = ApplyAliases(loaded.Items);
        _persistenceBlocked = loaded.Blocked;
    }

    // One write gate per journal PATH, shared across instances and threads (stores are constructed freely). If
    // GetOrAdd races on a brand-new path, both callers get the same instance — GetOrAdd returns the winner.
    private static readonly ConcurrentDictionary<string, object> PathGates = new(
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private readonly string _path;
    private readonly object _gate;

    private IReadOnlyDictionary<string, string> _aliases = new Dictionary<string, string>();
    private List<ReceivedTransferRecord> _items;
    private bool _persistenceBlocked;
    private bool _aliasedOnLoad;

    private static readonly System.Text.Json.JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly System.Text.Json.JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private List<ReceivedTransferRecord> ApplyAliases(List<ReceivedTransferRecord> items)
    {
        _aliases = AccountLocalStoreCustody.ReadOwnerAliases(Path.GetDirectoryName(_path));
        var aliased = items.Select(Aliased).ToList();
        // SequenceEqual compares records by value, so this is true only when at least one owner
        // was actually rewritten. RelabelOwner relies on this to persist alias changes.
        _aliasedOnLoad = !aliased.SequenceEqual(items);
        return aliased;
    }

    private ReceivedTransferRecord Aliased(ReceivedTransferRecord record)
    {
        var current = AccountLocalStoreCustody.ResolveOwnerAlias(_aliases, record.OwnerAccountId);
        return current == null ? record : record with { OwnerAccountId = current };
    }

    private TransferOperationContext Aliased(TransferOperationContext context)
    {
        // Aliases are re-read on every scoped call, outside the gate, so a context always resolves
        // against the current alias file and never against the set cached at construction.
        _aliases = AccountLocalStoreCustody.ReadOwnerAliases(Path.GetDirectoryName(_path));
        var current = AccountLocalStoreCustody.ResolveOwnerAlias(_aliases, context.AccountId);
        if (current == null) return context;
        // This mutates the caller's context object in place as well as returning it.
        context = context with { AccountId = current };
        return context;
    }

    public IReadOnlyList<ReceivedTransferRecord> All()
    {
        lock (_gate) { Refresh(); return _items.ToList(); }
    }

    internal IReadOnlyList<ReceivedTransferRecord> ForOwner(TransferOperationContext context)
    {
        context = Aliased(context);
        lock (_gate) { Refresh(); return _items.Where(x => context.Owns(x.OwnerAccountId, x.RelayBaseUrl, x.OwnerDeviceId, x.OwnerGeneration)).ToList(); }
    }

    /// <summary>Legacy rows have no owner/base/device tuple. They are never promoted to a recipient identity.</summary>
    public IReadOnlyList<ReceivedTransferRecord> Unattributed()
    {
        // Rows without a complete owner scope are returned only here; they never pass any Owns
        // check.
        lock (_gate) { Refresh(); return _items.Where(x => !x.HasCompleteOwnerScope).ToList(); }
    }

    /// <summary>Whether the journal already holds a receipt for this share id. This is an id lookup, not an owner-scoped
    /// one.</summary>
    public bool Contains(string id)
    {
        lock (_gate) { Refresh(); return _items.Any(x => string.Equals(x.Id, id, StringComparison.Ordinal)); }
    }

    internal bool Contains(string id, TransferOperationContext context)
    {
        context = Aliased(context);
        lock (_gate) { Refresh(); return _items.Any(x => string.Equals(x.Id, id, StringComparison.Ordinal) && context.Owns(x.OwnerAccountId, x.RelayBaseUrl, x.OwnerDeviceId, x.OwnerGeneration)); }
    }

    /// <summary>
    /// Record that something was received. Idempotent: recording an id already in the journal is a no-op (and still
    /// returns <c>true</c>) — a re-read of a row we crashed mid-save on must not double-up.
    /// </summary>
    public bool Add(ReceivedTransferRecord record)
    {
        lock (_gate)
        {
            // The cross-process lease is taken inside the in-process gate and before Refresh, so
            // the reload, the change and the save happen as one step for every process. Failing to
            // get the lease means nothing was changed.
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null)
                return false;
            Refresh();
            // A duplicate id returns true whether or not the earlier save reached disk, and no new
            // save is attempted.
            if (_items.Any(x => string.Equals(x.Id, record.Id, StringComparison.Ordinal))) return true;
            _items.Insert(0, record); // newest first
            return TrySave();
        }
    }

    internal bool Add(ReceivedTransferRecord record, TransferOperationContext context)
    {
        context = Aliased(context);
        record = Aliased(record);
        // The owner fields must match the context exactly. The looser Owns check is used only
        // against rows already stored.
        if (!context.OwnsExact(record.OwnerAccountId, record.RelayBaseUrl, record.OwnerDeviceId, record.OwnerGeneration)) return false;
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var existing = _items.FirstOrDefault(x => string.Equals(x.Id, record.Id, StringComparison.Ordinal));
            // A same id recorded by ANOTHER account is refused, not merged.
            if (existing is not null) return context.Owns(existing.OwnerAccountId, existing.RelayBaseUrl, existing.OwnerDeviceId, existing.OwnerGeneration);
            _items.Insert(0, record);
            return TrySave();
        }
    }

    internal ReceivedTransferRecord? Find(string id, TransferOperationContext context)
        => ForOwner(context).FirstOrDefault(record => string.Equals(record.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Per-batch journals sit beside the main file under this prefix, which keeps them on the same
    /// volume.
    /// </summary>
    internal string BatchJournalRoot => _path + ".batches-v1";

    internal System.IDisposable TryAcquireBatchLease(string batchId)
        => ReceivedTransferLease.TryAcquire(_path, "batch:" + batchId);

    internal bool PrepareMaterialization(ReceivedTransferRecord prepared, TransferOperationContext context)
    {
        context = Aliased(context);
        prepared = Aliased(prepared);
        if (!context.OwnsExact(prepared.OwnerAccountId, prepared.RelayBaseUrl, prepared.OwnerDeviceId, prepared.OwnerGeneration) || !ReceivedTransferMaterialization.HasIdentity(prepared)) return false;
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var existingIndex = _items.FindIndex(record => record.Id == prepared.Id);
            if (existingIndex >= 0)
            {
                var existing = _items[existingIndex];
                if (!context.Owns(existing.OwnerAccountId, existing.RelayBaseUrl, existing.OwnerDeviceId, existing.OwnerGeneration) || !ReceivedTransferMaterialization.CanBind(existing, prepared)) return false;
                // Rebinding keeps the state the journal has already earned. An ack state other
                // than None, an existing note, the original SavedAtUtc and the local-copy flags
                // all survive. A null Materialized is stored as false, so a rebind alone never
                // marks a receipt materialized.
                _items[existingIndex] = prepared with
                {
                    Ack = existing.Ack == ReceivedTransferAckState.None ? prepared.Ack : existing.Ack,
                    NoteText = existing.NoteText ?? prepared.NoteText,
                    SavedAtUtc = existing.SavedAtUtc,
                    Materialized = existing.Materialized ?? false,
                    LocalCopyChanged = existing.LocalCopyChanged,
                    LocalCopyChangeAnnounced = existing.LocalCopyChangeAnnounced
                };
            }
            else
            {
                // A new row always starts unmaterialized; only MarkMaterialized can set it true.
                _items.Insert(0, prepared with { Materialized = false });
            }
            return TrySave();
        }
    }

    internal bool MarkMaterialized(ReceivedTransferRecord verified, TransferOperationContext context)
    {
        context = Aliased(context);
        verified = Aliased(verified);
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var index = _items.FindIndex(record => record.Id == verified.Id);
            if (index < 0) return false;
            var existing = _items[index];
            if (!context.Owns(existing.OwnerAccountId, existing.RelayBaseUrl, existing.OwnerDeviceId, existing.OwnerGeneration)
                || !ReceivedTransferMaterialization.HasIdentity(existing)
                || !ReceivedTransferMaterialization.CanBind(existing, verified))
                return false;
            // Verifying the local copy again clears both change flags, so a later edit is detected
            // and announced afresh.
            _items[index] = existing with { Materialized = true, LocalCopyChanged = false, LocalCopyChangeAnnounced = false };
            return TrySave();
        }
    }

    internal bool MarkLocalCopyChanged(string id, TransferOperationContext context)
    {
        context = Aliased(context);
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var index = _items.FindIndex(record => record.Id == id && context.Owns(record.OwnerAccountId, record.RelayBaseUrl, record.OwnerDeviceId, record.OwnerGeneration));
            // A copy already flagged as changed returns false, so only the first detection saves
            // anything and resets the announcement.
            if (index < 0 || _items[index].LocalCopyChanged) return false;
            _items[index] = _items[index] with { LocalCopyChanged = true, LocalCopyChangeAnnounced = false };
            return TrySave();
        }
    }

    internal bool MarkLocalCopyChangeAnnounced(string id, TransferOperationContext context)
    {
        context = Aliased(context);
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var index = _items.FindIndex(record => record.Id == id && context.Owns(record.OwnerAccountId, record.RelayBaseUrl, record.OwnerDeviceId, record.OwnerGeneration));
            // An announcement is only valid for a copy already flagged as changed. Repeating it is
            // a successful no-op.
            if (index < 0 || !_items[index].LocalCopyChanged) return false;
            if (_items[index].LocalCopyChangeAnnounced) return true;
            _items[index] = _items[index] with { LocalCopyChangeAnnounced = true };
            return TrySave();
        }
    }

    /// <summary>
    /// Mark that the relay has confirmed this id is fully ack'd. A no-op when already confirmed.
    /// </summary>
    public bool MarkAckConfirmed(string id)
        => MarkAckConfirmedCore(id, null);

    internal bool MarkAckConfirmed(string id, TransferOperationContext context)
        => MarkAckConfirmedCore(id, Aliased(context));

    private bool MarkAckConfirmedCore(string id, TransferOperationContext? context)
    {
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var index = _items.FindIndex(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            if (index < 0) return false;
            // The unscoped public overloads pass a null context and skip the ownership check, so
            // they affect whichever account owns the id.
            if (context is { } scoped && !scoped.Owns(_items[index].OwnerAccountId, _items[index].RelayBaseUrl, _items[index].OwnerDeviceId, _items[index].OwnerGeneration)) return false;
            if (_items[index].Ack == ReceivedTransferAckState.Confirmed) return true;

            _items[index] = _items[index] with { Ack = ReceivedTransferAckState.Confirmed };
            return TrySave();
        }
    }

    public bool MarkAckUnconfirmable(string id)
        => MarkAckUnconfirmableCore(id, null);

    internal bool MarkAckUnconfirmable(string id, TransferOperationContext context)
        => MarkAckUnconfirmableCore(id, Aliased(context));

    private bool MarkAckUnconfirmableCore(string id, TransferOperationContext? context)
    {
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            var index = _items.FindIndex(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            if (index < 0) return false;
            if (context is { } scoped && !scoped.Owns(_items[index].OwnerAccountId, _items[index].RelayBaseUrl, _items[index].OwnerDeviceId, _items[index].OwnerGeneration)) return false;
            // Unconfirmable never downgrades Confirmed, and repeating it is a no-op that still
            // succeeds.
            if (_items[index].Ack is ReceivedTransferAckState.Confirmed or ReceivedTransferAckState.Unconfirmable)
                return true;

            _items[index] = _items[index] with { Ack = ReceivedTransferAckState.Unconfirmable };
            return TrySave();
        }
    }

    /// <summary>Receipts whose confirm-ack is still pending.</summary>
    internal IReadOnlyList<ReceivedTransferRecord> PendingAcks(TransferOperationContext context)
    {
        context = Aliased(context);
        lock (_gate)
        {
            Refresh();
            return _items.Where(x => x.Ack == ReceivedTransferAckState.Pending && context.Owns(x.OwnerAccountId, x.RelayBaseUrl, x.OwnerDeviceId, x.OwnerGeneration)).ToList();
        }
    }

    internal ReceivedTransferRecord? PendingAck(string id, TransferOperationContext context)
    {
        context = Aliased(context);
        lock (_gate)
        {
            Refresh();
            return _items.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal)
                && x.Ack == ReceivedTransferAckState.Pending
                && context.Owns(x.OwnerAccountId, x.RelayBaseUrl, x.OwnerDeviceId, x.OwnerGeneration));
        }
    }

    internal bool RelabelOwner(string fromAccountId, string toAccountId)
    {
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            // A load that rewrote owners through aliases also forces a save, so that alias
            // resolution gets persisted even when no row matches fromAccountId.
            var saveRequired = _aliasedOnLoad;
            for (var i = 0; i < _items.Count; i++)
            {
                // The stored owner is trimmed before the ordinal comparison, but fromAccountId is
                // not, so the caller must pass an already-trimmed id.
                if (!string.Equals(_items[i].OwnerAccountId?.Trim(), fromAccountId, StringComparison.Ordinal)) continue;
                _items[i] = _items[i] with { OwnerAccountId = toAccountId };
                saveRequired = true;
            }
            // When nothing changed, the method reports success without touching the file.
            return !saveRequired || TrySave();
        }
    }

    // Merges another on-disk journal in. Rows whose id already exists but whose receipt differs are reported as
    // overlap; the active row wins.
    internal bool? MergeFrom(string otherPath, out bool overlap)
        => MergeFrom(otherPath, out overlap, out _);

    internal bool? MergeFrom(string otherPath, out bool overlap, out IReadOnlySet<string> conflictIds)
    {
        overlap = false;
        var conflicts = new HashSet<string>(StringComparer.Ordinal);
        conflictIds = conflicts;
        lock (_gate)
        {
            using var lease = ReceivedTransferLease.TryAcquire(_path, "journal");
            if (lease is null) return false;
            Refresh();
            // Merging is refused while the active journal is unreadable, because the result could
            // not be saved anyway.
            if (_persistenceBlocked) return false;
            List<ReceivedTransferRecord> other;
            try
            {
                // A malformed/locked source is not an absence/success.
                var json = File.ReadAllText(otherPath);
                // A blank source file is treated as an empty journal. Invalid JSON returns null,
                // which lets the caller tell a corrupt source apart from a locked one, reported as
                // false.
                if (string.IsNullOrWhiteSpace(json)) other = new();
                else if (!TryDeserialize(json, out other)) return null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            var existing = new HashSet<string>(_items.Select(x => x.Id), StringComparer.Ordinal);
            var added = new List<ReceivedTransferRecord>();
            foreach (var row in other)
            {
                // HashSet.Add returns false for ids already present, including duplicates within
                // the incoming file, so only the first row with each new id is added.
                if (existing.Add(row.Id)) added.Add(row);
                else if (!_items.Any(x => string.Equals(x.Id, row.Id, StringComparison.Ordinal)
                    && SameReceipt(x, Aliased(row)))) { overlap = true; conflicts.Add(row.Id); } // id replay: active row wins
            }
            // With nothing new, the journal is left untouched, even when overlaps were reported.
            if (added.Count == 0) return true;
            // Rows merge in newest-first order by SavedAtUtc. Rows whose timestamp is missing or
            // unparseable sort last as MinValue. For example "2024-05-01T10:00:00Z" sorts ahead of
            // a row with a null timestamp.
            _items = _items.Concat(added)
                .OrderByDescending(x => DateTimeOffset.TryParse(x.SavedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTimeOffset.MinValue)
                .ToList();
            return TrySave();
        }
    }

    internal static bool SameReceipt(ReceivedTransferRecord a, ReceivedTransferRecord b)
        => ReceivedTransferMaterialization.CanBind(a, b) || ReceivedTransferMaterialization.CanBind(b, a);

    // MUST stay inside the write gate: reload-then-mutate has to be one atomic step against a concurrent writer.
    private void Refresh() { var r = LoadFrom(_path); _items = ApplyAliases(r.Items); _persistenceBlocked = r.Blocked; }

    private bool TrySave()
    {
        // Writes are blocked while the last load could not read or quarantine the file, so
        // unreadable content is never overwritten with the in-memory list.
        if (_persistenceBlocked)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "persist received-transfers.json", "write blocked by unreadable journal");
            return false;
        }
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // The directory is created durably first, so the renamed journal's directory entry
            // survives a power cut.
            if (!string.IsNullOrWhiteSpace(dir)) NativeReceiveDurability.EnsureDirectoryDurably(dir);
            AtomicWriteAllText(_path, Serialize(_items));
            return true;
        }
        catch (Exception e)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "persist received-transfers.json", "write failed", e);
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                "The received-transfer journal could not be written, so delivery receipts cannot be tracked durably; the relay is not being acked for this transfer and its copy is left in place.", e);
            return false;
        }
    }

    // Write a sibling temp file first, then move it over the real file. A crash or power cut mid-write can then leave
    // a stray temp file at worst — never a half-written journal. On *any* failure before the durable move completes,
    // the temp never becomes the readable journal; cleanup is best effort.
    // Do not use WriteAllText: it truncates the journal in place and may leave an empty journal.
    private static void AtomicWriteAllText(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        var temp = Path.Combine(dir, Path.GetFileName(path) + ".write.tmp");
        var hardened = false;
        try
        {
            // A symlinked temp could make rename replace another file. Fail first.
            var linkInfo = new FileInfo(temp);
            // The temp path is checked before being opened, because FileMode.Create on a link
            // would write through to the link's target.
            if (linkInfo.LinkTarget is not null)
                throw new IOException("Receipt journal temporary path is a symbolic link.");
            // FileShare.None keeps other writers out of the temp file while it is being filled.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Set only once this process has created or opened the temp file, so cleanup never
                // deletes a temp file it could not open.
                hardened = true;
                using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), bufferSize: -1, leaveOpen: true))
                {
                    writer.Write(content);
                    writer.Flush();
                    // Flushing to disk before the rename ensures the renamed file holds the full
                    // content, not just buffered data.
                    stream.Flush(flushToDisk: true);
                }
            }
            // Any exception before or during the move leaves the previous journal as it was; the
            // catch below rethrows after cleanup.
            NativeReceiveDurability.MoveReplaceDurably(temp, path);
        }
        catch
        {
            if (hardened)
            {
                try { File.Delete(temp); } catch { }
            }
            throw;
        }
    }

    public static string Serialize(IEnumerable<ReceivedTransferRecord> items) => System.Text.Json.JsonSerializer.Serialize(items.ToList(), WriteOptions);

    public static List<ReceivedTransferRecord> Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<ReceivedTransferRecord>();
        // This public helper turns invalid JSON into an empty list; the load path uses
        // TryDeserialize instead, so corruption can be told apart from emptiness.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<ReceivedTransferRecord>>(json, ReadOptions) ?? new List<ReceivedTransferRecord>(); }
        catch { return new List<ReceivedTransferRecord>(); }
    }

    // Load + heal-on-corrupt, shared by the constructor and every under-lock refresh. Read failure (e.g., another
    // process briefly holds it, or AV) must NOT be treated as "no transfers" and later clobbered — it blocks writes
    // until a later load succeeds. Invalid bytes are different: they are quarantined without overwriting the existing
    // file first.
    private static (List<ReceivedTransferRecord> Items, bool Blocked) LoadFrom(string path)
    {
        try
        {
            // A missing or whitespace-only file counts as a genuinely empty journal and does not
            // block writes.
            if (!File.Exists(path)) return ([], false);
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return ([], false);
            if (TryDeserialize(json, out var items)) return (items, false);
            // The quarantine name carries a UTC timestamp plus a fresh GUID, so two processes that
            // both find the same bad file never pick the same target, and earlier quarantined
            // copies are never replaced.
            var quarantined = $"{path}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}";
            try
            {
                File.Move(path, quarantined);
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "read received-transfers.json", "invalid JSON quarantined at " + quarantined);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("The received-transfer journal was invalid JSON and was quarantined; existing payload files were not deleted.", "transfers", ["received-journal-quarantined"]);
                // After a successful move the path no longer exists, so an empty list with writes
                // allowed is consistent: the next save creates a new journal and the bad bytes
                // stay intact under the quarantine name.
                return ([], false);
            }
            catch (Exception quarantineError)
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "read received-transfers.json", "invalid JSON could not be quarantined", quarantineError);
                VellaTor.Core.Diagnostics.Telemetry.CaptureError("The received-transfer journal is unreadable and was not overwritten; new receipt writes are blocked.", quarantineError);
                // If the bad file could not be moved aside, writes stay blocked; saving the empty
                // list now would overwrite the only copy of those bytes.
                return ([], true);
            }
        }
        catch (Exception e) { VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "read received-transfers.json", "load failed; writes blocked", e); return ([], true); }
    }

    private static bool TryDeserialize(string json, out List<ReceivedTransferRecord> items)
    {
        try { items = System.Text.Json.JsonSerializer.Deserialize<List<ReceivedTransferRecord>>(json, ReadOptions) ?? new List<ReceivedTransferRecord>(); return true; }
        catch { items = new List<ReceivedTransferRecord>(); return false; }
    }
}
