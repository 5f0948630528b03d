namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The contact-send capability verdict's cache contract: a positive answer
/// stays as cached; a negative answer expires after 4 minutes so a recovered
/// peer re-opens within the 5-minute horizon. Absent (null) is honest UNKNOWN.
/// </summary>
public static class ContactSendCapabilityAnswer
{
    /// <summary>
    /// Negative answers expire at 4 minutes, re-queries run every 30 seconds, so a recovered peer
    /// is seen by about 4.5 minutes, inside this 5-minute bound.
    /// </summary>
    public static readonly TimeSpan SurfacedWithin = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RequeryInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan NegativeAnswerTtl = TimeSpan.FromMinutes(4);

    /// <summary>
    /// The slot's answer as of <paramref name="nowUtc"/> — <c>nowUtc</c> is
    /// REQUIRED: this policy has no clock fallback, so a call site cannot
    /// silently substitute its own <see cref="DateTimeOffset.UtcNow"/>.
    /// </summary>
    public static bool? Usable(bool? cached, DateTimeOffset negativeAnswerExpiresAtUtc, DateTimeOffset nowUtc) =>
        cached == false && nowUtc >= negativeAnswerExpiresAtUtc ? null : cached;

    /// <summary>
    /// Example: an answer at 12:00:00 expires at 12:04:00; Usable returns null from exactly
    /// 12:04:00 because the comparison is inclusive.
    /// </summary>
    public static DateTimeOffset NegativeAnswerExpiry(DateTimeOffset nowUtc) => nowUtc + NegativeAnswerTtl;

    /// <summary>
    /// The card-send slot's answer as of <paramref name="nowUtc"/>: any positive
    /// or negative answer becomes absent once its expiry has passed, until the
    /// next answer arrives. REQUIRED clock parameter, as everywhere in this class.
    /// </summary>
    public static bool? ExpiringAnswer(bool? cached, DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc) =>
        cached is null || nowUtc >= expiresAtUtc ? null : cached;

    /// <summary>
    /// Positive and negative card-send answers share the negative TTL, so both last 4 minutes.
    /// </summary>
    public static DateTimeOffset AnswerExpiry(DateTimeOffset nowUtc) => nowUtc + NegativeAnswerTtl;

    /// <summary>True when a problem response body names the withdrawal of
    /// transfers to contacts.</summary>
    public static bool IsCapabilityWithdrawn(string? problemBody) =>
        !string.IsNullOrEmpty(problemBody)
        && problemBody.Contains(
            "transfers_to_contacts_unavailable",
            StringComparison.Ordinal);
}
