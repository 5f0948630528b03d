using System;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;

namespace VellaTor.Server;

/// <summary>
/// Shared policy-building logic for the global per-principal rate limiter.
/// </summary>
internal static class GlobalRateLimiting
{
    /// <summary>
    /// Baseline ceiling on requests a single remote address may make regardless of how many
    /// DISTINCT credentials it presents. Without this the global limiter partitions every
    /// presented credential independently, so a flood under fresh values each arrives at a
    /// brand-new partition and bypasses the per-key cap.
    /// The effective ceiling per address is <c>max(this, perKeyPerMinute * 50)</c> (the 50x
    /// multiplier preserves headroom for shared NATs). Overridable (see <see cref="PerAddressCeiling"/>).
    /// </summary>
    internal const int DefaultPerAddressCeilingPerMinute = 30000;

    /// <summary>Resolves the per-address ceiling: the explicit override wins when positive.</summary>
    internal static int PerAddressCeiling(int perKeyPerMinute, int? overridePerMinute)
        => overridePerMinute is > 0
            ? overridePerMinute.Value
            : (int)Math.Min(int.MaxValue,
                Math.Max(DefaultPerAddressCeilingPerMinute,
                         (long)Math.Max(1, perKeyPerMinute) * 50));
    /// <summary>
    /// This builds one limiter from two. It admits a request only when both the address bucket and
    /// the credential bucket allow it. A rejection from either one rejects the request.
    /// </summary>
    internal static PartitionedRateLimiter<HttpContext> Create(
        int perKeyPerMinute,
        int queueLimit,
        int perAddressPerMinute,
        Func<HttpContext, string> keyOf,
        Func<HttpContext, string> addressOf)
    {
        // The allowance per minute comes from a token bucket with 6-second periods, which gives 10
        // periods a minute. For example, 600 per minute holds 600 tokens and adds 60 every 6
        // seconds. Clamping to at least 1 keeps zero or negative settings from producing a
        // zero-token bucket. Dividing by 10 is integer division, so for values under 10 the refill
        // is raised to 1 per period.
        var perMinute = Math.Max(1, perKeyPerMinute);
        // Per-key bucket: throughput ceiling per credential, with a small waiting FIFO so brief
        // natural bursts queue briefly instead of being rejected immediately.
        var perKey = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            RateLimitPartition.GetTokenBucketLimiter(keyOf(context), _ => new TokenBucketRateLimiterOptions
            {
                TokenLimit = perMinute,
                TokensPerPeriod = Math.Max(1, perMinute / 10),
                ReplenishmentPeriod = TimeSpan.FromSeconds(6),
                QueueLimit = queueLimit,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                AutoReplenishment = true,
            }));

        // Per-address bucket: fail-fast ceiling per remote address, shared across every credential
        // that address presents. QueueLimit 0 — a flood is rejected outright rather than parking a
        // waiter per spam request in the queue.
        var ceiling = Math.Max(1, perAddressPerMinute);
        // Each limiter gets a separate partition key, with "ip:" in front of the address. Both
        // limiters are built from the same context, so an address key can never share a string
        // with a credential key.
        var perAddress = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            RateLimitPartition.GetTokenBucketLimiter("ip:" + addressOf(context), _ => new TokenBucketRateLimiterOptions
            {
                TokenLimit = ceiling,
                TokensPerPeriod = Math.Max(1, ceiling / 10),
                ReplenishmentPeriod = TimeSpan.FromSeconds(6),
                QueueLimit = 0,
                AutoReplenishment = true,
            }));

        // Both must admit; the per-address bucket is consulted first.
        return PartitionedRateLimiter.CreateChained(perAddress, perKey);
    }
}
