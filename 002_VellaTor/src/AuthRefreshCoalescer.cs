using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Collapses concurrent refreshes that present the same refresh token.
/// </summary>
/// <remarks>
/// <para>
/// Refresh tokens are single-use: the first refresh rotates the token and the
/// old one is revoked. A phone often has two calls arrive back to back on the
/// shared bay. Both held the same refresh token, the first rotated and the
/// second returned <c>auth_token_revoked</c>, which the client treated as
/// end-of-session and dropped the cached bundle. The server had in fact
/// issued a perfectly good new pair.
/// </para>
/// <para>
/// Two protections together. Concurrent refreshes for a device serialise on
/// a per-device semaphore. The presented refresh token carries its cached
/// result for a short grace window, so a refresh that lost the race still
/// receives the matching tokens rather than a revocation. The cache keeps at
/// most one entry per device: a refresh that serialised behind the lock
/// presents the token the winner just consumed, and storing a second entry
/// would pin an intermediate access token past that token's own expiry.
/// </para>
/// <para>
/// The cache lives in process memory and holds only render-provider
/// credentials. A public restart drops it, every device holds a good token
/// pair and simply refreshes on the next call.
/// </para>
/// </remarks>
internal static class AuthRefreshCoalescer
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DeviceLocks = new();

    /// <summary>
    /// Outer key is the device, inner key the presented refresh-token hash, so a lookup must match
    /// both.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>> Cache = new();

    /// <summary>Acquires the per-device refresh lock.</summary>
    internal static SemaphoreSlim LockFor(string deviceId) =>
        DeviceLocks.GetOrAdd(deviceId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Finds tokens the given refresh token was already exchanged for,
    /// while the result is inside the grace window.
    /// </summary>
    internal static bool TryGetFresh(
        string deviceId,
        string presentedRefreshTokenHash,
        DateTimeOffset nowUtc,
        TimeSpan grace,
        out CachedTokens tokens)
    {
        // The age check is inclusive: with a grace of two seconds, an entry stored at 10:00:00
        // still answers at 10:00:02 and misses at 10:00:02.001.
        if (Cache.TryGetValue(deviceId, out var byToken)
            && byToken.TryGetValue(presentedRefreshTokenHash, out var entry)
            && nowUtc - entry.MintedAtUtc <= grace)
        {
            tokens = entry.Tokens;
            return true;
        }

        // On a miss the out value is null and callers must go on to a real refresh.
        tokens = null!;
        return false;
    }

    /// <summary>
    /// Records the result of a refresh under the token it presented,
    /// pruning whatever that device had cached before.
    /// </summary>
    /// <remarks>
    /// Concurrent refreshes serialise on the per-device lock, so storing a
    /// second entry would do more harm than good. The refresh that lost the
    /// race presents the token the winner just consumed, and its response is
    /// replaced by the winner's tokens anyway. Left in place, the extra
    /// entry pins an intermediate access token past that token's own
    /// expiry, because this cache is consulted before validation.
    /// </remarks>
    internal static void Store(
        string deviceId,
        string presentedRefreshTokenHash,
        CachedTokens tokens,
        DateTimeOffset nowUtc)
    {
        // The inner dictionary is created once per device and survives InvalidateDevice only until
        // the outer entry is removed.
        var byToken = Cache.GetOrAdd(deviceId, _ => new ConcurrentDictionary<string, Entry>());
        // Pruning keeps only the presented hash, so after this loop the device has at most one
        // entry besides the one about to be written.
        foreach (var key in byToken.Keys)
        {
            // Ordinal comparison, so hashes that differ only by case are treated as distinct keys.
            if (!key.Equals(presentedRefreshTokenHash, StringComparison.Ordinal))
            {
                byToken.TryRemove(key, out _);
            }
        }

        // Writing after the prune means the newest refresh always wins; the grace clock starts at
        // nowUtc.
        byToken[presentedRefreshTokenHash] = new Entry(tokens, nowUtc);
    }

    /// <summary>
    /// Drops everything cached for a device.
    /// </summary>
    /// <remarks>
    /// Called when a session is revoked. Refresh consults this cache before
    /// it validates the session, so without the purge a revoked session could
    /// still answer within the grace window.
    /// </remarks>
    internal static void InvalidateDevice(string deviceId)
    {
        // Removes the whole per-device map in one step; a Store that runs afterwards starts a
        // fresh map.
        Cache.TryRemove(deviceId, out _);
    }

    /// <summary>Tokens a refresh returned, as the wire response carries them.</summary>
    internal sealed record CachedTokens(
        string AccessToken,
        DateTimeOffset AccessTokenExpiresAtUtc,
        string RefreshToken,
        DateTimeOffset RefreshTokenExpiresAtUtc);

    private sealed record Entry(CachedTokens Tokens, DateTimeOffset MintedAtUtc);
}
