/*
 * Holds one lifecycle event, keyed by an idempotency key, together with its delivery state:
 * status, attempt count, attempt and delivery times, and the last failure code.
 */
namespace VellaTor.Server;

/// <summary>
/// Only DurationMs and the three attempt and delivery timestamps are declared nullable.
/// </summary>
internal sealed record LifecycleOutboxItem(
    string IdempotencyKey,
    string EventType,
    string AccountSubject,
    string DeviceSubject,
    DateTimeOffset OccurredAtUtc,
    string Source,
    string Platform,
    string ClientVersion,
    string TrafficType,
    string Outcome,
    string Cause,
    long? DurationMs,
    string DeliveryStatus,
    int AttemptCount,
    DateTimeOffset? AttemptedAtUtc,
    DateTimeOffset? NextAttemptAtUtc,
    DateTimeOffset? DeliveredAtUtc,
    string LastFailureCode);
