using Microsoft.Extensions.Logging;
using System.Net.Http;
using VellaTor.Core.Diagnostics;

// =============================================================================
// VellaTor.Core.Resilience.Retry
// =============================================================================
// Configurable retry policies and a retry executor with exponential backoff
// and jitter. Designed for composition with HTTP clients and other I/O paths.
// =============================================================================

namespace VellaTor.Core.Resilience;

/// <summary>
/// Result of a retry execution.
/// </summary>
/// <param name="IsSuccess">Whether execution ultimately succeeded.</param>
/// <param name="Attempts">Total number of attempts made (1-based).</param>
/// <param name="TotalElapsedMs">Total elapsed time in milliseconds including all delays.</param>
/// <param name="LastException">Exception from the last failed attempt, if any.</param>
/// <param name="AttemptDetails">Detailed log of each attempt for diagnostics.</param>
public sealed record RetryResult(
    bool IsSuccess,
    int Attempts,
    long TotalElapsedMs,
    Exception? LastException,
    IReadOnlyList<RetryAttempt> AttemptDetails);

/// <summary>
/// Result of a retry execution with a return value.
/// </summary>
/// <param name="IsSuccess">Whether execution ultimately succeeded.</param>
/// <param name="Value">Value returned by the operation, if successful.</param>
/// <param name="Attempts">Total number of attempts made (1-based).</param>
/// <param name="TotalElapsedMs">Total elapsed time in milliseconds including all delays.</param>
/// <param name="LastException">Exception from the last failed attempt, if any.</param>
/// <param name="AttemptDetails">Detailed log of each attempt for diagnostics.</param>
public sealed record RetryResult<T>(
    bool IsSuccess,
    T? Value,
    int Attempts,
    long TotalElapsedMs,
    Exception? LastException,
    IReadOnlyList<RetryAttempt> AttemptDetails);

/// <summary>
/// Retry policy configuration with exponential backoff and jitter.
/// </summary>
/// <param name="MaxAttempts">Maximum number of attempts including the initial call.</param>
/// <param name="InitialDelayMs">Initial delay before the first retry, in milliseconds.</param>
/// <param name="MaxDelayMs">Upper bound on delay between attempts, in milliseconds.</param>
/// <param name="BackoffMultiplier">Multiplier applied to delay after each attempt.</param>
/// <param name="JitterFactor">Random jitter range as fraction of delay (0.1 = ±10%).</param>
public sealed record RetryPolicy(
    int MaxAttempts = 5,
    int InitialDelayMs = 1000,
    int MaxDelayMs = 30000,
    double BackoffMultiplier = 2.0,
    double JitterFactor = 0.1)
{
    /// <summary>
    /// The same policy under the argument names the transfer uploader passes
    /// (BaseDelayMs, Multiplier, JitterFraction).
    /// </summary>
    public RetryPolicy(int MaxAttempts, long BaseDelayMs, long MaxDelayMs, double Multiplier, double JitterFraction)
        : this(MaxAttempts, checked((int)BaseDelayMs), checked((int)MaxDelayMs), Multiplier, JitterFraction)
    {
    }

    /// <summary>
    /// The same policy under the lower-case argument names the transfer receiver passes
    /// (initialDelayMs, multiplier, jitter).
    /// </summary>
    public RetryPolicy(long maxAttempts, long initialDelayMs, long maxDelayMs, double multiplier, double jitter)
        : this(checked((int)maxAttempts), checked((int)initialDelayMs), checked((int)maxDelayMs), multiplier, jitter)
    {
    }

    /// <summary>Default policy: 5 attempts, 1s initial, 30s max, 2x backoff.</summary>
    public static readonly RetryPolicy Default = new();

    /// <summary>Aggressive policy for high-priority operations: 10 attempts, 500ms initial.</summary>
    public static readonly RetryPolicy Aggressive = new(
        MaxAttempts: 10, InitialDelayMs: 500, MaxDelayMs: 30000);

    /// <summary>Conservative policy for non-critical operations: 3 attempts, 5s initial.</summary>
    public static readonly RetryPolicy Conservative = new(
        MaxAttempts: 3, InitialDelayMs: 5000, MaxDelayMs: 30000);

    /// <summary>No retry — single attempt only.</summary>
    public static readonly RetryPolicy NoRetry = new(MaxAttempts: 1);
}

/// <summary>
/// Executes operations with configurable retry and exponential backoff + jitter.
/// </summary>
public sealed class RetryExecutor
{
    private readonly ILogger<RetryExecutor>? _logger;
    private readonly Random _random;

