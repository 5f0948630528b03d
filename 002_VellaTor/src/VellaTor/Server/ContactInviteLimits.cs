using System.Collections.Concurrent;
namespace VellaTor.Server;
// Anti-abuse limits for invitation links.
// Active links are capped per account; creates are rate-limited in a
// fixed window so a key cannot flood the invite table.
internal static class ContactInviteLimits
{
    internal const int DefaultMaxActivePerUser = 20;
    internal const int DefaultCreatesPerMinute = 10;

    private static readonly ConcurrentDictionary<string, (long Window, int Count)> Windows =
        new(StringComparer.Ordinal);

    internal static int MaxActivePerUser => EnvInt("VELLATOR_MAX_ACTIVE_CONTACT_INVITES", DefaultMaxActivePerUser);
    private static int CreatesPerMinute => EnvInt("VELLATOR_CONTACT_INVITE_CREATES_PER_MINUTE", DefaultCreatesPerMinute);

    private static int EnvInt(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var v) && v > 0 ? v : fallback;

    // True for a create request that is still within the caller's per-minute
    // budget, tracked in memory on this instance.
    internal static bool TryAcquireCreate(string userId, DateTimeOffset nowUtc)
    {
        // The window index is whole minutes since the Unix epoch, so the budget resets on each UTC
        // minute boundary rather than 60 seconds after the first create. For example, 119 seconds
        // and 120 seconds fall in windows 1 and 2.
        var window = nowUtc.ToUnixTimeSeconds() / 60;
        var limit = CreatesPerMinute;
        // AddOrUpdate may run a delegate more than once under contention. Every path sets allowed,
        // so the result comes from the run whose value was stored.
        var allowed = false;

        Windows.AddOrUpdate(userId,
            _ => { allowed = true; return (window, 1); },
            (_, current) =>
            {
                if (current.Window != window)
                {
                    allowed = true;
                    return (window, 1);
                }

                // A rejected request returns the stored entry unchanged, so refusals do not add to
                // the count.
                if (current.Count >= limit)
                {
                    allowed = false;
                    return current;
                }

                allowed = true;
                return (window, current.Count + 1);
            });

        // Bound the table in a busy process; stale windows are useless anyway.
        if (Windows.Count > 10000)
        {
            // Only entries from the current minute survive. Any other entry would be reset on its
            // next use anyway.
            foreach (var key in Windows.Where(kv => kv.Value.Window != window).Select(kv => kv.Key).ToList())
            {
                Windows.TryRemove(key, out _);
            }
        }

        return allowed;
    }
}
