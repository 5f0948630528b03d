namespace VellaTor.Agent;

internal sealed class RelaySnapshotUnavailableException : Exception
{
    public RelaySnapshotUnavailableException(Exception inner)
        : base($"The relay's file list could not be read: {inner.Message}", inner)
    {
    }
}

internal sealed class RenameNotAnnouncedException : Exception
{
    /// <summary>
    /// Carries the relay's status text for an announce outcome other than success or a missing
    /// source.
    /// </summary>
    public string Status { get; init; }
}

internal readonly record struct RelayPathState(int Version, bool IsDeleted);

/// <summary>
/// Publishes the old name of a held rename once the relay shows the new name.
/// Before announcing, the relay snapshot must show the new name live and the
/// old name still live and unchanged since the version recorded here. A new
/// name missing from the relay is waited for while it is still on disk and not
/// held by a case-variant hold.
///
/// An old name without its own synced state row is published per tracked
/// descendant, the folder marker included, each mapped to its counterpart
/// under the new name. A failed relay fetch surfaces as
/// <see cref="RelaySnapshotUnavailableException"/> so the caller retries.
/// </summary>
internal sealed class HeldRenameOldNamePublisher
{
    private const string DirectoryMarkerFileName = ".vellator.dir";

    private readonly LocalStateStore _stateStore;
    private readonly Func<string, bool> _pathExistsOnDisk;
    private readonly Func<bool> _outboundSuppressed;
    private readonly Func<string, bool> _isPublishablePath;
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<string, RelayPathState>>> _fetchRelay;
    private readonly Func<string, string, CancellationToken, Task<SharedRenameAnnouncement>> _announce;
    private readonly Func<string, bool> _hasOwnRenameRow;
    private readonly bool _sharesSnapshot;
    /// <summary>
    /// Set only on a per-pass copy, where the first fetch task is cached and reused, including a
    /// faulted one, for the rest of that pass.
    /// </summary>
    private Task<IReadOnlyDictionary<string, RelayPathState>>? _passSnapshot;

    public HeldRenameOldNamePublisher(
        LocalStateStore stateStore,
        Func<string, bool> pathExistsOnDisk,
        Func<bool> outboundSuppressed,
        Func<string, bool> isPublishablePath,
        Func<CancellationToken, Task<IReadOnlyDictionary<string, RelayPathState>>> fetchRelay,
        Func<string, string, CancellationToken, Task<SharedRenameAnnouncement>> announce,
        Func<string, bool>? hasOwnRenameRow = null)
    {
        _stateStore = stateStore;
        _pathExistsOnDisk = pathExistsOnDisk;
        _outboundSuppressed = outboundSuppressed;
        _isPublishablePath = isPublishablePath;
        _fetchRelay = fetchRelay;
        _announce = announce;
        // Without this callback, no descendant is treated as having its own rename row, so every
        // descendant is announced.
        _hasOwnRenameRow = hasOwnRenameRow ?? (_ => false);
    }

    private HeldRenameOldNamePublisher(HeldRenameOldNamePublisher source)
        : this(source._stateStore, source._pathExistsOnDisk, source._outboundSuppressed,
            source._isPublishablePath, source._fetchRelay, source._announce, source._hasOwnRenameRow)
        => _sharesSnapshot = true;

    /// <summary>
    /// A publisher for one pass: it fetches the relay snapshot at most once and
    /// shares it across all of its calls.
    /// </summary>
    public HeldRenameOldNamePublisher ForOnePass()
        => new HeldRenameOldNamePublisher(this);

    private Task<IReadOnlyDictionary<string, RelayPathState>> RelayAsync(CancellationToken cancellationToken)
    {
        if (!_sharesSnapshot)
        {
            return FetchRelayAsync(cancellationToken);
        }

        return _passSnapshot ??= FetchRelayAsync(cancellationToken);
    }

