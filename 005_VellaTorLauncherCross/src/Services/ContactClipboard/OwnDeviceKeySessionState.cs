namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Session-only obligation state for key-approval recovery.</summary>
internal sealed class OwnDeviceKeySessionState
{
    /// <summary>
    /// Counts distinct join request ids per session, after which TryReserveNotification always
    /// refuses until Reset.
    /// </summary>
    public const int MaxNotificationsPerSession = 3;

    private readonly HashSet<string> _notifiedIds =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedFailures =
        new(StringComparer.Ordinal);
    private bool _resumeOnActivation;
    private bool _activationQueued;
    private bool _readyQueued;
    private DateTimeOffset _nextReadyCheck;
    private bool _readyCheckInFlight;
    private long _readyCheckEpoch;
    internal static readonly TimeSpan ReadyCheckRetryDelay =
        TimeSpan.FromSeconds(15);

    public bool DialogShown { get; set; }
    public string? ConfirmDeclinedId { get; set; }
    public bool ReadyChecked { get; set; }

    public void RearmReadyCheck()
    {
        // A mutation may race with POLL leasing. Retire now-stale withdraw
        // throttle keys, invalidate the prior result, and let the current
        // leader immediately re-establish readiness; a racing tick can no
        // longer "consume" a recovery trigger that this flag still represents.
        _reportedFailures.RemoveWhere(key =>
            key.StartsWith("withdraw-", StringComparison.Ordinal));
        // Bumping the epoch makes any in-flight CheckReadyAsync discard its result and leave the
        // in-flight flag alone.
        _readyCheckEpoch++;
        _readyQueued = false;
        ReadyChecked = false;
        // Cleared here because the stale lease's finally block will no longer clear it once the
        // epoch has moved.
        _readyCheckInFlight = false;
        // MinValue lets the next CheckReadyAsync run at once instead of waiting out the 15-second
        // retry delay.
        _nextReadyCheck = DateTimeOffset.MinValue;
    }

    public async Task CheckReadyAsync(
        DateTimeOffset now, Func<Task<bool>> check)
    {
        // Availability must be actionable in the POLL process: retiring a
        // marker is not stable until current public key material no longer
        // advertises the same key. A few-second cadence provides bounded
        // convergence from another device without on-demand relay traffic.
        // While this lease is executing, a mutation may advance the epoch.
        // The old result must not suppress the already-scheduled recovery
        // check for the new request generation.
        if (ReadyChecked || _readyCheckInFlight || now < _nextReadyCheck) return;

        var epoch = _readyCheckEpoch;
        _readyCheckInFlight = true;
        // The delay is set before awaiting, so a failed or false check is retried no sooner than
        // 15 seconds later; with now at 10:00:00 the next try is 10:00:15.
        _nextReadyCheck = now + ReadyCheckRetryDelay;
        try
        {
            // An exception from the check propagates after the finally block, leaving ReadyChecked
            // unchanged.
            var ready = await check();
            if (epoch == _readyCheckEpoch) ReadyChecked = ready;
        }
        finally
        {
            if (epoch == _readyCheckEpoch) _readyCheckInFlight = false;
        }
    }

    public bool TryReserveNotification(string joinRequestId)
    {
        // Notifications are capped per session. `Add` also dedupes IDs
        // across poll/manual recheck.
        return _notifiedIds.Count < MaxNotificationsPerSession
            && _notifiedIds.Add(joinRequestId);
    }

    public bool FirstReport(string failureKey) => _reportedFailures.Add(failureKey);

    public void DeferToActivation() => _resumeOnActivation = true;

    // Restoring a hidden/taskbar window is not an OS focus event, so the
    // restore handler drains it directly while this visible flag is true.
    public bool OnActivated(bool busy)
    {
        if (!_resumeOnActivation) return false;
        // While busy, the resume is remembered, so OnWorkFinished can fire it once the work ends.
        if (busy) { _activationQueued = true; return false; }
        _resumeOnActivation = false;
        _activationQueued = false;
        return true;
    }

    // Restore was the user intent. If activation occurred mid-work, resume
    // exactly once after that work; a backgrounded completion stays quiet.
    public bool OnWorkFinished(bool windowVisible)
    {
        // All three must hold; an activation that was only queued while the window is hidden stays
        // pending for a later activation.
        if (!_activationQueued || !_resumeOnActivation || !windowVisible)
            return false;
        _activationQueued = false;
        _resumeOnActivation = false;
        return true;
    }

    // The reserved outbox row persists through crashes and concurrent ticks;
    // this lease only prevents one process from double-firing one active
    // app session. A flag (not an exact timestamp) survives clock changes.
    public void QueueReadyCheck() => _readyQueued = true;

    public bool TakeQueuedReadyCheck()
    {
        // Read-and-clear so one queued request is taken at most once.
        var queued = _readyQueued;
        _readyQueued = false;
        return queued;
    }

    public void Reset()
    {
        _notifiedIds.Clear();
        _reportedFailures.Clear();
        _resumeOnActivation = false;
        _activationQueued = false;
        DialogShown = false;
        ConfirmDeclinedId = null;
        // Also rearms readiness, which clears the withdraw throttle keys and bumps the epoch.
        RearmReadyCheck();
    }
}
