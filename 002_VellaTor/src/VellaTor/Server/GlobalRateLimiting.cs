using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;
using Microsoft.AspNetCore.Http;
using System.Threading.RateLimiting;

namespace VellaTor.Server;

/// <summary>
/// Global request-rate guard for the server surface — wrapped around every request at the top-level middleware so a flood can't degrade the long-lived WebSocket channels.
/// </summary>
static class GlobalRateLimiting
{
    /// <summary>Per-origin-network-address request ceiling per minute (shared across all routes) when no override is set.</summary>
    internal const int DefaultPerAddressCeilingPerMinute = 30_000;

    /// <summary>At most this many distinct derived keys are tracked per origin-network-address; new keys beyond it share that address's overflow buckets.</summary>
    internal const int DefaultMaxKeysPerAddress = 8192;

    /// <summary>Burst floor for desktop stream frames, kept separate from request/session limits.</summary>
    internal const int RemoteDesktopFramesPerMinuteFloor = 6_000;

    /// <summary>Hashed tail buckets for one origin address after its direct key budget is full.</summary>
    internal const int OverflowShards = 64;

    /// <summary>Effective per-address ceiling (requests/min): the explicit override if one is set (&gt; 0), else <c>max(<see cref="DefaultPerAddressCeilingPerMinute"/>, perKeyPerMinute * 50)</c>.</summary>
    internal static int PerAddressCeiling(int perKeyPerMinute, int? overridePerMinute)
        => overridePerMinute is > 0 ? overridePerMinute.Value : (int)Math.Min(int.MaxValue, Math.Max(DefaultPerAddressCeilingPerMinute, (long)Math.Max(1, perKeyPerMinute) * 50));

    /// <summary>Effective per-address key cap: the explicit override if one is set (&gt; 0), else <see cref="DefaultMaxKeysPerAddress"/>.</summary>
    internal static int MaxKeysPerAddress(int? overrideCount)
        => overrideCount is > 0 ? overrideCount.Value : DefaultMaxKeysPerAddress;

