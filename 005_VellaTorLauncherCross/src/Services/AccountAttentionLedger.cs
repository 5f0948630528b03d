/*
 * Keeps one scope's journal-backed attention state: unseen ids with the time each was first noted,
 * and the seen, retired, per-stage announced and invitation id sets, plus the ids of the current
 * completion batch. The constructor loads the journal once. It rejects stored state with a wrong
 * version or scope, a null collection, a blank id, or an unseen id that is also seen or retired.
 * In that case it works on an empty in-memory state that Save never writes. Each mutator first
 * normalizes its ids, then changes the shared state, and saves only when something actually
 * changed.
 */
using VellaTor.Launcher.Cross.Diagnostics;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Account-owned memory for tray attention, mutated only on its one active UI thread.
/// Stage records outlive the in-memory activity that summarized them.
/// </summary>
internal sealed class AccountAttentionLedger
{
    private readonly IAttentionJournal _journal;
    private readonly AttentionSnapshot _state;
    internal bool IsReadable { get; }
    internal bool IsNew { get; }
    internal IReadOnlyDictionary<string, DateTimeOffset> Unseen => _state.Unseen;
    internal IReadOnlyCollection<string> Invitations => _state.Invitations;
    internal bool LastSaveSucceeded { get; private set; } = true;

    internal AccountAttentionLedger(string scope, IAttentionJournal journal)
    {
        _journal = journal;
        IsReadable = journal.TryLoad(out var stored);
        // True only when the load succeeded and nothing was stored; OpenCurrentScope relies on
        // this to seed history exactly once.
        IsNew = IsReadable && stored is null;
        if (stored is not null)
        {
            var current = stored.Version == 1 && stored.Scope == scope;
            // BatchIds is the only collection allowed to be null here, since older records may
            // lack it.
            var valid = current && stored.Unseen is not null && stored.Seen is not null && stored.Retired is not null && stored.Announced is not null && stored.Invitations is not null
                && !stored.Unseen.Keys.Concat(stored.Seen).Concat(stored.Retired)
                    .Concat(stored.Announced).Concat(stored.Invitations).Any(string.IsNullOrWhiteSpace)
                && !stored.Unseen.Keys.Any(id => stored.Seen.Contains(id) || stored.Retired.Contains(id))
                && stored.BatchIds?.Any(string.IsNullOrWhiteSpace) is null or false;
            // Once unreadable, Save refuses to write, so the rejected journal content is never
            // overwritten.
            if (!valid) IsReadable = false;
        }
        _state = IsReadable && stored is not null ? stored : new(1, scope,
            new(StringComparer.Ordinal), new(StringComparer.Ordinal), new(StringComparer.Ordinal),
            new(StringComparer.Ordinal), new(StringComparer.Ordinal), null);
        // Guarantees BatchIds is non-null for every later method, whichever path built the state.
        _state = _state with { BatchIds = _state.BatchIds ?? new(StringComparer.Ordinal) };
        // An unreadable ledger starts as a failed save, so RetrySave keeps returning false.
        LastSaveSucceeded = IsReadable;
    }

    internal static AccountAttentionLedger OpenCurrentScope(string scope,
        IAttentionJournal journal, IEnumerable<string> historicalIds)
    {
        var ledger = new AccountAttentionLedger(scope, journal);
        // Ids that already exist when the journal is first created count as seen and already
        // announced for both file stages, so they raise no notices.
        if (ledger.IsNew) ledger.AdoptHistory(historicalIds);
        return ledger;
    }

    internal static AccountAttentionLedger OpenBackgroundScope(string scope, IAttentionJournal journal) =>
        new(scope, journal);

    internal void AdoptHistory(IEnumerable<string> ids)
    {
        foreach (var id in Normalize(ids))
        {
            _state.Seen.Add(id);
            _state.Unseen.Remove(id);
            _state.Announced.Add(StageKey("FileIncoming", id));
            _state.Announced.Add(StageKey("FileReceived", id));
        }
        Save();
    }

    internal void ObserveBatchSnapshot(IEnumerable<string> incomingIds,
        IEnumerable<string> receivedIds, DateTimeOffset snapshotStartedAt)
    {
        var incoming = Normalize(incomingIds);
        var present = incoming.Concat(Normalize(receivedIds)).ToHashSet(StringComparer.Ordinal);
        var batch = _state.BatchIds;
        // Only new batch members mark a change here; removals below can also set it.
        var changed = !incoming.IsSubsetOf(batch);
        batch.UnionWith(incoming);
        foreach (var id in batch.Where(id => !present.Contains(id)).ToArray())
        {
            // A batch id that is missing from the snapshot leaves the batch unless it was noted
            // after the snapshot began. For example, noted at 10:05 with a snapshot started at
            // 10:00, it stays, because the snapshot may predate it.
            if (!_state.Unseen.TryGetValue(id, out var noticedAt) || noticedAt <= snapshotStartedAt)
            {
                // Only unseen ids move to retired; seen ids just leave the batch.
                if (_state.Unseen.Remove(id)) _state.Retired.Add(id);
                changed |= batch.Remove(id);
            }
        }
        if (changed) Save();
    }