    /// <summary>
    /// Initializes a new instance of the <see cref="RetryExecutor"/> class.
    /// </summary>
    /// <param name="logger">Optional logger used for retry diagnostics.</param>
    public RetryExecutor(ILogger<RetryExecutor>? logger = null)
        : this(logger, new Random())
    {
    }

    /// <summary>
    /// Test seam: initialises the executor with a deterministic <paramref name="random"/> source so that
    /// jitter calculations can be exercised predictably. Internal, not part of the supported public API.
    /// </summary>
    internal RetryExecutor(ILogger<RetryExecutor>? logger, Random random)
    {
        _logger = logger;
        _random = random;
    }

    /// <summary>
    /// Default predicate: retries on transient transport failures and timeouts, including internal
    /// timeouts surfaced as <see cref="TaskCanceledException"/>. Caller-driven cancellation is handled
    /// by the executor before this runs, and <see cref="System.OperationCanceledException"/>
    /// generally is excluded, which would otherwise burn the full retry budget on every cancelled operation.
    /// </summary>
    private static bool DefaultShouldRetry(Exception ex) => ex switch
    {
        IOException => true,
        HttpRequestException => true,
        TimeoutException => true,
        TaskCanceledException => true,
        _ => false,
    };

    /// <summary>
    /// Executes an operation with a configurable retry policy.
    /// Only retries on exceptions matching the <paramref name="shouldRetry"/> predicate.
    /// </summary>
    /// <param name="operation">Operation to execute.</param>
    /// <param name="policy">Retry policy controlling attempts and backoff.</param>
    /// <param name="shouldRetry">Predicate deciding which exceptions are transient. Defaults to transport/timeout failures.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<RetryResult<T>> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        RetryPolicy policy,
        Func<Exception, bool>? shouldRetry = null,
        CancellationToken ct = default)
    {
        shouldRetry ??= DefaultShouldRetry;

        // A negative MaxAttempts throws here. With MaxAttempts 0 the loop never runs, and the
        // result is a failure with zero attempts, a null LastException and no telemetry.
        var attempts = new List<RetryAttempt>(policy.MaxAttempts);
        // The total includes both the backoff waits and the operation time.
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        Exception? lastException = null;
        int attempt = 0;

        while (attempt < policy.MaxAttempts)
        {
            // This is checked before each attempt, so a token that is already cancelled throws
            // before the operation runs even once.
            ct.ThrowIfCancellationRequested();

            long delayBeforeMs = 0;
            if (attempt > 0)
            {
                // The attempt counter is 0-based here, so the first retry passes 1 and waits
                // InitialDelayMs times multiplier^0. With the defaults, the waits run 1000, 2000,
                // 4000 and 8000 ms, then hold at 30000 ms.
                delayBeforeMs = ComputeDelay(attempt, policy);
                _logger?.LogWarning(
                    "Retry attempt {Attempt}/{MaxAttempts} after {DelayMs}ms delay",
                    attempt + 1, policy.MaxAttempts, delayBeforeMs);
                // Cancellation during the wait throws out of the loop directly. It adds no
                // RetryAttempt and sends nothing to telemetry.
                await Task.Delay((int)delayBeforeMs, ct);
            }

            var attemptSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var result = await operation(ct);
                attemptSw.Stop();

                attempts.Add(new RetryAttempt(attempt + 1, attemptSw.ElapsedMilliseconds,
                    delayBeforeMs, null, Success: true));
                totalSw.Stop();

                // On success the recorded count equals attempt + 1. LastException is null even if
                // earlier tries failed, but those failures stay in AttemptDetails.
                return new RetryResult<T>(true, result, attempts.Count,
                    totalSw.ElapsedMilliseconds, null, attempts);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter limits this to the caller's own token. Cancellations raised inside
                // the operation, such as an internal timeout, go to the general catch and the
                // predicate decides. The attempt is recorded and the exception is rethrown, so the
                // caller never gets a failed result for its own cancellation.
                attemptSw.Stop();
                attempts.Add(new RetryAttempt(attempt + 1, attemptSw.ElapsedMilliseconds,
                    delayBeforeMs, null, Success: false));
                throw; // Don't retry on cancellation
            }
            catch (Exception ex)
            {
                attemptSw.Stop();
                lastException = ex;
                attempts.Add(new RetryAttempt(attempt + 1, attemptSw.ElapsedMilliseconds,
                    delayBeforeMs, ex, Success: false));

                // Both a non-transient exception and an exhausted budget end here. Each give-up is
                // logged and reported once.
                if (!shouldRetry(ex) || attempt + 1 >= policy.MaxAttempts)
                {
                    _logger?.LogError(ex, "Operation failed after {Attempts} attempt(s)", attempt + 1);
                    // Report every retry-policy give-up to telemetry.
                    Telemetry.CaptureError(
                        $"Retry policy gave up permanently after {attempt + 1} attempt(s): {ex.GetType().Name}: {ex.Message}",
                        ex);
                    break;
                }

                _logger?.LogWarning(ex, "Attempt {Attempt}/{MaxAttempts} failed, will retry",
                    attempt + 1, policy.MaxAttempts);
            }

            // This is only reached after a retryable failure, because success returns and give-up
            // breaks first.
            attempt++;
        }

        totalSw.Stop();
        return new RetryResult<T>(false, default, attempts.Count,
            totalSw.ElapsedMilliseconds, lastException, attempts);
    }

    /// <summary>
    /// Executes an operation with retry/backoff, discarding any return value.
    /// </summary>
    public async Task<RetryResult> ExecuteAsync(
        Func<CancellationToken, Task> operation,
        RetryPolicy policy,
        Func<Exception, bool>? shouldRetry = null,
        CancellationToken ct = default)
    {
        // The void operation is wrapped to return null, so both overloads share one retry loop and
        // one telemetry path.
        var result = await ExecuteAsync<object?>(
            async token =>
            {
                await operation(token);
                return null;
            },
            policy,
            shouldRetry,
            ct);

        return new RetryResult(
            result.IsSuccess,
            result.Attempts,
            result.TotalElapsedMs,
            result.LastException,
            result.AttemptDetails);
    }

    /// <summary>
    /// Calculate delay with exponential backoff and jitter.
    /// </summary>
    internal long ComputeDelay(int attempt, RetryPolicy policy)
    {
        // Exponential backoff: initialDelay * multiplier^(attempt-1)
        double baseDelay = Math.Min(
            policy.InitialDelayMs * Math.Pow(policy.BackoffMultiplier, attempt - 1),
            policy.MaxDelayMs);

        // Jitter: random factor between (1 - jitter) and (1 + jitter)
        double jitterMultiplier;
        // System.Random is not thread-safe, and one executor may serve concurrent calls that each
        // draw jitter, so every draw is taken under this lock.
        lock (_random)
        {
            // NextDouble is in [0, 1), so this maps to [-1, 1). With JitterFactor 0.1 and a base
            // of 4000 ms, the delay lands between 3600 and 4400 ms.
            double jitterRange = _random.NextDouble() * 2 - 1;
            jitterMultiplier = 1 + jitterRange * policy.JitterFactor;
        }
        double jitteredDelay = baseDelay * jitterMultiplier;

        // The cap is applied before jitter, so a capped 30000 ms base with 0.1 jitter can still
        // wait up to 33000 ms. This clamp keeps the result non-negative when JitterFactor is above
        // 1. The cast drops any fractional milliseconds.
        return Math.Max((long)jitteredDelay, 0);
    }

    /// <summary>
    /// Sleeps for the computed backoff delay for <paramref name="attempt"/> using the standard
    /// exponential-backoff-plus-jitter formula. Use from caller-managed retry loops (e.g.
    /// <c>ApiUploader</c>'s 429 retry path) where the inner exception-typed retry helpers don't fit —
    /// HTTP 429 is a status-code outcome, not a thrown exception. Callers still own the attempt counter,
    /// the cap, and any <c>Retry-After</c> overrides; this only standardises the inter-attempt delay maths.
    /// </summary>
    /// <param name="attempt">1-based retry attempt — same convention as <see cref="ComputeDelay"/>.</param>
    /// <param name="policy">Backoff policy (initial delay, multiplier, jitter factor, max delay).</param>
    /// <param name="cancellationToken">Cancellation token honoured by the delay so shutdown isn't held up by a pending backoff.</param>
    public Task DelayBeforeRetryAsync(int attempt, RetryPolicy policy, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // The method is not async, so a null policy or an already-cancelled token throws
        // synchronously from the call instead of returning a faulted task.
        cancellationToken.ThrowIfCancellationRequested();
        long delayMs = ComputeDelay(attempt, policy);
        // The clamp keeps the value within the int overload of Task.Delay.
        return Task.Delay((int)Math.Min(delayMs, int.MaxValue), cancellationToken);
    }
}
