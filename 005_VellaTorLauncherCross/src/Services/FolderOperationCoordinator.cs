namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Serialises the folder management requests (delete, reset, leave, rebind...) per folder and
/// account scope, and keeps the deletion journal: a deletion that may have reached the server
/// stays recorded as a <see cref="FolderDeletionIntent"/> until a later read proves it either
/// way, so a restart or a lost transport never leaves the folder half-removed.
/// </summary>
internal sealed class FolderOperationCoordinator
{
    private const string VerifyingDeletionStatus = "FolderOperation_VerifyingDeletion";

    private readonly object _gate = new();
    private readonly IFolderDeletionJournal _journal;
    private readonly Func<DateTimeOffset> _clock;
    // Keys held by a live lease, with the status key their rows show.
    private readonly Dictionary<FolderOperationKey, string> _active = new();
    // Deletion intents in journal order; the journal is rewritten whole on every change.
    private readonly List<FolderDeletionIntent> _intents = new();
    // When each intent was prepared (or first seen at load); verification windows count from here.
    private readonly Dictionary<FolderOperationKey, DateTimeOffset> _preparedAt = new();
    // Keys whose request the server explicitly refused: no mutating request was accepted.
    private readonly HashSet<FolderOperationKey> _refusals = new();

    public FolderOperationCoordinator(IFolderDeletionJournal journal, Func<DateTimeOffset>? clock = null)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        JournalReadable = _journal.TryLoad(out var intents);
        if (!JournalReadable) return;
        var now = _clock();
        foreach (var intent in intents)
        {
            if (string.IsNullOrWhiteSpace(intent.Scope) || string.IsNullOrWhiteSpace(intent.FolderId)) continue;
            var key = KeyOf(intent);
            if (_preparedAt.ContainsKey(key)) continue;
            _intents.Add(intent);
            _preparedAt[key] = now;
        }
    }

    /// <summary>
    /// False when the journal could not be read at start: no new operation may begin then, since
    /// an unread intent might already own a folder (recovery is blocked).
    /// </summary>
    public bool JournalReadable { get; }

    /// <summary>
    /// Takes every folder of <paramref name="folderIds"/> under <paramref name="scope"/> at once,
    /// or none: null when the journal is unreadable or any of them is already held.
    /// </summary>
    public Lease? TryBegin(string scope, IEnumerable<string> folderIds, string statusKey)
    {
        if (!JournalReadable) return null;
        var keys = folderIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => new FolderOperationKey(scope, id.Trim()))
            .Distinct()
            .ToArray();
        if (keys.Length == 0) return null;
        lock (_gate)
        {
            if (keys.Any(_active.ContainsKey)) return null;
            foreach (var key in keys) _active[key] = statusKey;
        }
        return new Lease(this, keys);
    }

    /// <summary>
    /// The status a folder row shows: the live lease's, else verifying while a deletion intent
    /// is pending, else null (idle).
    /// </summary>
    public string? StatusKey(string scope, string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return null;
        var key = new FolderOperationKey(scope, folderId);
        lock (_gate)
        {
            if (_active.TryGetValue(key, out var status)) return status;
            return IndexOf(key) >= 0 ? VerifyingDeletionStatus : null;
        }
    }

    /// <summary>The deletion intents recorded under <paramref name="scope"/>, as a snapshot.</summary>
    public IReadOnlyList<FolderDeletionIntent> Pending(string scope)
    {
        lock (_gate)
        {
            return _intents
                .Where(intent => string.Equals(intent.Scope, scope, StringComparison.Ordinal))
                .ToArray();
        }
    }

    public bool IsActive(FolderOperationKey key)
    {
        lock (_gate) return _active.ContainsKey(key);
    }

    public bool IsKnownRefusal(FolderOperationKey key)
    {
        lock (_gate) return _refusals.Contains(key);
    }

    /// <summary>
    /// Records the deletion intent for every key of the lease before the request goes out.
    /// False (and nothing recorded) when the journal cannot be written: the request must not start.
    /// </summary>
    public bool PrepareDeletion(Lease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            if (lease.Released || !JournalReadable) return false;
            var added = new List<FolderDeletionIntent>();
            foreach (var key in lease.Keys)
            {
                _refusals.Remove(key);
                if (IndexOf(key) >= 0) continue;
                var intent = new FolderDeletionIntent(key.Scope, key.FolderId);
                _intents.Add(intent);
                added.Add(intent);
            }
            if (!_journal.TrySave(_intents.ToArray()))
            {
                foreach (var intent in added) _intents.Remove(intent);
                return false;
            }
            var now = _clock();
            foreach (var intent in added) _preparedAt[KeyOf(intent)] = now;
            return true;
        }
    }

    /// <summary>
    /// The server confirmed the folder is gone: only local clean-up is left. The confirmation is
    /// kept in memory even when the journal write fails, so this run still finishes the clean-up.
    /// </summary>
    public void ConfirmDeleted(FolderOperationKey key)
    {
        lock (_gate)
        {
            var index = IndexOf(key);
            if (index < 0)
            {
                _intents.Add(new FolderDeletionIntent(key.Scope, key.FolderId, ServerDeleted: true));
                _preparedAt[key] = _clock();
            }
            else if (!_intents[index].ServerDeleted)
            {
                _intents[index] = _intents[index] with { ServerDeleted = true };
            }
            else
            {
                return;
            }
            _refusals.Remove(key);
            _journal.TrySave(_intents.ToArray());
        }
    }

    /// <summary>
    /// Drops the intent and any recorded refusal. False when no intent was recorded (another path
    /// already removed it), or when the journal could not be rewritten (the intent stays).
    /// </summary>
    public bool Forget(FolderOperationKey key)
    {
        lock (_gate)
        {
            _refusals.Remove(key);
            var index = IndexOf(key);
            if (index < 0) return false;
            var intent = _intents[index];
            _intents.RemoveAt(index);
            if (!_journal.TrySave(_intents.ToArray()))
            {
                _intents.Insert(index, intent);
                return false;
            }
            _preparedAt.Remove(key);
            return true;
        }
    }

    /// <summary>True once the intent has waited longer than <paramref name="window"/> for proof.</summary>
    public bool IsVerificationOverdue(FolderOperationKey key, TimeSpan window)
    {
        lock (_gate)
        {
            return IndexOf(key) >= 0
                   && _preparedAt.TryGetValue(key, out var preparedAt)
                   && _clock() - preparedAt >= window;
        }
    }

    /// <summary>Changes the status the lease's rows show while it is held.</summary>
    public void SetStatus(Lease lease, string statusKey)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            if (lease.Released) return;
            foreach (var key in lease.Keys)
                if (_active.ContainsKey(key)) _active[key] = statusKey;
        }
    }

    /// <summary>
    /// The server explicitly refused the request (denied or busy), so no mutating request was
    /// accepted; the next reconciliation pass drops the intent without another read.
    /// </summary>
    public void RecordRefusal(FolderOperationKey key)
    {
        lock (_gate) _refusals.Add(key);
    }

    private void Release(Lease lease)
    {
        lock (_gate)
        {
            foreach (var key in lease.Keys) _active.Remove(key);
        }
    }

    private int IndexOf(FolderOperationKey key)
        => _intents.FindIndex(intent => KeyOf(intent).Equals(key));

    private static FolderOperationKey KeyOf(FolderDeletionIntent intent)
        => new(intent.Scope, intent.FolderId);

    /// <summary>
    /// Holds its folders until disposed; disposing twice releases once.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private readonly FolderOperationCoordinator _owner;
        private int _released;

        internal Lease(FolderOperationCoordinator owner, IReadOnlyList<FolderOperationKey> keys)
        {
            _owner = owner;
            Keys = keys;
        }

        public IReadOnlyList<FolderOperationKey> Keys { get; }

        internal bool Released => Volatile.Read(ref _released) != 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            _owner.Release(this);
        }
    }
}
