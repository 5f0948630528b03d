using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The contacts+folders identity the launcher last accepted ‚Äî the durable cache, in memory.
/// One owner, watermark-ordered (fabric-folder:15.1, :16.1): a newer snapshot replaces wholesale; an
/// older snapshot is dropped and the held value kept. A refresh that fails (offline / 5xx)
/// changes nothing ‚Äî the last snapshot stays, marked stale; "no contacts" and "can't read contacts" are
/// different states and never render alike.</summary>
public sealed class ContactFolderSnapshotStore
{
    /// <summary>
    /// One lock guards every field below; Changed is always raised after the lock is released, so a
    /// handler can read the properties without deadlocking.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Folders recalled in one of our own commands, remembered with the revision that recall
    /// settled at (old client reads GET READ COMMITTED snapshots, so a plain removal races the stale
    /// row). An incoming snapshot strictly newer than that revision has caught up and clears the
    /// entry, so a genuine later re-registration of the same folder id shows again.</summary>
    private readonly Dictionary<string, long> _deletedFolderAtRevision =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as the shared Empty snapshot with NeverLoaded health, so the first Apply always
    /// succeeds whatever its revision.
    /// </summary>
    private ContactFolderSnapshot _current = ContactFolderSnapshot.Empty;
    private ContactSnapshotHealth _health = ContactSnapshotHealth.NeverLoaded;
    private string? _lastErrorCode;
    private bool _hasEverLoaded;

    public ContactFolderSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public ContactSnapshotHealth Health
    {
        get
        {
            lock (_gate)
            {
                return _health;
            }
        }
    }

    /// <summary>True once a snapshot has actually been accepted ‚Äî before that the answer "can't see your
    /// contacts" must never render (it would be a false statement about a user who never loaded).</summary>
    public bool HasEverLoaded
    {
        get
        {
            lock (_gate)
            {
                return _hasEverLoaded;
            }
        }
    }

    public string? LastErrorCode
    {
        get
        {
            lock (_gate)
            {
                return _lastErrorCode;
            }
        }
    }

    public event EventHandler? Changed;

