using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;

namespace VellaTor.Server;

/// <summary>
/// The caller's plan tier for the sync transfer window, and the header that carries it.
/// </summary>
internal static class CallerPlanTier
{
    internal const string HeaderName = "X-VellaTor-Caller-Plan-Tier";
    internal const string Free = "free";
    internal const string Pro = "pro";

    /// <summary>
    /// The transfer tier basis: <c>pro</c> when either the effective or the personal plan is not
    /// free, and free only when both are free.
    /// </summary>
    internal static string From(string effectivePlan, string personalPlan)
    {
        var normalizedEffective = PlanEntitlements.Normalize(effectivePlan);
        var normalizedPersonal = PlanEntitlements.Normalize(personalPlan);
        // Compared after normalization: free and pro gives pro; only free and free gives free.
        return normalizedEffective != Free || normalizedPersonal != Free ? Pro : Free;
    }

    /// <summary>
    /// Resolves the tier basis from a lookup; <c>null</c> when the lookup found no plans or
    /// failed. A failure other than cancellation is captured as a notice.
    /// </summary>
    internal static async Task<string?> ResolveAsync(Func<Task<(string EffectivePlan, string PersonalPlan)?>> readPlans)
    {
        try
        {
            var plans = await readPlans();
            return plans is { } p ? From(p.EffectivePlan, p.PersonalPlan) : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Telemetry.CaptureNotice(
                $"sync-snapshot caller plan tier lookup failed: {ex.GetType().Name}",
                "sync", ["sync-snapshot-caller-plan-tier-failed"]);
            return null;
        }
    }
}

/// <summary>
/// Caches each user's resolved plan tier for a short time. Unresolved answers are not cached, and
/// the cache is cleared whenever it reaches its size bound.
/// </summary>
internal sealed class CallerPlanTierCache
{
    public CallerPlanTierCache(Func<DateTimeOffset>? clock = null, TimeSpan? ttl = null, int maxEntries = 10_000)
    {
        _maxEntries = maxEntries;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _ttl = ttl ?? TimeSpan.FromSeconds(60);
        _entries = new(StringComparer.Ordinal);
    }

    internal int Count => _entries.Count;

    /// <summary>
    /// Returns the cached tier while fresh; otherwise resolves it (see
    /// <see cref="CallerPlanTier.ResolveAsync"/> for the null contract) and caches only a
    /// resolved answer.
    /// </summary>
    internal async Task<string?> GetAsync(string userId, Func<Task<string?>> resolve)
    {
        var now = _clock();
        // Strictly less: an entry exactly one ttl old is resolved again.
        if (_entries.TryGetValue(userId, out var hit) && now - hit.CachedAtUtc < _ttl) return hit.Tier;
        var tier = await resolve();
        if (tier is null)
        {
            // Drops any stale tier so a failed lookup leaves nothing behind for this user.
            _entries.TryRemove(userId, out _);
            return null;
        }
        // Clearing all entries at the bound keeps memory bounded; every user then resolves afresh.
        if (_entries.Count >= _maxEntries)
            _entries.Clear();
        // Stamped with the time before resolving, so the ttl counts from when the lookup began.
        _entries[userId] = (tier, now);
        return tier;
    }

    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private readonly ConcurrentDictionary<string, (string Tier, DateTimeOffset CachedAtUtc)> _entries;
}
