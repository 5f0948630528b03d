/*
 * Tracks failure streaks per route so callers can tell a young, transient failure from a lasting
 * one. Each route is normalized by collapsing every non-literal segment to {id}, and the streak is
 * stored in a process-wide concurrent dictionary. A failure arriving more than StreakResetGap
 * after the previous one starts a new streak. A failure stays retryable only while its streak is
 * younger than NoLongerTransientAfter. ResetForTests clears all streaks.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VellaTor.Server.ContactClipboard;

internal static class ContactClipboardFailureStreak
{
    internal static readonly TimeSpan StreakResetGap = TimeSpan.FromMinutes(2);

    internal static readonly TimeSpan NoLongerTransientAfter = TimeSpan.FromMinutes(2);

    private static readonly ConcurrentDictionary<string, Streak> Streaks = new(StringComparer.Ordinal);

    // Bounded literal template-segment set (route-shaped: /contact-clipboard/v1/offers/me,
    // /contact-clipboard/v1/contacts/keyset/reset, /contact-clipboard/v1/device-grants/incoming/*,
    // /contact-clipboard/v1/device-grants/sent/*/claim, /contact-clipboard/v1/offers/sent/*/content,
    // /contact-clipboard/v1/offers/sent/*/copied, /contact-clipboard/v1/offers/incoming/*/decline,
    // /contact-clipboard/v1/offers/sent/*/recall). Any segment not in this set is treated as a
    // runtime identifier (offerId / grantId / participantId / ownerUserId UUIDs).
    private static readonly HashSet<string> RouteLiterals = new(new[]
    {
        "contact-clipboard",
        "v1",
        "offers",
        "me",
        "contacts",
        "keyset",
        "reset",
        "device-grants",
        "incoming",
        "sent",
        "claim",
        "content",
        "copied",
        "decline",
        "recall",
    }, StringComparer.Ordinal);

    internal static string NormalizeRoute(string routeKey)
    {
        if (string.IsNullOrEmpty(routeKey))
        {
            return "(unknown)";
        }

        // Empty segments are dropped, so "/contact-clipboard/v1/offers/sent/abc/copied" and
        // "contact-clipboard//v1/offers/sent/xyz/copied" both become
        // "/contact-clipboard/v1/offers/sent/{id}/copied".
        var segments = routeKey.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segments.Length; i++)
        {
            if (!RouteLiterals.Contains(segments[i]))
            {
                segments[i] = "{id}";
            }
        }

        return "/" + string.Join('/', segments);
    }

    internal static bool RecordFailureAndIsRetryable(string routeKey, DateTimeOffset nowUtc)
    {
        string normalized = NormalizeRoute(routeKey);
        // The static lambdas receive nowUtc as the factory argument instead of capturing it.
        Streak streak = Streaks.AddOrUpdate(
            normalized,
            static (_, now) => new Streak(now, now),
            static (_, existing, now) => now - existing.LastFailureUtc > StreakResetGap
                ? new Streak(now, now)
                : existing with { LastFailureUtc = now },
            nowUtc);
        // Example: failures at 0:00 and 1:30 share a streak, and at 2:10 the streak is 2:10 old,
        // so the result is false. A failure at 4:30 comes 2:20 after the last one, which resets
        // the streak and returns true. A gap of exactly two minutes keeps the streak, and an age
        // of exactly two minutes is not retryable.
        return nowUtc - streak.FirstFailureUtc < NoLongerTransientAfter;
    }

    internal static void ResetForTests()
    {
        Streaks.Clear();
    }

    private sealed record Streak(DateTimeOffset FirstFailureUtc, DateTimeOffset LastFailureUtc);
}
