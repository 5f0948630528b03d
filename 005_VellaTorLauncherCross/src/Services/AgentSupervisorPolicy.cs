namespace VellaTor.Launcher.Cross.Services;

/// <summary>One supervisor tick's verdict for a folder: wait for the in-flight
/// restart backoff, restart now, or healthy. <see cref="ShouldNotify"/> is true
/// exactly once when the folder first crosses the outage threshold (tray notice).</summary>
public readonly record struct AgentSupervisorDecision(
    AgentSupervisorAction Action, bool ShouldNotify, int Attempt, TimeSpan MissingFor)
{
    public static readonly AgentSupervisorDecision Healthy =
        new(AgentSupervisorAction.None, false, 0, TimeSpan.Zero);
}

/// <summary>Pure decision core of the launcher agent supervisor: per-folder
/// exponential backoff and the one-time outage notification, with no process,
/// timer, or UI access so it is unit-testable without starting agents.</summary>
public sealed class AgentSupervisorPolicy
{
    /// <summary>
    /// Indexed by attempts already made and clamped to the last entry. The first restart waits 0,
    /// later ones 30s, 2m and 5m, and every one after the fourth waits 15m.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> DefaultBackoff = new[]
    {
        TimeSpan.Zero,
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
    };

    public static readonly TimeSpan DefaultNotifyAfter = TimeSpan.FromMinutes(10);

    private readonly IReadOnlyList<TimeSpan> _backoff;
    private readonly TimeSpan _notifyAfter;
    private readonly Dictionary<string, FolderState> _states = new(StringComparer.Ordinal);

    public AgentSupervisorPolicy(
        IReadOnlyList<TimeSpan>? backoff = null, TimeSpan? notifyAfter = null)
    {
        // An empty list falls back to the defaults, because indexing Count - 1 would be out of
        // range.
        _backoff = backoff is { Count: > 0 } ? backoff : DefaultBackoff;
        _notifyAfter = notifyAfter ?? DefaultNotifyAfter;
    }

    public AgentSupervisorDecision Evaluate(
        string folderId, bool isRunning, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return AgentSupervisorDecision.Healthy;

        // A running agent clears all state, so the next outage restarts from attempt 0 and can
        // notify again.
        if (isRunning)
        {
            _states.Remove(folderId);
            return AgentSupervisorDecision.Healthy;
        }

        if (!_states.TryGetValue(folderId, out var state))
        {
            state = new FolderState { FirstMissingUtc = nowUtc };
            _states[folderId] = state;
        }

        // Clamped at zero so a clock stepping backwards never gives a negative outage.
        var missingFor = nowUtc - state.FirstMissingUtc;
        if (missingFor < TimeSpan.Zero)
            missingFor = TimeSpan.Zero;

        var notify = false;
        // Notifies once per outage and is independent of the wait below, so a Wait decision can
        // still carry the notice.
        if (!state.Notified && missingFor >= _notifyAfter)
        {
            state.Notified = true;
            notify = true;
        }

        // With no previous attempt the wait is skipped and the first tick restarts at once.
        var wait = _backoff[Math.Min(state.Attempts, _backoff.Count - 1)];
        if (state.LastAttemptUtc is { } last && nowUtc < last + wait)
            return new AgentSupervisorDecision(
                AgentSupervisorAction.Wait, notify, state.Attempts, missingFor);

        // Attempt and time are recorded only on Restart, so waiting ticks never move the backoff
        // forward.
        state.Attempts++;
        state.LastAttemptUtc = nowUtc;
        return new AgentSupervisorDecision(
            AgentSupervisorAction.Restart, notify, state.Attempts, missingFor);
    }

    /// <summary>Drop supervision state for a removed folder.</summary>
    public void Forget(string folderId)
    {
        if (!string.IsNullOrWhiteSpace(folderId))
            _states.Remove(folderId);
    }

    /// <summary>Folders currently missing a required folder agent.</summary>
    public IReadOnlyCollection<string> MissingFolderIds => _states.Keys;

    private sealed class FolderState
    {
        public DateTimeOffset FirstMissingUtc;
        public DateTimeOffset? LastAttemptUtc;
        public int Attempts;
        public bool Notified;
    }
}
