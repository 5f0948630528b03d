using System.Collections.Concurrent;

namespace VellaTor.Server.ContactClipboard;

internal static class ContactClipboardFailureStreak
{
    /// <summary>
    /// A failure more than this after the previous one starts a fresh streak.
    /// </summary>
    internal static readonly TimeSpan StreakResetGap = TimeSpan.FromMinutes(2);
    /// <summary>
    /// This is measured from the streak's first failure. Failures at 0:00, 1:30 and 2:50 never
    /// leave a two-minute gap, so the one at 2:50 (170 s in) reads as non-transient.
    /// </summary>
    internal static readonly TimeSpan NoLongerTransientAfter = TimeSpan.FromMinutes(2);

    // Literal route segments the synthetic fail route and the data routes actually
    // use. Everything else is treated as an identifier whatever its shape — so the
    // stale id a client retries still collapses into its route's streak.
    private static readonly HashSet<string> RouteLiterals = new(StringComparer.Ordinal)
    {
        "contact-clipboard", "v1", "offers", "me", "contacts", "keyset", "reset", "device-grants",
        "incoming", "sent", "claim", "content", "copied", "decline", "recall", "shared", "received",
        "envelope-v2"
    };

    private sealed record Streak(DateTimeOffset FirstFailureUtc, DateTimeOffset LastFailureUtc);

    /// <summary>
    /// Streaks are process-wide and held only in memory, so all requests share them and they vanish
    /// on restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Streak> Streaks = new(StringComparer.Ordinal);

    /// <summary>
    /// The route with every identifier segment collapsed to {id}. A path-rebasing
    /// retry re-issues the same operation under a different offer id, and
    /// the per-row mitigations add another element each time a retry still fails —
    /// neither may split the streak, or retries past the second one read FATAL.
    /// Two different identifiers always normalize alike here, so a stale id and its
    /// successor collapse into one streak.
    /// </summary>
    internal static string NormalizeRoute(string routeKey) =>
        string.IsNullOrEmpty(routeKey)
            ? "(unknown)"
            : "/" + string.Join('/', routeKey
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(segment => RouteLiterals.Contains(segment) ? segment : "{id}"));

    /// <summary>
    /// Drops every recorded streak. The synthetic fail route keeps a process-wide
    /// streak by design (POST-TESTING.md 3.6.8); that survives across tests in one
    /// hosted factory, so a test exercising a genuinely FATAL 409 resets first and
    /// leaves no residue for the mitigation cases that run after it.
    /// </summary>
    internal static void ResetForTests() => Streaks.Clear();

    /// <summary>
    /// Records one failure against the route and reports whether it is still young
    /// enough to read as transient. The streak is keyed on the route — the failure
    /// class, not the offer — because the retries the state fix rebases are exactly
    /// that: each carries a different offer id, and a per-offer streak would star
    /// every one of them FATAL instead of the repeated one the spec names FATAL.
    /// </summary>
    internal static bool RecordFailureAndIsRetryable(string routeKey, DateTimeOffset nowUtc)
    {
        // ConcurrentDictionary may run these delegates more than once under contention. They only
        // build a value from their arguments, so a repeat is harmless.
        var streak = Streaks.AddOrUpdate(
            NormalizeRoute(routeKey),
            _ => new Streak(nowUtc, nowUtc),
            (_, existing) => nowUtc - existing.LastFailureUtc > StreakResetGap
                ? new Streak(nowUtc, nowUtc)
                : existing with { LastFailureUtc = nowUtc });

        // The comparison is strict, so a failure exactly two minutes after the first no longer
        // counts as transient.
        return nowUtc - streak.FirstFailureUtc < NoLongerTransientAfter;
    }
}
