namespace VellaTor.Agent;

/// <summary>
/// Collects requests for a full scan of the sync folder. Requests coalesce: the earliest due time
/// wins and one scan satisfies all of them. The sync loop takes a due request with
/// <see cref="TryTakeDue" />.
/// </summary>
internal sealed class FullScanScheduler
{
    /// <summary>Interval between full scans while the watcher cannot be trusted (degraded mode).</summary>
    internal static readonly TimeSpan DegradedInterval = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _utcNow;
    private DateTimeOffset? _dueUtc;
    private string? _reason;

    public FullScanScheduler(Func<DateTimeOffset>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>A scan asked for by the user or by code that knows the watcher missed entries.</summary>
    internal void RequestManual() => Request(_utcNow(), "manual");

    /// <summary>A scan to repair local state that no longer matches the disk, as soon as possible.</summary>
    internal void RequestIntegrityHeal() => Request(_utcNow(), "integrity-heal");

    /// <summary>An integrity-heal scan at a given time, e.g. once pending uploads have settled.</summary>
    internal void ScheduleIntegrityHeal(DateTimeOffset dueUtc) => Request(dueUtc, "integrity-heal");

    /// <summary>A scan after <paramref name="delay" /> (zero: at the next loop turn).</summary>
    internal void RequestScheduled(TimeSpan delay) =>
        Request(_utcNow() + (delay < TimeSpan.Zero ? TimeSpan.Zero : delay), "scheduled");

    /// <summary>When the earliest pending request falls due; null when none is pending.</summary>
    internal DateTimeOffset? DueUtc
    {
        get
        {
            lock (_gate)
                return _dueUtc;
        }
    }

    /// <summary>
    /// True, with the reason of the earliest request, when a requested scan is due at
    /// <paramref name="nowUtc" />; the request is consumed.
    /// </summary>
    internal bool TryTakeDue(DateTimeOffset nowUtc, out string reason)
    {
        lock (_gate)
        {
            if (_dueUtc is null || _dueUtc.Value > nowUtc)
            {
                reason = string.Empty;
                return false;
            }
            reason = _reason ?? "scheduled";
            _dueUtc = null;
            _reason = null;
            return true;
        }
    }

    private void Request(DateTimeOffset dueUtc, string reason)
    {
        lock (_gate)
        {
            if (_dueUtc is null || dueUtc < _dueUtc.Value)
            {
                _dueUtc = dueUtc;
                _reason = reason;
            }
        }
    }
}
