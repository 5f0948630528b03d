using System;
using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The Mac notification route registry, held behind a lock because activations and new
/// notifications can arrive from different threads. The route string never crosses into the OS:
/// it stays here in process memory behind an opaque token and is resolved with single use, so a
/// registry reset or an expired entry never yields a stale navigation request.
///
/// Every entry carries an absolute deadline, and the registry prunes expired entries on every
/// access. The capacity bounds the other failure mode, a burst of notifications that are never
/// activated, which would otherwise pin one route per notification for the whole process lifetime.
/// </summary>
internal sealed class NotificationActivationRegistry
{
    /// <summary>
    /// How long an issued route stays redeemable. After a restart the in-memory registry is
    /// empty, so no token issued earlier resolves.
    /// </summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(24);

    private sealed record Entry(string Route, DateTimeOffset ExpiresAt);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _routes = new(StringComparer.Ordinal);
    private readonly Func<DateTimeOffset> _clock;
    private readonly int _capacity;
    private readonly TimeSpan _lifetime;

    internal NotificationActivationRegistry(
        Func<DateTimeOffset>? clock = null, int capacity = 512, TimeSpan? lifetime = null)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _capacity = capacity;
        _lifetime = lifetime ?? DefaultLifetime;
        if (_lifetime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(lifetime));
    }

    /// <summary>Registers a route and returns its single-use token.</summary>
    internal string Add(string route)
    {
        lock (_gate)
        {
            var now = _clock();
            Prune(now);
            // When full, the entry with the earliest deadline goes first; with one fixed lifetime
            // that is the oldest token, so a burst keeps only the newest capacity routes.
            if (_routes.Count >= _capacity)
                _routes.Remove(_routes.MinBy(pair => pair.Value.ExpiresAt).Key);
            // A fresh 32-hex-digit GUID per call, so registering the same route twice yields two
            // independent tokens.
            var token = Guid.NewGuid().ToString("N");
            // The deadline is fixed at issue time from the injected clock, so a test clock can
            // expire entries without waiting.
            _routes[token] = new Entry(MacNativeNotifier.NormalizeRoute(route), now + _lifetime);
            return token;
        }
    }

    internal bool Contains(string token)
    {
        lock (_gate)
        {
            Prune(_clock());
            return _routes.ContainsKey(token);
        }
    }

    /// <summary>
    /// Redeems a token, removing it whether or not navigation succeeds: a click retried after a
    /// navigation failure must not reopen a route the user never saw succeed.
    /// </summary>
    internal bool TryResolve(string token, out string route)
    {
        lock (_gate)
        {
            Prune(_clock());
            // Remove both checks and consumes, so of two concurrent activations for one token
            // exactly one gets the route.
            if (_routes.Remove(token, out var entry))
            {
                route = entry.Route;
                return true;
            }
            // Failure hands back an empty route, never null, so callers must check the result
            // instead of the out value.
            route = string.Empty;
            return false;
        }
    }

    internal int Count
    {
        get
        {
            lock (_gate)
            {
                Prune(_clock());
                return _routes.Count;
            }
        }
    }

    internal void Remove(string token)
    {
        // Unlike the other members this skips pruning; removing an absent token is a no-op.
        lock (_gate) _routes.Remove(token);
    }

    internal void Clear()
    {
        lock (_gate) _routes.Clear();
    }

    private void Prune(DateTimeOffset now)
    {
        // Keys are copied to an array first because a Dictionary cannot be modified while it is
        // being enumerated.
        foreach (var key in _routes.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToArray())
            _routes.Remove(key);
    }
}
