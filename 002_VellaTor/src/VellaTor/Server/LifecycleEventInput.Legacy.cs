namespace VellaTor.Server;

/// <summary>
/// The named-argument shape the start's sign-in routes still use (Event, UserId, Status, ...):
/// it maps onto the ledger's fields; Status is the outcome. Conflict paths and sequences are not
/// ledger fields and are not stored.
/// </summary>
internal sealed partial record LifecycleEventInput
{
    internal LifecycleEventInput(
        string Event,
        string? UserId,
        string? DeviceId,
        DateTimeOffset OccurredAtUtc,
        string Source,
        string? Platform,
        string? ClientVersion,
        string? TrafficType,
        string? Status,
        string? ConflictPath,
        long? ConflictSequence)
        : this(Event, UserId!, DeviceId!, OccurredAtUtc, Source, Platform!, ClientVersion!, TrafficType!, Outcome: Status)
    {
    }
}
