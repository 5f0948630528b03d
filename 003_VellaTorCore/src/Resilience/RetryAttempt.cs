namespace VellaTor.Core.Resilience;

/// <summary>
/// One attempt of a retry execution, for diagnostics.
/// </summary>
/// <param name="AttemptNumber">1-based attempt number.</param>
/// <param name="ElapsedMs">Time the attempt itself took, in milliseconds.</param>
/// <param name="DelayBeforeMs">Backoff waited before this attempt, in milliseconds.</param>
/// <param name="Exception">What the attempt threw, if it failed with an exception.</param>
/// <param name="Success">Whether the attempt succeeded.</param>
public sealed record RetryAttempt(
    int AttemptNumber,
    long ElapsedMs,
    long DelayBeforeMs,
    Exception? Exception,
    bool Success);
