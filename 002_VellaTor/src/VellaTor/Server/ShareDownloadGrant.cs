namespace VellaTor.Server;

/// <summary>
/// Time-bounded download grants for public share links. The 15-minute window
/// matches the presigned download URL lifetime: one <c>download_count</c> per
/// 15-minute window per link. Retries inside a window are free; a follow-up
/// after the window re-reserves.
/// </summary>
internal static class ShareDownloadGrant
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    /// <param name="lastGrantUtc">Wall-clock time of the last counted download, or <c>null</c> when never counted.</param>
    public static bool IsWithinExistingGrant(DateTimeOffset? lastGrantUtc, DateTimeOffset nowUtc)
    {
        // A link that was never counted has no grant, so the caller must reserve a fresh download.
        if (lastGrantUtc is not { } last)
        {
            return false;
        }

        TimeSpan elapsed = nowUtc - last;
        if (elapsed < TimeSpan.Zero)
        {
            // Wall clock went backwards; treat the grant as no longer active.
            return false;
        }

        // Strict bound: a request exactly 15 minutes after the last count is outside the window
        // and re-reserves; 14:59 later is still covered.
        return elapsed < Window;
    }
}
