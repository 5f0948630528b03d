namespace VellaTor.Agent;

/// <summary>
/// Whether this agent's device session has ended for good (revoked or rejected so that only a new
/// sign-in helps) and why. Set once by whoever learns it; the managed status file and the browse
/// loop read it. Thread-safe.
/// </summary>
internal sealed class ManagedAuthState
{
    private readonly object _gate = new();
    private bool _terminal;
    private string? _reason;

    public bool IsTerminal
    {
        get { lock (_gate) return _terminal; }
    }

    public string? Reason
    {
        get { lock (_gate) return _reason; }
    }

    /// <summary>Marks the session ended with <paramref name="reason" />; the first reason stays.</summary>
    public void MarkTerminal(string reason)
    {
        lock (_gate)
        {
            if (_terminal)
                return;
            _terminal = true;
            _reason = reason;
        }
    }
}
