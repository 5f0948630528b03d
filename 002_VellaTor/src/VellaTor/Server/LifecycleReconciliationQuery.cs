/*
 * Records a reconciliation snapshot: when it was generated, its optional coverage start and
 * status, and per-event ledger and PostHog counts with lag in seconds.
 */
namespace VellaTor.Server;

internal sealed record LifecycleReconciliationSnapshot(
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset? CoverageStartUtc,
    string CoverageStatus,
    IReadOnlyList<LifecycleReconciliationEvent> Events);

internal sealed record LifecycleReconciliationEvent(
    string EventType,
    long LedgerCount,
    long PostHogAcceptedCount,
    long PostHogDeliveredCount,
    double LagSeconds);
