using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Remembers that the running desktop process has completed interactive verification for a specific peer
/// and its exact delegated key set. A short clock-injectable lifetime bounds how long that verification is
/// reused, while a fingerprint of the peer device key and the hash of its exported public key set prevents
/// reuse of that old authorization for a different set. Invalidate deliberately clears it.
/// </summary>
internal sealed class LocalKeyVerificationCache
{
    internal static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(60);
    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private string? _fingerprint;
    private DateTimeOffset _verifiedAt;

    public LocalKeyVerificationCache(TimeSpan ttl, Func<DateTimeOffset>? clock = null) { _ttl = ttl; _clock = clock ?? (() => DateTimeOffset.UtcNow); }
    internal static string Fingerprint(string devicePublicKey, ContactClipboardKeySet keySet) => devicePublicKey + ":" + Convert.ToHexString(keySet.ExportPublic().Hash());
    /// <summary>
    /// The clock is read outside the lock. A clock that reads earlier than _verifiedAt counts as
    /// stale. With a 60 s TTL, a mark at 12:00:00 is fresh until just before 12:01:00.
    /// </summary>
    internal bool IsFresh(string fingerprint) { var now = _clock(); lock (_gate) return _fingerprint == fingerprint && now >= _verifiedAt && now - _verifiedAt < _ttl; }
    internal void MarkVerified(string fingerprint) { var now = _clock(); lock (_gate) { _fingerprint = fingerprint; _verifiedAt = now; } }
    /// <summary>
    /// Only the fingerprint is cleared. With it null, no non-null fingerprint can match.
    /// </summary>
    internal void Invalidate() { lock (_gate) _fingerprint = null; }
}
