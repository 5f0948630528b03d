/*
 * Issues and redeems single-use, two-minute ECDH key challenges per device, then checks a
 * presented proof against the redeemed key. Issue creates a P-256 key pair, files its private half
 * under a random hex ID and returns only the public half. The store keeps at most one challenge
 * per device and a bounded total, dropping the oldest first. TryConsume removes an entry as soon
 * as it is found, so each challenge is spent once whether or not it passes. ConsumedDeviceKeyProof
 * wraps the redeemed key with the device, purpose and candidate origins, and owns its disposal.
 */
using System.Security.Cryptography;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;

namespace VellaTor.Server;

/// <summary>
/// In-memory, single-use, time-limited device key-possession challenges. The
/// server keeps the normally-discarded ephemeral ECDH private key so authenticated
/// requests, pairing and device-record edits can prove the canonical private
/// `device.keys` possession without the server ever holding that key or its mnemonic.
/// </summary>
internal sealed class DeviceKeyChallengeStore
{
    /// <summary>
    /// Issue adds this to the caller's nowUtc; a challenge whose expiry is at or before the current
    /// time is treated as gone.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    public const int DefaultMaxOutstanding = 20_000;
    private static readonly TimeSpan EvictionNoticeInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// All the collections below are read and changed only under _gate.
    /// </summary>
    private readonly int _maxOutstanding;
    private readonly object _gate = new();
    /// <summary>
    /// Maps each challenge ID to its entry, which holds the private key.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a device to its one outstanding challenge ID.
    /// </summary>
    private readonly Dictionary<string, string> _byDevice = new(StringComparer.Ordinal);
    /// <summary>
    /// Challenge IDs in issue order, oldest at the head, so pruning and eviction work from the
    /// front.
    /// </summary>
    private readonly LinkedList<string> _order = new();
    private DateTimeOffset _lastEvictionNoticeUtc = DateTimeOffset.MinValue;

    public DeviceKeyChallengeStore(int maxOutstanding = DefaultMaxOutstanding)
    {
        // Zero or negative input becomes 1, so at least one challenge can always be outstanding.
        _maxOutstanding = Math.Max(1, maxOutstanding);
    }

    /// <summary>Outstanding challenges.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    public DeviceKeyChallenge Issue(string deviceId, DateTimeOffset nowUtc, out int evictedLive)
    {
        evictedLive = 0;
        // The key and ID are made before taking the lock, so the lock covers only the bookkeeping.
        var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var challengeIdBytes = RandomNumberGenerator.GetBytes(16);
        // 16 random bytes give a 32-character lowercase hex ID.
        var challengeId = Convert.ToHexString(challengeIdBytes).ToLowerInvariant();
        var expiresAt = nowUtc.Add(Lifetime);
        lock (_gate)
        {
            // A device's earlier challenge is replaced and is not counted in evictedLive.
            if (_byDevice.TryGetValue(deviceId, out var existingChallengeId))
            {
                RemoveLocked(existingChallengeId);
            }
            // Expired entries are pruned from the oldest end, stopping at the first one still
            // live.
            while (_order.First is { } expiredHead && _entries[expiredHead.Value].ExpiresAtUtc <= nowUtc)
            {
                RemoveLocked(expiredHead.Value);
            }
            // If the store is still full, live entries go oldest first and are counted; with a
            // limit of 3 and 3 live entries, one is removed and evictedLive becomes 1.
            while (_entries.Count >= _maxOutstanding && _order.First is { } head)
            {
                RemoveLocked(head.Value);
                evictedLive++;
            }
            var node = _order.AddLast(challengeId);
            _entries[challengeId] = new Entry(deviceId, ecdh, expiresAt, node);
            _byDevice[deviceId] = challengeId;
        }
        // Only the public key leaves, as base64 SPKI; the private key stays in the entry.
        var challenge = new DeviceKeyChallenge(challengeId, Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()), expiresAt);
        return challenge;
    }

    /// <summary>
    /// Rate-limits notices: the first call returns true because the last notice starts at MinValue;
    /// then true at 12:00, false at 12:05, true again at 12:10.
    /// </summary>
    public bool TryTakeEvictionNotice(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            if (nowUtc - _lastEvictionNoticeUtc < EvictionNoticeInterval)
            {
                return false;
            }
            _lastEvictionNoticeUtc = nowUtc;
            return true;
        }
    }

    public ECDiffieHellman? TryConsume(string? challengeId, string deviceId, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(challengeId))
        {
            return null;
        }
        Entry entry;
        lock (_gate)
        {
            // The ID is trimmed before lookup, matching the trimmed ID that From stores.
            if (!_entries.TryGetValue(challengeId.Trim(), out entry!))
            {
                return null;
            }
            // Detached before the expiry and device checks, so a late or wrong-device attempt
            // still spends the challenge.
            Detach(challengeId.Trim(), entry);
        }
        if (entry.ExpiresAtUtc <= nowUtc || !string.Equals(entry.DeviceId, deviceId, StringComparison.Ordinal))
        {
            // A rejected key is disposed here; an accepted one passes to the caller, which must
            // dispose it.
            entry.Ephemeral.Dispose();
            return null;
        }
        return entry.Ephemeral;
    }

    private void RemoveLocked(string challengeId)
    {
        if (_entries.TryGetValue(challengeId, out var entry))
        {
            Detach(challengeId, entry);
            entry.Ephemeral.Dispose();
        }
    }

    /// <summary>
    /// Does not dispose the key; RemoveLocked disposes it, while TryConsume hands it out.
    /// </summary>
    private void Detach(string challengeId, Entry entry)
    {
        _entries.Remove(challengeId);
        _order.Remove(entry.Node);
        // The device mapping is cleared only while it still names this challenge, so removing an
        // older entry cannot drop a newer one.
        if (_byDevice.TryGetValue(entry.DeviceId, out var current) && string.Equals(current, challengeId, StringComparison.Ordinal))
        {
            _byDevice.Remove(entry.DeviceId);
        }
    }

    /// <summary>
    /// Node is kept so an entry can be unlinked from _order without searching the list.
    /// </summary>
    private sealed record Entry(string DeviceId, ECDiffieHellman Ephemeral, DateTimeOffset ExpiresAtUtc, LinkedListNode<string> Node);
}

