using System.Collections.Concurrent;
using System.Threading;
using VellaTor.Core.Auth;

/// <summary>
/// Collapses concurrent shared-bay anonymous-auth renewals for one device.
/// </summary>
/// <remarks>
/// <para>
/// Two simultaneous lock attempts on the same Zombie bay used to mint twice.
/// The device had no user session before the first call committed, so it sent
/// no authorisation header on the second call and useIfExists created another
/// grant. The next request from one client then rejected the other client's
/// token and the pair could not recover without removing both grants.
/// </para>
/// <para>
/// The first request for a device mints a grant and caches the exact token
/// response. Concurrent and immediate repeat requests reuse that response.
/// A completed useIfExists mint usually returns no notification state, so
/// this also avoids turning a lock pair into a status and notification poll
/// storm. The cache holds render-provider tokens only and lives in process.
/// A public restart merely mints once under the new process.
/// </para>
/// </remarks>
internal static class AnonymousAuthCoalescer
{
    /// <summary>
    /// One semaphore per device, created on first use and never removed, so every caller for a
    /// device shares the same instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DeviceLocks = new();
    private static readonly ConcurrentDictionary<string, Entry> Cache = new();

    /// <summary>Acquires the per-device anonymous-auth lock.</summary>
    internal static SemaphoreSlim LockFor(string deviceId) =>
        DeviceLocks.GetOrAdd(deviceId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Returns the cached grant when it is still inside the grace window, letting a repeat request
    /// skip minting.
    /// </summary>
    internal static bool TryGetFresh(
        string deviceId,
        string userId,
        DateTimeOffset nowUtc,
        TimeSpan grace,
        out CachedTokens tokens)
    {
        // A hit needs the same device, the same user and an age within grace; a cached grant for
        // another user is never handed back.
        if (Cache.TryGetValue(deviceId, out var entry)
            && entry.Tokens.UserId == userId
            && nowUtc - entry.MintedAtUtc <= grace)
        {
            tokens = entry.Tokens;
            return true;
        }

        // The out value is null on a miss and must only be read when the method returns true.
        tokens = null!;
        return false;
    }

    internal static void Store(
        string deviceId,
        string userId,
        AuthSessionTokens tokens,
        DateTimeOffset nowUtc)
    {
        // Overwrites any earlier entry, so a device holds at most one cached grant and the grace
        // clock restarts at nowUtc.
        Cache[deviceId] = new Entry(
            new CachedTokens(
                userId,
                tokens.AccessToken,
                tokens.AccessTokenExpiresAtUtc,
                tokens.RefreshToken,
                tokens.RefreshTokenExpiresAtUtc),
            nowUtc);
    }

    internal sealed record CachedTokens(
        string UserId,
        string AccessToken,
        DateTimeOffset AccessTokenExpiresAtUtc,
        string RefreshToken,
        DateTimeOffset RefreshTokenExpiresAtUtc);

    private sealed record Entry(CachedTokens Tokens, DateTimeOffset MintedAtUtc);
}
