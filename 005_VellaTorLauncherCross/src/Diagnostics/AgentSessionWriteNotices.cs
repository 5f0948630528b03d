using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Reports each retained readable-session failure episode once and re-arms only
/// after an isolated-side successful write recovers the same identity-path.
/// </summary>
internal sealed class AgentSessionWriteNotices
{
    /// <summary>
    /// Past this many pending paths new ones are not tracked; the overflow flag then blocks
    /// re-arming until Clear, because an untracked path could still be failing.
    /// </summary>
    private const int MaxTrackedPaths = 512;

    private readonly object _gate = new();
    private readonly HashSet<string> _pending = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private readonly HashSet<AuthSessionWriteFailureCause> _reported = [];
    private bool _overflowed;

    internal void Refused(
        string path,
        AuthSessionWriteDiagnosis diagnosis,
        Action capture)
    {
        lock (_gate)
        {
            // A path already tracked is re-added even at the cap, so repeated failures of a known
            // path never set the overflow flag.
            if (_pending.Count < MaxTrackedPaths || _pending.Contains(path))
                _pending.Add(path);
            else
                _overflowed = true;

            if (_reported.Contains(diagnosis.Cause))
                return;

            // The capture runs before the cause is marked, so a throwing capture leaves the cause
            // unreported and the next refusal tries again.
            capture();
            _reported.Add(diagnosis.Cause);
        }
    }

    internal void Recovered(string path)
    {
        lock (_gate)
        {
            // A path that never failed, or that already recovered, leaves suppression unchanged.
            if (!_pending.Remove(path))
                return;

            // Keep concurrent causes from one failed batch suppressed until every failed identity recovers.
            if (_pending.Count > 0 || _overflowed)
                return;

            _reported.Clear();
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _pending.Clear();
            _reported.Clear();
            _overflowed = false;
        }
    }
}