    internal void Note(IEnumerable<string> ids, DateTimeOffset notedAt)
    {
        var changed = false;
        foreach (var id in Normalize(ids))
            if (!_state.Seen.Contains(id) && !_state.Retired.Contains(id))
                changed |= _state.Unseen.TryAdd(id, notedAt);
        if (changed) Save();
    }

    // A materialized file is part of the same finite completion batch, so it keeps its original notice
    // timestamp. That preserves exact-once semantics if a storage snapshot races correlated transfer state.
    internal void ReconcileMaterialized(IEnumerable<string> ids, DateTimeOffset notedAt) => Note(ids, notedAt);

    internal void MarkSeen(IEnumerable<string> ids)
    {
        var changed = false;
        foreach (var id in Normalize(ids))
        {
            changed |= _state.Seen.Add(id);
            changed |= _state.Unseen.Remove(id);
        }
        if (changed) Save();
    }

    internal void RetireVanished(IEnumerable<string> presentIds, DateTimeOffset snapshotStartedAt)
    {
        var present = Normalize(presentIds);
        // Until the first explicit Incoming entry arrives, the legacy collection page cannot prove a
        // still-active ActionRequired transfer is absent. Completion-batch records supply that endpoint.
        present.UnionWith(_state.BatchIds);
        // Entries noted after the snapshot began are kept, because an older listing could not yet
        // contain them.
        var vanished = _state.Unseen.Where(p => p.Value <= snapshotStartedAt && !present.Contains(p.Key)).Select(p => p.Key).ToArray();
        foreach (var id in vanished) { _state.Unseen.Remove(id); _state.Retired.Add(id); }
        if (vanished.Length > 0) Save();
    }

    internal void Retire(IEnumerable<string> ids)
    {
        var changed = false;
        foreach (var id in Normalize(ids)) { changed |= _state.Unseen.Remove(id); changed |= _state.Retired.Add(id); }
        if (changed) Save();
    }

    internal void Retire(string id) => Retire([id]);

    internal void Reopen(string id, DateTimeOffset notedAt) => Reopen([id], notedAt);

    internal void Reopen(IEnumerable<string> ids, DateTimeOffset notedAt)
    {
        var changed = false;
        foreach (var id in Normalize(ids))
            if (_state.Retired.Remove(id))
            {
                _state.Seen.Remove(id);
                // Dropping the seen mark and re-adding it as unseen makes a reopened id raise
                // attention again.
                _state.Unseen.TryAdd(id, notedAt);
                changed = true;
            }
        if (changed) Save();
    }

    internal void SetInvitations(IEnumerable<string> ids)
    {
        var next = Normalize(ids);
        if (_state.Invitations.SetEquals(next)) return;
        // Dropping an invitation also drops its announcement claim, so it can be announced again
        // if it reappears.
        foreach (var removed in _state.Invitations.Except(next)) _state.Announced.Remove(StageKey("invitation", removed));
        _state.Invitations.Clear(); _state.Invitations.UnionWith(next);
        Save();
    }

    internal bool ClaimAnnouncement(string stage, string id) => ClaimAnnouncements(stage, [id]).Count > 0;

    internal IReadOnlyList<string> ClaimAnnouncements(string stage, IEnumerable<string> ids)
    {
        // Announced.Add filters out ids already claimed for this stage; ToArray runs the adds
        // immediately.
        var claimed = Normalize(ids).Where(id => _state.Announced.Add(StageKey(stage, id))).ToArray();
        // If the save fails, the claims stay in memory but an empty list is returned and
        // LastSaveSucceeded becomes false.
        return claimed.Length > 0 && Save() ? claimed : Array.Empty<string>();
    }

    /// <summary>A transient journal write fault must not consume its same-process delivery claim.</summary>
    internal bool RetrySave() => LastSaveSucceeded || Save();

    private bool Save()
    {
        // Records the outcome of every attempt; an unreadable ledger always reports failure.
        return LastSaveSucceeded = IsReadable && _journal.TrySave(_state);
    }
    /// <summary>
    /// Encoding the pair as a JSON array, for example ["FileIncoming","a"], keeps stage and id
    /// apart whatever characters they contain.
    /// </summary>
    private static string StageKey(string stage, string id) => JsonSerializer.Serialize(new[] { stage, id });
    private static HashSet<string> Normalize(IEnumerable<string> ids) =>
        ids.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
}