/// <summary>A consumed challenge ready to verify against a device's stored key.</summary>
internal sealed class ConsumedDeviceKeyProof : IDisposable
{
    private readonly System.Security.Cryptography.ECDiffieHellman _ephemeral;
    private readonly string _deviceId;
    private readonly string _challengeId;
    private readonly string _proof;
    private readonly string _purpose;
    private readonly IReadOnlyList<string> _origins;

    private ConsumedDeviceKeyProof(System.Security.Cryptography.ECDiffieHellman ephemeral, string deviceId,
        string challengeId, string proof, string purpose, IReadOnlyList<string> origins)
    {
        _ephemeral = ephemeral;
        _deviceId = deviceId;
        _challengeId = challengeId;
        _proof = proof;
        _purpose = purpose;
        _origins = origins;
    }

    /// <summary>
    /// An incomplete payload returns null without touching the store, so no challenge is spent.
    /// </summary>
    public static ConsumedDeviceKeyProof? From(DeviceKeyChallengeStore store, DeviceKeyProofPayload? payload,
        string deviceId, string purpose, DateTimeOffset nowUtc, IReadOnlyList<string> origins)
    {
        if (!IsPresented(payload))
        {
            return null;
        }
        var ephemeral = store.TryConsume(payload!.ChallengeId, deviceId, nowUtc);
        return ephemeral is null
            ? null
            : new ConsumedDeviceKeyProof(ephemeral, deviceId, payload.ChallengeId!.Trim(), payload.Proof!.Trim(), purpose, origins);
    }

    public static bool IsPresented(DeviceKeyProofPayload? payload)
        => payload is not null && !string.IsNullOrWhiteSpace(payload.ChallengeId) && !string.IsNullOrWhiteSpace(payload.Proof);

    /// <summary>
    /// Origins are tried in list order and the first match returns true.
    /// </summary>
    public bool Verify(string storedDeviceSpkiBase64)
    {
        foreach (var origin in _origins)
        {
            if (DeviceKeyPossessionProof.Verify(_ephemeral, storedDeviceSpkiBase64, origin, _deviceId, _challengeId, _purpose, _proof))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Public request/instance origins accepted for an authenticated device
    /// proof. The challenge, device ID and purpose still bind what is authorized;
    /// these origins bind the verification context to this tenant hostname.</summary>
    public static IReadOnlyList<string> KeyProofOrigins(string? requestHost, string? publicUrl)
    {
        // Capacity matches the five possible additions.
        var origins = new List<string>(5);
        void Add(string? value)
        {
            var normalized = DeviceKeyPossessionProof.NormalizeOrigin(value);
            // Empty normalized values and repeats are skipped, so the request host comes first,
            // then the public URL, then the fixed origins.
            if (normalized.Length > 0 && !origins.Contains(normalized, StringComparer.Ordinal))
            {
                origins.Add(normalized);
            }
        }
        Add(requestHost);
        Add(publicUrl);
        // Public sync origin and the internal renderer identity.
        Add("https://vellator.example");
        Add("https://origin.vellator.example");
        // Compatibility with already-pinned /ui builds that vend the pre-branding origin.
        Add("https://sync.legacy-origin.example");
        return origins;
    }

    /// <summary>
    /// Disposes the redeemed key; Verify is not usable afterwards.
    /// </summary>
    public void Dispose() => _ephemeral.Dispose();
}
