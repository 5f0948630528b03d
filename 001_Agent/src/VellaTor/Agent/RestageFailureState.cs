namespace VellaTor.Agent;

/// <summary>
/// Failed restage attempts the sync loop remembers (SyncSession.restageFailures): a listed version
/// this device held but whose upload again did not reach the relay waits before the next attempt,
/// 30 s doubling with each failure up to 30 min; a confirmed upload forgets it.
/// </summary>
internal sealed class RestageFailureState
{
    private static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);
    private readonly Dictionary<(string Path, int Version), (int Failures, DateTimeOffset RetryAtUtc)> _failed = [];

    public bool IsBackedOff(RestageNeededEntry entry, DateTimeOffset now)
        => _failed.TryGetValue((entry.RelativePath, entry.Version), out var failed) && now < failed.RetryAtUtc;

    public void RecordFailure(RestageNeededEntry entry, DateTimeOffset now)
    {
        var failures = _failed.TryGetValue((entry.RelativePath, entry.Version), out var failed) ? failed.Failures + 1 : 1;
        var backoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, FirstBackoff.Ticks << Math.Min(failures - 1, 10)));
        _failed[(entry.RelativePath, entry.Version)] = (failures, now + backoff);
    }

    public void Forget(RestageNeededEntry entry) => _failed.Remove((entry.RelativePath, entry.Version));
}
