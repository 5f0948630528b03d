namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Isolates one still-failing diagnostic episode without accumulating recovered episodes.
/// </summary>
internal sealed class DiagNoticeEpisode
{
    private readonly object _gate = new();
    private string? _openFingerprint;

    public bool ShouldReport(string fingerprint)
    {
        lock (_gate)
        {
            // Only a fingerprint equal to the open one is suppressed; a different one replaces it,
            // so an earlier failure can be reported again after switching away.
            if (string.Equals(_openFingerprint, fingerprint, StringComparison.Ordinal))
                return false;

            _openFingerprint = fingerprint;
            return true;
        }
    }

    public void Clear()
    {
        // After Clear the same fingerprint reports again as a new episode.
        lock (_gate)
            _openFingerprint = null;
    }

    public bool IsOpen
    {
        get
        {
            lock (_gate)
                return _openFingerprint is not null;
        }
    }
}

/// <summary>
/// AccountView's startup snapshot and Dashboard's immediate push can both observe
/// the same transient Agent/IPC event. Capture the set of failures once, without
/// letting normal heartbeat recovery age out the evidence of an unrelated outage.
/// </summary>
internal sealed class DiagNoticeSet
{
    private readonly object _gate = new();
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    public void CaptureOnce(string fingerprint, Action capture)
    {
        lock (_gate)
        {
            // Unlike DiagNoticeEpisode, every reported fingerprint is kept until Clear, so
            // alternating failures each report once.
            if (_reported.Contains(fingerprint))
                return;

            // The capture runs before the fingerprint is recorded, so a throwing capture is
            // retried on the next call.
            capture();
            _reported.Add(fingerprint);
        }
    }

    public void Clear()
    {
        lock (_gate)
            _reported.Clear();
    }
}

/// <summary>
/// Reports only transitions of a still-isolated daemon lifecycle. Healthy
/// recovery resets the marker so a later distinct transition is recorded.
/// </summary>
internal sealed class StateChangeNotice
{
    private readonly object _gate = new();
    private string? _last;

    public bool ShouldReport(string state)
    {
        lock (_gate)
        {
            // Repeating the same state is silent; any change reports, including a return to an
            // earlier state.
            if (string.Equals(_last, state, StringComparison.Ordinal))
                return false;

            _last = state;
            return true;
        }
    }

    public void Reset()
    {
        lock (_gate)
            _last = null;
    }
}