    /// <param name="time">Injectable clock for the per-address key-budget window — tests pass a controllable <see cref="TimeProvider"/> instead of sleeping out the one-minute window.</param>
    /// <param name="isAuthorizedRemoteDesktopFrames">
    /// Applies only to the streaming-frame endpoints so they use their own higher bucket
    /// instead of consuming regular request capacity. All other requests stay in the
    /// normal per-key bucket.
    /// </param>
    internal static PartitionedRateLimiter<HttpContext> Create(int perKeyPerMinute, int queueLimit, int perAddressPerMinute, Func<HttpContext, string> keyOf, Func<HttpContext, string> addressOf, int maxKeysPerAddress = DefaultMaxKeysPerAddress, TimeProvider? time = null, Func<HttpContext, bool>? isAuthorizedRemoteDesktopFrames = null)
    {
        var perMinute = Math.Max(1, perKeyPerMinute);
        // Frame buckets get at least 6,000 per minute, or the per-key rate if that is higher.
        var framesPerMinute = Math.Max(perMinute, RemoteDesktopFramesPerMinuteFloor);
        var budget = new PartitionKeyBudget(maxKeysPerAddress: Math.Max(1, maxKeysPerAddress), time: time ?? TimeProvider.System);
        var keyLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
        {
            // A missing delegate counts as "not a frame request".
            var streamFrame = isAuthorizedRemoteDesktopFrames?.Invoke(context) == true;
            // The prefix keeps a key's frame bucket apart from its ordinary request bucket. Both
            // keys still count against the same per-address key budget.
            var partitionKey = streamFrame ? "rdesk-frames:" + keyOf(context) : keyOf(context);
            var bucketLimit = streamFrame ? framesPerMinute : perMinute;
            // Frame overflow gets its own namespace, so floods of one kind of traffic land in
            // different shared buckets from the other.
            var bucketKey = budget.KeyFor(partitionKey, addressOf(context), overflowNamespace: streamFrame ? "rdesk-frames" : null);
            // The bucket holds a full minute's allowance as burst and refills a tenth every 6
            // seconds, which is ten refills per minute. For example, a limit of 600 gives 60
            // tokens per refill. Integer division rounds down, so a limit of 15 refills only 1
            // token, about 10 per minute, and a limit under 10 is raised to 1 per refill.
            return RateLimitPartition.GetTokenBucketLimiter(bucketKey, _ => new TokenBucketRateLimiterOptions
            {
                TokenLimit = bucketLimit,
                TokensPerPeriod = Math.Max(1, bucketLimit / 10),
                ReplenishmentPeriod = TimeSpan.FromSeconds(6),
                QueueLimit = queueLimit,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                AutoReplenishment = true,
            });
        });
        // QueueLimit is 0 below, so requests over the address ceiling are rejected at once instead
        // of waiting.
        var ceiling = Math.Max(1, perAddressPerMinute);
        var ipLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            RateLimitPartition.GetTokenBucketLimiter("ip:" + addressOf(context), _ => new TokenBucketRateLimiterOptions
            {
                TokenLimit = ceiling,
                TokensPerPeriod = Math.Max(1, ceiling / 10),
                ReplenishmentPeriod = TimeSpan.FromSeconds(6),
                QueueLimit = 0,
                AutoReplenishment = true,
            }));

        // Both limiters must grant a permit for a request to proceed, and the per-address bucket
        // is asked first, so the address ceiling caps the sum of all of that address's key
        // buckets.
        return PartitionedRateLimiter.CreateChained(ipLimiter, keyLimiter);
    }

    /// <summary>Granularity of the per-address key budget; the key set is reset once per window.</summary>
    internal static readonly TimeSpan KeyBudgetWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Caps how many distinct keys one origin-network-address can open during <see cref="KeyBudgetWindow"/>.
    /// Past the cap, new keys route into one of <see cref="OverflowShards"/> shared per-address buckets (by hash),
    /// so a flood of fresh ids can't mint unlimited buckets. The clock is <see cref="TimeProvider"/>-injectable so
    /// tests can drive the window without sleeping.
    /// </summary>
    internal sealed class PartitionKeyBudget
    {
        private readonly object _gate = new(); // guards _keysByAddress + _windowStarted — the whole check is rare and tiny
        private Dictionary<string, HashSet<string>> _keysByAddress = new(StringComparer.Ordinal);
        private long _windowStarted;
        private long _overflowed; // requests routed into the shared overflow bucket
        private bool _noticedThisWindow; // log once per window, not per request

        public PartitionKeyBudget(int maxKeysPerAddress, TimeProvider time)
        {
            this._maxKeysPerAddress = maxKeysPerAddress;
            this._time = time;
            this._windowStarted = time.GetTimestamp();
        }

        internal long OverflowedRequests => Interlocked.Read(in _overflowed);

        /// <summary>
        /// The limiter partition key to use for <paramref name="key"/> from <paramref name="address"/>:
        /// <paramref name="key"/> itself while it's within the address's key budget, else a shared
        /// overflow bucket (namespaced like the key so a domain can't be starved by another's flood).
        /// </summary>
        internal string KeyFor(string key, string address, string? overflowNamespace = null)
        {
            // The notice is sent after the lock is released, so logging never holds up other
            // callers. The flag ensures it is sent at most once per window.
            var firstOverflowInWindow = false;
            lock (_gate)
            {
                // One-minute window for the KEY SET only.
                if (_time.GetElapsedTime(_windowStarted) >= KeyBudgetWindow)
                {
                    // A new dictionary drops every address's key set at once. Keys seen earlier
                    // are admitted again as fresh entries in the new window.
                    _keysByAddress = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                    _windowStarted = _time.GetTimestamp();
                    _noticedThisWindow = false;
                }

                if (!_keysByAddress.TryGetValue(address, out var keys))
                    _keysByAddress[address] = keys = new HashSet<string>(StringComparer.Ordinal);
                // A key already in the set always keeps its own bucket, even after the cap is
                // reached. Only new keys are refused once the set holds the maximum.
                if (keys.Contains(key) || (keys.Count < _maxKeysPerAddress && keys.Add(key)))
                    return key;

                // Over budget: shared per-address overflow shard — deterministic and bounded.
                firstOverflowInWindow = !_noticedThisWindow;
                _noticedThisWindow = true;
            }

            if (firstOverflowInWindow)
            {
                Telemetry.CaptureNotice(
                      $"Rate-limit key budget exhausted: one address presented more than {_maxKeysPerAddress} distinct keys in a minute; the excess shares {OverflowShards} hashed buckets.",
                      "server-rate-limit",
                      new[] { "rate-limit-key-budget-overflow" });
            }
            // This runs outside the lock, so the count uses an atomic increment.
            Interlocked.Increment(ref _overflowed);
            // Namespace first, then the address; the same address maps into the same 64 buckets
            // regardless of which key triggered it.
            return string.IsNullOrEmpty(overflowNamespace)
                ? $"overflow:{address}:{OverflowShardOf(key)}"
                : $"overflow:{overflowNamespace}:{address}:{OverflowShardOf(key)}";
        }

        /// <summary>Deterministic shard for an overflowed key (case-sensitive; the same key → the same bucket).</summary>
        internal static int OverflowShardOf(string key)
            => (int)((uint)StringComparer.Ordinal.GetHashCode(key) % OverflowShards);

        private readonly int _maxKeysPerAddress;

        private readonly TimeProvider _time;
    }
}
