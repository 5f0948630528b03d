/// <summary>Outcome of opening the persistent log sink within a bounded startup gate.</summary>
internal sealed record PersistentLogOpenResult(TextWriter? Sink, bool TimedOut, Exception? Error);

/// <summary>Persistent log opening for the agent-specific streaming log implementation.</summary>
internal static class AgentPersistentLogStartup
{
    /// <returns>The opened sink, or the bounded-gate outcome.</returns>
    internal static PersistentLogOpenResult Open(Func<TextWriter> sinkFactory, TimeSpan timeout,
        Action? prepare = null)
    {
        // The factory is checked before the gate so a null argument throws to the caller instead
        // of being reported as a gate error.
        ArgumentNullException.ThrowIfNull(sinkFactory);
        var result = AgentStartupGate.Run(() =>
        {
            // Preparation runs inside the gate, so its time counts against the same timeout as
            // opening the sink.
            prepare?.Invoke();
            return sinkFactory();
        }, timeout);
        return new(result.Value, result.TimedOut, result.Error);
    }
}
