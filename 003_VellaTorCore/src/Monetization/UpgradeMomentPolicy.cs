using System;

namespace VellaTor.Core.Monetization;

/// <summary>
/// Result of deciding whether a passive (automatic) Pro upsell may
/// surface right now, with the reason for the decision.
/// </summary>
public sealed record UpgradeMomentDecision(bool Show, string Reason);

public static class UpgradeMomentPolicy
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromDays(7);

    public const int SessionAutoShowCap = 1;

    /// <summary>
    /// The reason names only the first failing check, in this order. A caller whose moment itself
    /// proves first value (a second device connected) may leave <paramref name="firstValueDone"/> out.
    /// </summary>
    public static UpgradeMomentDecision CanAutoShow(
        DateTimeOffset nowUtc,
        DateTimeOffset? lastShownUtc,
        int sessionAutoShownCount,
        bool healthOk,
        bool firstValueDone = true)
    {
        // Protect first-run experience: no surprise upsell before the user has
        // seen the app work for them.
        if (!firstValueDone) return new UpgradeMomentDecision(false, "first_run_mute");
        if (!healthOk) return new UpgradeMomentDecision(false, "unhealthy");
        if (sessionAutoShownCount >= SessionAutoShowCap) return new UpgradeMomentDecision(false, "session_cap");
        // A null last-show time passes. Exactly 7 days after the last show is allowed, but 6 days
        // 23 hours is not.
        if (lastShownUtc is { } last && nowUtc - last < Cooldown) return new UpgradeMomentDecision(false, "cooldown");
        return new UpgradeMomentDecision(true, "ok");
    }
}
