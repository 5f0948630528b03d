using System;
using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Session invitation state for one folder, carrying its own freshness.
/// <see cref="PendingInvitationListing.Known"/> means an invitation query for that
/// folder has completed, not merely that this folder currently has one cached item.
/// </summary>
internal sealed record PendingInvitationListing(
    IReadOnlyList<PendingInviteViewModel> Items,
    bool Known,
    bool Stale)
{
    public static PendingInvitationListing Unknown { get; } =
        new([], Known: false, Stale: false);

    public string? WarningKey => Stale ? "Invitations_Unavailable" :
        Known ? null : "Invitations_Loading";
}

/// <summary>
/// Pure, process-scoped per-folder invitation state. A response may replace only its
/// own folder's entry if that entry has not been cancelled or superseded.
/// </summary>
internal sealed class PendingFolderInvitationStore(
    Func<DateTimeOffset>? now = null)
{
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly Dictionary<string, (long Ticket, PendingInvitationListing Listing)> _entries =
        new(StringComparer.OrdinalIgnoreCase);
    private long _sequence;

    public PendingInvitationListing Read(string folderId) =>
        _entries.TryGetValue(folderId, out var entry) ? entry.Listing : PendingInvitationListing.Unknown;

    public long Begin(string folderId)
    {
        var ticket = ++_sequence;
        // Re-stores the current listing under a new ticket, so any earlier in-flight request for
        // this folder loses its claim and its Complete returns false.
        _entries[folderId] = (ticket, Read(folderId));
        return ticket;
    }

    /// <summary>
    /// Freshness observes the actual refreshed list, not only its count or first item.
    /// A present response with the same identifiers in another order still clears any
    /// prior stale verdict; a transport failure preserves prior cached invitations as stale.
    /// </summary>
    public bool Complete(string folderId, long ticket,
        IReadOnlyList<PendingInviteViewModel>? items)
    {
        // A missing entry means the folder was forgotten, retained out or reset; a different
        // ticket means a newer Begin or a Remove superseded this request.
        if (!_entries.TryGetValue(folderId, out var current) || current.Ticket != ticket)
        {
            return false;
        }

        var prior = current.Listing;
        var now = _now();
        // A null items list is a failed query, so the prior items are kept but marked stale.
        // Expired, blank-id and duplicate invites are dropped, and sorting by id makes two
        // responses that differ only in order compare equal.
        var next = new PendingInvitationListing(
            (items ?? prior.Items)
                .Where(i => i.ExpiresAtUtc is null || i.ExpiresAtUtc > now)
                .Where(i => !string.IsNullOrWhiteSpace(i.InviteId))
                .DistinctBy(i => i.InviteId, StringComparer.Ordinal)
                .OrderBy(i => i.InviteId, StringComparer.Ordinal)
                .ToArray(),
            items is not null || prior.Known,
            items is null);
        _entries[folderId] = (ticket, next);
        // Returns true only when something visible changed: the known or stale flags, or the id,
        // email or expiry of any item.
        return prior.Known != next.Known ||
            prior.Stale != next.Stale ||
            !prior.Items.Select(i => (i.InviteId, i.Email, i.ExpiresAtUtc))
                .SequenceEqual(next.Items.Select(i => (i.InviteId, i.Email, i.ExpiresAtUtc)));
    }

    public bool Remove(string folderId, string inviteId)
    {
        var prior = Read(folderId);
        var updated = prior with
        {
            Items = prior.Items
                .Where(i => !string.Equals(i.InviteId, inviteId, StringComparison.Ordinal))
                .ToArray()
        };
        // Taking a fresh ticket here makes any pending Complete for this folder fail, so an older
        // response cannot bring back an invite just removed.
        _entries[folderId] = (++_sequence, updated);
        return updated.Items.Count != prior.Items.Count;
    }

    public void Retain(IEnumerable<string> ownedFolderIds)
    {
        var owned = ownedFolderIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var id in _entries.Keys.Where(id => !owned.Contains(id)).ToArray())
        {
            _entries.Remove(id);
        }
    }

    public bool ForgetFolder(string folderId) =>
        !string.IsNullOrWhiteSpace(folderId) && _entries.Remove(folderId);

    public void Reset()
    {
        // Advancing the sequence keeps tickets issued from now on distinct from any ticket handed
        // out before the reset.
        _sequence++;
        _entries.Clear();
    }
}
