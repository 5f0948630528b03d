/*
 * Issues short-lived per-device ECDH challenges and hands the ephemeral private key back exactly
 * once when the matching device presents the challenge id, then wraps that key with the request
 * context to check a possession proof. Issue sweeps expired entries and evicts the oldest live
 * ones at the cap. TryConsume moves ownership of the key to the caller. ConsumedDeviceKeyProof
 * then owns it until Dispose. All store state sits behind one lock, and the three collections must
 * change together.
 */
using System.Security.Cryptography;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;

namespace VellaTor.Server;

internal sealed record DeviceKeyChallenge(
    string ChallengeId,
    string ServerPublicKey,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// One outstanding device-key challenge per device. The store keeps the
/// ephemeral private key until TryConsume takes it for the matching
/// device + challenge id.
/// </summary>
internal sealed class DeviceKeyChallengeStore
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Node points into _order so Detach can unlink the entry without a list search.
    /// </summary>
    private sealed record Entry(
        string DeviceId,
        ECDiffieHellman Ephemeral,
        DateTimeOffset ExpiresAtUtc,
        LinkedListNode<string> Node);

    private readonly object _gate = new();
    private readonly int _maxOutstanding;
    /// <summary>
    /// _entries, _byDevice and _order describe the same set of live challenges: every key in
    /// _entries has one node in _order, in issue order.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _byDevice = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _order = new();
    private DateTimeOffset _lastEvictionNoticeUtc = DateTimeOffset.MinValue;

    public DeviceKeyChallengeStore(int maxOutstanding = DefaultMaxOutstanding)
    {
        // A cap of zero or below is raised to 1 so Issue always has room for the new entry.
        _maxOutstanding = Math.Max(1, maxOutstanding);
    }

    public const int DefaultMaxOutstanding = 20_000;

    public int Count
    {
        get
        {
            lock (_gate)
                return _entries.Count;
        }
    }

    /// <summary>
    /// Issue a fresh challenge for the device, replacing any outstanding one.
    /// Expired entries are swept first; while the store is still at its cap,
    /// the oldest entries are evicted and counted in <paramref name="evictedLive"/>.
    /// </summary>
    public DeviceKeyChallenge Issue(string deviceId, DateTimeOffset nowUtc, out int evictedLive)
    {
        evictedLive = 0;
        // Key generation and the random id happen outside the lock to keep the critical section
        // short.
        var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var challengeId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            .ToLowerInvariant();
        var expiresAt = nowUtc.Add(Lifetime);

        lock (_gate)
        {
            // Removing the device's earlier challenge first keeps at most one outstanding
            // challenge per device.
            if (_byDevice.TryGetValue(deviceId, out var priorChallengeId))
                RemoveLocked(priorChallengeId);

            // Every entry gets the same Lifetime, so the front of _order is the earliest issued;
            // the sweep stops at the first entry that has not expired.
            while (_order.First is { } oldest && _entries[oldest.Value].ExpiresAtUtc <= nowUtc)
                RemoveLocked(oldest.Value);

            // Expired entries are already gone, so anything evicted here was still live. Example:
            // with a cap of 1 and one live challenge for another device, that entry is removed and
            // evictedLive becomes 1.
            while (_entries.Count >= _maxOutstanding && _order.First is { } evictedFifo)
            {
                RemoveLocked(evictedFifo.Value);
                evictedLive++;
            }

            var node = _order.AddLast(challengeId);
            _entries[challengeId] = new Entry(deviceId, ephemeral, expiresAt, node);
            _byDevice[deviceId] = challengeId;

            return new DeviceKeyChallenge(challengeId, Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()), expiresAt);
        }
    }

    /// <summary>
    /// Rate-limits eviction reports to one per EvictionNoticeInterval. The first call returns true
    /// because the last notice starts at MinValue.
    /// </summary>
    public bool TryTakeEvictionNotice(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            if (nowUtc - _lastEvictionNoticeUtc < EvictionNoticeInterval)
                return false;

            _lastEvictionNoticeUtc = nowUtc;
            return true;
        }
    }

    private static readonly TimeSpan EvictionNoticeInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Take the ephemeral private key for the given device challenge. Returns
    /// null when the challenge is unknown, belongs to another device, or has
    /// expired. Single-use: the entry is removed regardless of the caller's
    /// subsequent signature check.
    /// </summary>
    public ECDiffieHellman? TryConsume(string? challengeId, string deviceId, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(challengeId))
            return null;

        Entry entry;
        lock (_gate)
        {
            // Lookup uses the trimmed id, the same form ConsumedDeviceKeyProof keeps for
            // verification.
            if (!_entries.TryGetValue(challengeId.Trim(), out entry!))
                return null;
            // Detaches without disposing: the key either goes to the caller or is disposed below.
            // A wrong device or an expired entry still uses up the challenge.
            Detach(challengeId.Trim(), entry);
        }

        if (entry.ExpiresAtUtc <= nowUtc || !string.Equals(entry.DeviceId, deviceId, StringComparison.Ordinal))
        {
            entry.Ephemeral.Dispose();
            return null;
        }

        return entry.Ephemeral;
    }

    /// <summary>
    /// Caller must hold _gate. Unlike Detach, this also disposes the ephemeral key, so it is only
    /// for entries that will not be returned.
    /// </summary>
    private void RemoveLocked(string challengeId)
    {
        if (_entries.TryGetValue(challengeId, out var entry))
        {
            Detach(challengeId, entry);
            entry.Ephemeral.Dispose();
        }
    }

    private void Detach(string challengeId, Entry entry)
    {
        _entries.Remove(challengeId);
        _order.Remove(entry.Node);
        // The device mapping is cleared only if it still points at this challenge, so a newer
        // challenge for the same device keeps its mapping.
        if (_byDevice.TryGetValue(entry.DeviceId, out var current)
            && string.Equals(current, challengeId, StringComparison.Ordinal))
        {
            _byDevice.Remove(entry.DeviceId);
        }
    }
}

