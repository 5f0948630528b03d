/*
 * Immutable per-lock-key counter snapshot; wait total and maximum are in microseconds.
 */
namespace VellaTor.Server.Concurrency;

public sealed record WriteLockKeyMetric(
    string Key,
    long Acquisitions,
    long WaitMicrosTotal,
    long WaitMicrosMax,
    long BusyTimeouts,
    long ThrottleDelays,
    long InFlight);
