using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Two kinds only; a new kind needs handling wherever these are switched on.
/// </summary>
public enum AttentionKind
{
    ActionRequired,
    NewInformation,
}

/// <summary>
/// Both members report failure through a bool instead of throwing, so callers must check the
/// result.
/// </summary>
internal interface IAttentionJournal
{
    bool TryLoad(out AttentionSnapshot snapshot);
    bool TrySave(AttentionSnapshot snapshot);
}

/// <summary>
/// The attention counts the shell's route badges and the native badge show: per route, the items
/// that need the user's action and the informational items not seen yet. A route's count is the
/// number of distinct ids across both; CountChanged reports a route whose count changed.
/// </summary>
internal sealed class AttentionCenter
{
    private readonly object _gate = new();
    private readonly Dictionary<string, HashSet<string>> _actionRequired = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> _informational = new(StringComparer.Ordinal);

    /// <summary>Raised after a route's count changed, with the route and its new count; may come on any thread.</summary>
    public event Action<string, int>? CountChanged;

    public int CountFor(string route)
    {
        lock (_gate) return CountForLocked(route);
    }

    public int TotalCount
    {
        get
        {
            lock (_gate)
            {
                return _actionRequired.Keys.Concat(_informational.Keys)
                    .Distinct(StringComparer.Ordinal)
                    .Sum(CountForLocked);
            }
        }
    }

    /// <summary>Replaces the route's action-required ids with <paramref name="ids"/>.</summary>
    public void SetActionRequired(string route, IEnumerable<string> ids)
        => Change(route, () =>
        {
            var set = new HashSet<string>(ids.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal);
            if (set.Count == 0) _actionRequired.Remove(route);
            else _actionRequired[route] = set;
        });

    /// <summary>Notes an unseen informational item on the route (noticed at <paramref name="notedAt"/>).</summary>
    public void NoteInformational(string route, string id, DateTimeOffset notedAt)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        Change(route, () =>
        {
            if (!_informational.TryGetValue(route, out var items))
                _informational[route] = items = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            items.TryAdd(id, notedAt);
        });
    }

    /// <summary>The route's informational ids not seen yet.</summary>
    public IReadOnlyCollection<string> UnseenInformational(string route)
    {
        lock (_gate)
        {
            return _informational.TryGetValue(route, out var items)
                ? items.Keys.ToArray()
                : Array.Empty<string>();
        }
    }

    /// <summary>Marks the route's informational items <paramref name="ids"/> as seen.</summary>
    public void MarkSeen(string route, IEnumerable<string> ids)
    {
        var seen = ids.ToArray();
        Change(route, () =>
        {
            if (!_informational.TryGetValue(route, out var items)) return;
            foreach (var id in seen) items.Remove(id);
            if (items.Count == 0) _informational.Remove(route);
        });
    }

    /// <summary>Clears every route (an account or scope change).</summary>
    public void Reset()
    {
        List<string> routes;
        lock (_gate)
        {
            routes = _actionRequired.Keys.Concat(_informational.Keys).Distinct(StringComparer.Ordinal).ToList();
            _actionRequired.Clear();
            _informational.Clear();
        }
        foreach (var route in routes)
            CountChanged?.Invoke(route, 0);
    }

    private void Change(string route, Action mutate)
    {
        int before, after;
        lock (_gate)
        {
            before = CountForLocked(route);
            mutate();
            after = CountForLocked(route);
        }
        if (before != after)
            CountChanged?.Invoke(route, after);
    }

    private int CountForLocked(string route)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (_actionRequired.TryGetValue(route, out var required)) ids.UnionWith(required);
        if (_informational.TryGetValue(route, out var informational)) ids.UnionWith(informational.Keys);
        return ids.Count;
    }
}
