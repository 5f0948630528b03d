using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace VellaTor.Core.Auth;

/// <summary>
/// In-memory record of which login links this process asked for. "auth:" and "intent:" keys share
/// one timestamp map.
/// </summary>
public sealed class SolicitedAuthLinkTracker
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Process-wide instance using the 15-minute default TTL.
    /// </summary>
    public static SolicitedAuthLinkTracker Default { get; } = new();

    private readonly TimeSpan _ttl;
    public SolicitedAuthLinkTracker() : this(DefaultTtl) { }
    private readonly ConcurrentDictionary<string, DateTimeOffset> _solicitedUtc = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _intentAuthId = new(StringComparer.Ordinal);

    public SolicitedAuthLinkTracker(TimeSpan ttl)
    {
        _ttl = ttl;
    }

    public void Record(string authId)
    {
        Record(authId, DateTimeOffset.UtcNow);
    }

    public string CreateIntent()
    {
        var intent = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        RecordKey("intent:", intent, DateTimeOffset.UtcNow);
        return intent;
    }

    /// <summary>Authoritative phase‑1 intent→authId mapping, consumed by <see cref="IsSolicited(string, string)"/>.</summary>
    public void BindIntent(string clientIntent, string authId)
    {
        var normalizedIntent = Normalize(clientIntent);
        var normalizedAuthId = Normalize(authId);
        if (normalizedIntent is not null && normalizedAuthId is not null)
        {
            // The binding carries no timestamp of its own. It is dropped only when the sweep
            // expires the matching intent entry.
            _intentAuthId[normalizedIntent] = normalizedAuthId;
        }
    }

    /// <summary>Drop all binding state.</summary>
    public void Clear()
    {
        _solicitedUtc.Clear();
        _intentAuthId.Clear();
    }

    internal void Record(string authId, DateTimeOffset nowUtc)
    {
        RecordKey("auth:", authId, nowUtc);
    }

    public bool IsSolicited(string authId)
    {
        return IsSolicited(authId, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Attribution for a login link: either the recorded authId or a recorded client intent
    /// may match. An intent bound to an authId only attributes that authId.
    /// </summary>
    public bool IsSolicited(string authId, string? clientIntent)
    {
        // One clock read for both key spaces — consistent expiry decision.
        var nowUtc = DateTimeOffset.UtcNow;
        SweepExpired(nowUtc);
        // A recorded authId is accepted whatever intent accompanies it.
        if (ContainsKey("auth:", authId, nowUtc))
        {
            return true;
        }

        if (!ContainsKey("intent:", clientIntent, nowUtc))
        {
            return false;
        }

        // An unbound intent attributes any authId; a bound one must match exactly.
        return !_intentAuthId.TryGetValue(Normalize(clientIntent)!, out var boundAuthId)
            || string.Equals(boundAuthId, Normalize(authId), StringComparison.Ordinal);
    }

    internal bool IsSolicited(string authId, DateTimeOffset nowUtc)
    {
        SweepExpired(nowUtc);
        return ContainsKey("auth:", authId, nowUtc);
    }

    private void RecordKey(string prefix, string? value, DateTimeOffset nowUtc)
    {
        var key = Normalize(value);
        if (key is not null)
        {
            // Recording the same key again refreshes its timestamp.
            _solicitedUtc[prefix + key] = nowUtc;
        }
    }

    private bool ContainsKey(string prefix, string? value, DateTimeOffset nowUtc)
    {
        var key = Normalize(value);
        return key is not null
            && _solicitedUtc.TryGetValue(prefix + key, out var solicitedUtc)
            && nowUtc - solicitedUtc <= _ttl;
    }

    private void SweepExpired(DateTimeOffset nowUtc)
    {
        foreach (var entry in _solicitedUtc)
        {
            if (nowUtc - entry.Value > _ttl)
            {
                // Removing during enumeration is allowed on ConcurrentDictionary.
                _solicitedUtc.TryRemove(entry.Key, out _);
                // Intent bindings share the TTL: a never-completed phase 1 must not leave its
                // intent redeemable for a later unrelated callback.
                if (entry.Key.StartsWith("intent:", StringComparison.Ordinal))
                {
                    _intentAuthId.TryRemove(entry.Key["intent:".Length..], out _);
                }
            }
        }
    }

    private static string? Normalize(string? value)
    {
        // Keys are trimmed but stay case-sensitive, so "abc " matches "abc" and "ABC" does not.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