/// <summary>
/// Holds the consumed ephemeral and the request-bound context needed to check a
/// device's possession proof against its stored public key.
/// </summary>
internal sealed class ConsumedDeviceKeyProof : IDisposable
{
    private readonly ECDiffieHellman _ephemeral;
    private readonly string _deviceId;
    private readonly string _challengeId;
    private readonly string _proof;
    private readonly string _purpose;
    private readonly IReadOnlyList<string> _origins;

    private ConsumedDeviceKeyProof(
        ECDiffieHellman ephemeral,
        string deviceId,
        string challengeId,
        string proof,
        string purpose,
        IReadOnlyList<string> origins)
    {
        _ephemeral = ephemeral;
        _deviceId = deviceId;
        _challengeId = challengeId;
        _proof = proof;
        _purpose = purpose;
        _origins = origins;
    }

    /// <summary>
    /// Checks IsPresented before consuming, so a request without a challenge id or proof does not
    /// use up the device's outstanding challenge. The null-forgiving trims rely on that check.
    /// </summary>
    public static ConsumedDeviceKeyProof? From(DeviceKeyChallengeStore store, DeviceKeyProofPayload payload,
        string deviceId, string purpose, DateTimeOffset nowUtc, IReadOnlyList<string> origins)
    {
        if (!IsPresented(payload))
            return null;

        var ephemeral = store.TryConsume(payload.ChallengeId, deviceId, nowUtc);
        return ephemeral is null
            ? null
            : new ConsumedDeviceKeyProof(ephemeral, deviceId, payload.ChallengeId!.Trim(), payload.Proof!.Trim(), purpose, origins);
    }

    public static bool IsPresented(DeviceKeyProofPayload? payload)
        => payload is not null
           && !string.IsNullOrWhiteSpace(payload.ChallengeId)
           && !string.IsNullOrWhiteSpace(payload.Proof);

    /// <summary>
    /// Verify against the device's stored SPKI, trying each candidate origin
    /// the device may have signed.
    /// </summary>
    public bool Verify(string storedDeviceSpkiBase64)
    {
        // Returns on the first origin whose proof verifies. An empty origin list always yields
        // false.
        foreach (var origin in _origins)
        {
            if (DeviceKeyPossessionProof.Verify(_ephemeral, storedDeviceSpkiBase64, origin, _deviceId,
                    _challengeId, _purpose, _proof))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Request host and public URL come first, then the fixed origins. Each value is normalized,
    /// and empty or duplicate results (ordinal match) are skipped.
    /// </summary>
    public static IReadOnlyList<string> KeyProofOrigins(string? requestHost, string? publicUrl)
    {
        var origins = new List<string>(5);
        Add(requestHost);
        Add(publicUrl);
        Add("https://app.example");
        Add("https://origin.app.example");
        Add("https://sync.customer.example");
        return origins;

        void Add(string? value)
        {
            var normalized = DeviceKeyPossessionProof.NormalizeOrigin(value);
            if (normalized.Length > 0 && !origins.Contains(normalized, StringComparer.Ordinal))
                origins.Add(normalized);
        }
    }

    /// <summary>
    /// Releases the ephemeral key that TryConsume handed over, which this instance owns.
    /// </summary>
    public void Dispose() => _ephemeral.Dispose();
}