    private async Task<IReadOnlyDictionary<string, RelayPathState>> FetchRelayAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            return await _fetchRelay(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            throw new RelaySnapshotUnavailableException(exception);
        }
    }

    private async Task<bool> AnnounceAsync(string oldName, string newName, CancellationToken cancellationToken)
    {
        SharedRenameAnnouncement result = await _announce(oldName, newName, cancellationToken);
        if (result.IsAnnounced)
        {
            return true;
        }

        // The relay has no source row to rename.
        if (result.Outcome == SharedRenameAnnouncementOutcome.SourceMissing)
        {
            // A missing source is not an error: the old name has nothing left to remove on the
            // relay.
            return false;
        }

        throw new RenameNotAnnouncedException { Status = result.Status };
    }

    // A new name that is no longer on disk here cannot land on the relay.
    private string? WhyNewNameCannotLand(string relativePath, string prefix)
    {
        if (!_pathExistsOnDisk(relativePath))
        {
            return $"{prefix}-gone-here";
        }

        return null;
    }

    // A new name under a case-variant hold stays unpublished until that hold
    // is resolved.
    private string? WhyNewNameIsHeldLocal(string relativePath, string prefix)
    {
        if (!_stateStore.HasCaseVariantHold(relativePath))
        {
            return null;
        }

        return $"{prefix}-case-variant-held";
    }

    public async Task<(OldNameRemovalResult Result, string? Status)> PublishAsync(
        string oldName, string newName, CancellationToken cancellationToken)
    {
        if (_outboundSuppressed())
        {
            return (OldNameRemovalResult.NotPublished, "outbound-suppressed");
        }

        if (!_isPublishablePath(oldName) || !_isPublishablePath(newName))
        {
            return (OldNameRemovalResult.NotPublished, "unsafe-path");
        }
        // An old name that reappeared on disk must not be announced as gone.
        if (_pathExistsOnDisk(oldName))
        {
            return (OldNameRemovalResult.NotPublished, "old-name-present-on-disk");
        }

        // The relay is read only after the local checks have passed.
        IReadOnlyDictionary<string, RelayPathState> relay = await RelayAsync(cancellationToken);

        LocalStateEntry? state = _stateStore.Get(oldName);
        if (state?.LastSyncedHash is null)
        {
            // Nothing synced at the name itself: if it was a folder, publish
            // its tracked descendants instead.
            IReadOnlyList<LocalStateEntry> descendants =
                TrackedDirectoryDeletePlanner.GetActiveDescendants(_stateStore, oldName);
            if (descendants.Count > 0)
            {
                return await PublishDirectoryAsync(
                    oldName, newName, descendants, relay, cancellationToken);
            }

            // An old name never synced here but live on the relay belongs to another change, so it
            // is not removed. If the relay lacks it as well, there is nothing left to remove.
            return IsLive(relay, oldName)
                ? (OldNameRemovalResult.NotPublished, "old-name-not-synced-here")
                : (OldNameRemovalResult.Published, "old-name-never-on-relay");
        }

        if (!IsLive(relay, newName))
        {
            // A new name missing from the relay is waited for only while it is still on disk and
            // has no case-variant hold. Otherwise the result is final.
            string? blocked = WhyNewNameCannotLand(newName, "new-name");
            if (blocked is not null)
            {
                return (OldNameRemovalResult.NotPublished, blocked);
            }

            string? uncertain = WhyNewNameIsHeldLocal(newName, "new-name");
            return uncertain is null
                ? (OldNameRemovalResult.WaitingForNewName, "new-name-not-on-relay")
                : (OldNameRemovalResult.NotPublished, uncertain);
        }
        if (!IsLive(relay, oldName))
        {
            return (OldNameRemovalResult.Published, "old-name-already-gone");
        }

        // A relay version above the recorded one means another device changed the old name, and
        // announcing would discard that change.
        if (ChangedElsewhere(relay, state))
        {
            return (OldNameRemovalResult.NotPublished, "old-name-changed-elsewhere");
        }

        return await AnnounceAsync(oldName, newName, cancellationToken)
            ? (OldNameRemovalResult.Announced, "announced")
            : (OldNameRemovalResult.NotPublished, "rename-source-missing");
    }

    // A folder rename enumerates the OLD path. An absent new counterpart makes
    // the whole folder wait, while an old folder with no live children is
    // already gone.
    private async Task<(OldNameRemovalResult, string?)> PublishDirectoryAsync(
        string oldName, string newName, IReadOnlyList<LocalStateEntry> descendants,
        IReadOnlyDictionary<string, RelayPathState> relay, CancellationToken cancellationToken)
    {
        // Only children still live on the relay are checked and announced.
        List<LocalStateEntry> active = descendants.Where(entry => IsLive(relay, entry.RelativePath)).ToList();
        bool waitingForNewName = false;
        foreach (LocalStateEntry entry in active)
        {
            if (_pathExistsOnDisk(entry.RelativePath))
            {
                return (OldNameRemovalResult.NotPublished, "old-name-present-on-disk");
            }

            // The folder's own marker is not checked against a new counterpart.
            if (!IsDirectoryMarker(entry.RelativePath))
            {
                if (ChangedElsewhere(relay, entry))
                {
                    return (OldNameRemovalResult.NotPublished, "old-name-changed-elsewhere");
                }

                // The old name is a prefix of each descendant, so the suffix maps across. For
                // example, old "a" with child "a/x.txt" and new "b" gives "b/x.txt".
                string newCounterpart = newName
                    + entry.RelativePath[oldName.Length..];
                if (!IsLive(relay, newCounterpart))
                {
                    string? blocked = WhyNewNameCannotLand(newCounterpart, "new-folder-file");
                    if (blocked is not null)
                    {
                        return (OldNameRemovalResult.NotPublished, blocked);
                    }

                    string? uncertain = WhyNewNameIsHeldLocal(
                        newCounterpart, "new-folder-file");
                    if (uncertain is not null)
                    {
                        return (OldNameRemovalResult.NotPublished, uncertain);
                    }

                    // The loop keeps going after a waiting child, so a later child that blocks
                    // still wins over waiting.
                    waitingForNewName = true;
                }
            }
        }

        if (waitingForNewName)
        {
            return (OldNameRemovalResult.WaitingForNewName, "new-folder-not-on-relay");
        }
        if (active.Count == 0)
        {
            return (OldNameRemovalResult.Published, "old-folder-already-gone");
        }

        foreach (LocalStateEntry entry in active)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every file still tracked under the old folder name, marker
            // included, unless it has its own rename row.
            if (!_hasOwnRenameRow(entry.RelativePath))
            {
                // A source-missing result is ignored here, but any other failure throws and leaves
                // the remaining children unannounced.
                await AnnounceAsync(
                    entry.RelativePath,
                    newName + entry.RelativePath[oldName.Length..],
                    cancellationToken);
            }
        }

        return (OldNameRemovalResult.Announced, "announced-folder");
    }

    private static bool IsDirectoryMarker(string relativePath)
        => relativePath.EndsWith("/" + DirectoryMarkerFileName,
                StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals(
                DirectoryMarkerFileName,
                StringComparison.OrdinalIgnoreCase);

    private static bool ChangedElsewhere(IReadOnlyDictionary<string, RelayPathState> relay, LocalStateEntry state)
        => relay.TryGetValue(state.RelativePath, out var entry) && !entry.IsDeleted && entry.Version > state.Version;

    private static bool IsLive(IReadOnlyDictionary<string, RelayPathState> relay, string relativePath)
        => relay.TryGetValue(relativePath, out var entry) && !entry.IsDeleted;
}