    /// <summary>Accepts an incoming snapshot when it is not older than the held one. Returns false for a
    /// stale/out-of-order snapshot (held value kept, no fake freshness). Accepting clears the stale marker.</summary>
    public bool Apply(ContactFolderSnapshot incoming)
    {
        if (incoming is null)
        {
            throw new ArgumentNullException(nameof(incoming));
        }

        // Everything that reads or rewrites _current, the health fields and the tombstones runs
        // inside this one lock, so readers never see a half-applied snapshot.
        lock (_gate)
        {
            // An incoming revision strictly OLDER replaces nothing (fabric-folder:15.1 monotonic
            // guarantee). An INCOMING EQUAL to the held one also replaces ‚Äî no ordering is lost at equal
            // revision, and demanding strict-advance strands the surface: a pull wakeup from a File
            // Requests push (which carries `{}` and does not advance the watermark) answers at the SAME
            // revision the contacts+folders pair already settled at, so a strict guard dropped it and the
            // sidebar never showed a request that was nevertheless in the local Transfers store.
            if (_health != ContactSnapshotHealth.NeverLoaded && incoming.SnapshotRevision < _current.SnapshotRevision)
            {
                return false;
            }

            // Every folder id the incoming snapshot still mentions, as a folder row or as a contact's
            // folder access.
            HashSet<string> present = new(incoming.Folders.Select(f => f.FolderId).Concat(
                incoming.Contacts.SelectMany(c => c.FolderAccesses.Select(a => a.FolderId))), StringComparer.OrdinalIgnoreCase);

            // Recalled folders stay hidden until a snapshot newer than the recall arrives; contacts are
            // merged row by row against the held ones by contact revision.
            List<FolderAccessItem> folders = incoming.Folders.Where(f => !_deletedFolderAtRevision.TryGetValue(f.FolderId, out long delRev) || incoming.SnapshotRevision > delRev).ToList();
            // A contact only gets a copy when it still holds a hidden access; untouched rows keep
            // their instances, which keeps Equivalent cheap and the redelivery check exact.
            List<ContactListItem> merged = MergeContacts(_current.Contacts, incoming.Contacts).Select(c => !c.FolderAccesses.Any(a => _deletedFolderAtRevision.TryGetValue(a.FolderId, out long d) && !(incoming.SnapshotRevision > d)) ? c : c with { FolderAccesses = c.FolderAccesses.Where(a => !_deletedFolderAtRevision.TryGetValue(a.FolderId, out long d) || incoming.SnapshotRevision > d).ToList() }).ToList();
            // Forget tombstones the backend has no folder row for any more (any row at all ‚Äî removed, not
            // merely access-stripped: a prune detach lands the live row revoked and the entry stays).
            foreach (string gone in _deletedFolderAtRevision.Keys.Where(id => !present.Contains(id)).ToArray())
            {
                _deletedFolderAtRevision.Remove(gone);
            }

            // The converged snapshot takes the incoming revision even when merged rows kept older
            // held values, so the watermark advances while the rows stay per-contact newest.
            ContactFolderSnapshot converged = new(incoming.SnapshotRevision, merged, folders);

            // A listener re-delivering a settled snapshot must not publish: every publish re-renders the
            // whole sidebar, and a re-open racing two watch listeners made it disappear and come back
            // (21.5.4). Equal data at the settled identity is a no-op ‚Äî the Fresh-health clears below
            // would change nothing there either. Health leaves Fresh only on a genuine failure.
            bool redelivery = _health == ContactSnapshotHealth.Fresh && Equivalent(_current, converged);

            // These four writes happen on every accepted snapshot, redelivery included, so a
            // redelivery still records the revision but raises no event.
            _current = converged;
            _health = ContactSnapshotHealth.Fresh;
            _lastErrorCode = null;
            _hasEverLoaded = true;

            if (redelivery)
            {
                return true;
            }
        }

        // Raised outside the lock; it fires for every accepted snapshot except an equivalent
        // redelivery while already Fresh.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Forgets everything for an account change ‚Äî a fresh login seeds the contacts/folders
    /// surface from its own first answer, never from the previous account's cached rows (the
    /// never-silent clear everywhere else: 22.0.17 sessions, 22.0.20 transfers, 30.3.6 preferences).
    /// Without it the offer preview's "is the contact resolved?" predicate reads the old account's
    /// folders against the new account's contacts.</summary>
    public void ResetForAccountChange()
    {
        // Only a store that held something announces the clear, so resetting an untouched store
        // raises no event.
        bool wasPopulated;
        lock (_gate)
        {
            wasPopulated = _health != ContactSnapshotHealth.NeverLoaded
                || _current.SnapshotRevision != 0
                || _current.Contacts.Count != 0
                || _current.Folders.Count != 0
                || _lastErrorCode is not null;
            _current = ContactFolderSnapshot.Empty;
            _health = ContactSnapshotHealth.NeverLoaded;
            _lastErrorCode = null;
            _hasEverLoaded = false;
            // Tombstones are cleared too, or a folder recalled under the old account would stay
            // hidden for a new one that shares its id.
            _deletedFolderAtRevision.Clear();
        }

        // Subscribers cache the previous account's contacts and inventory (the sidebar's offer tiles and
        // their name label among them) ‚Äî announce the clear, or the crisp new-account refresh (settle
        // 22.5.44) only repainted revision-bumped widgets and the stale tile stayed.
        if (wasPopulated)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Payload-precise apply for a relay-confirmed folder recall (26.0.4 follow-up: a recall
    /// must not wait for paginated inventory convergence, and must not bump the snapshot watermark).
    /// Drops the folder and its access rows from the held snapshot; returns whether anything
    /// changed.</summary>
    public bool RemoveConfirmedDeletedFolder(string folderId)
    {
        // A blank id returns false and leaves the tombstones unchanged.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        bool changed;
        lock (_gate)
        {
            // Remember the recall so a lagging incoming snapshot cannot resurrect the folder. No live
            // snapshot revision: the relay delay to other accounts is unbounded, so once there is ANY
            // reason a same-id snapshot is still expected (our entry awaits confirmation; a remotely
            // retired folder's stale rows can reach us days later), any snapshot may carry the removed
            // row. A genuine recreation mints a fresh id that nothing here has tombstoned.
            _deletedFolderAtRevision[folderId] = long.MaxValue;

            List<FolderAccessItem> folders = _current.Folders.Where(f => !string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase)).ToList();
            List<ContactListItem> contacts = _current.Contacts.Select(c => !c.FolderAccesses.Any(a => string.Equals(a.FolderId, folderId, StringComparison.OrdinalIgnoreCase)) ? c : c with { FolderAccesses = c.FolderAccesses.Where(a => !string.Equals(a.FolderId, folderId, StringComparison.OrdinalIgnoreCase)).ToList() }).ToList();
            // The contact lists always have equal length here, so a pairwise Zip is enough; any
            // contact that lost an access compares unequal.
            changed = folders.Count != _current.Folders.Count || !contacts.Zip(_current.Contacts, Equivalent).All(same => same);
            if (changed)
            {
                // The revision is kept as it was, so a recall never advances the watermark and a
                // later snapshot at the same revision is still accepted.
                _current = new ContactFolderSnapshot(_current.SnapshotRevision, contacts, folders);
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return changed;
    }

    private static bool Equivalent(ContactFolderSnapshot held, ContactFolderSnapshot incoming)
    {
        // Lists are compared in order; the same rows in a different order count as a change and do
        // publish.
        return held.SnapshotRevision == incoming.SnapshotRevision
            && held.Contacts.Count == incoming.Contacts.Count
            && held.Folders.Count == incoming.Folders.Count
            && held.Contacts.Zip(incoming.Contacts, Equivalent).All(same => same)
            && held.Folders.Zip(incoming.Folders, Equivalent).All(same => same);
    }

    private static bool Equivalent(ContactListItem a, ContactListItem b)
    {
        // ContactUserId, DisplayName and Email use string == (ordinal, case-sensitive), unlike the
        // case-insensitive folder-id matching the store uses elsewhere.
        return a.ContactUserId == b.ContactUserId
            && a.DisplayName == b.DisplayName
            && a.Email == b.Email
            && a.ParticipantId == b.ParticipantId
            && a.CanSendFiles == b.CanSendFiles
            && a.Nickname == b.Nickname
            && a.Status == b.Status
            && a.Presence == b.Presence
            && a.ContactRevision == b.ContactRevision
            && a.FolderAccesses.SequenceEqual(b.FolderAccesses);
    }

    private static bool Equivalent(FolderAccessItem a, FolderAccessItem b)
    {
        return a.FolderId == b.FolderId
            && a.DisplayName == b.DisplayName
            && a.LocalPath == b.LocalPath
            && a.OwnerUserId == b.OwnerUserId
            && a.OwnerDisplayName == b.OwnerDisplayName
            && a.IsOwner == b.IsOwner
            && a.EnabledOwnDeviceCount == b.EnabledOwnDeviceCount
            && a.MyRole == b.MyRole
            && a.MyState == b.MyState
            && a.People.SequenceEqual(b.People);
    }

    /// <summary>A refresh attempt failed; keep the held snapshot, surface it as stale. The cached data
    /// is NEVER erased on failure.</summary>
    public void MarkRefreshFailed(string errorCode)
    {
        lock (_gate)
        {
            // A re-reported failure of the same kind changes nothing the caller can see ‚Äî re-publishing it
            // makes every subscriber drop and rebuild all cached widgets (rebuilding the trigger button is
            // what read as "the password button flashes"). Publish only the actual transition.
            bool alreadyStale = _health == ContactSnapshotHealth.StaleWithError
                && string.Equals(_lastErrorCode, errorCode, StringComparison.Ordinal);
            // The code and health are written even when the state already matches; only the event
            // is skipped.
            _lastErrorCode = errorCode;
            _health = ContactSnapshotHealth.StaleWithError;
            if (alreadyStale)
            {
                return;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The contacts listing itself cannot be determined offline (distinct from "no contacts yet").</summary>
    public void MarkUnavailable()
    {
        lock (_gate)
        {
            // Steady offline re-arms the watcher silently; re-publishing the unchanged unavailable answer
            // would rebuild widgets on every attempt for no reason.
            bool alreadyUnavailable = _health == ContactSnapshotHealth.Unavailable;
            // The error code is overwritten with this fixed value, replacing any earlier refusal
            // code.
            _lastErrorCode = "contacts_unavailable";
            _health = ContactSnapshotHealth.Unavailable;
            if (alreadyUnavailable)
            {
                return;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Row-by-row merge of incoming contacts against the held ones: a held row whose
    /// `ContactRevision` is strictly newer than the incoming row's is kept; otherwise the incoming row
    /// wins. With nothing held the incoming list is taken as is.</summary>
    private static IReadOnlyList<ContactListItem> MergeContacts(IReadOnlyList<ContactListItem> held, IReadOnlyList<ContactListItem> incoming)
    {
        // With nothing held the incoming list is returned as it is, without a copy.
        if (held.Count == 0)
        {
            return incoming;
        }

        // ToDictionary throws on duplicate ContactUserIds in the held list. Ids match ordinally,
        // so ids differing only in case count as different contacts.
        Dictionary<string, ContactListItem> heldById = held.ToDictionary(c => c.ContactUserId, StringComparer.Ordinal);
        // Only incoming rows survive: a held contact missing from the incoming list is dropped
        // whatever its revision. Equal revisions take the incoming row.
        return incoming.Select(row => heldById.TryGetValue(row.ContactUserId, out ContactListItem? heldRow) && heldRow.ContactRevision > row.ContactRevision ? heldRow : row).ToList();
    }
}
