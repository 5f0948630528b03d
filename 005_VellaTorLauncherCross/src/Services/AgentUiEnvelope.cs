namespace VellaTor.Launcher.Cross.Services;

internal readonly record struct AgentUiEnvelope(
    long Assignment,
    string Instance,
    long Sequence)
{
    internal static AgentUiEnvelope? From(
        VellaTor.Core.Sync.SyncStatusReport report)
    {
        // Zero or negative generation or sequence means the report carries no ordering, so no
        // envelope is built.
        if (report.AssignmentGeneration <= 0 || report.ReportSequence <= 0)
        {
            return null;
        }
        var instance = report.AgentInstanceId;
        return string.IsNullOrEmpty(instance) || instance.Length > 256
            ? null
            : new AgentUiEnvelope(
                report.AssignmentGeneration,
                instance,
                report.ReportSequence);
    }

    /// <summary>
    /// A higher assignment always wins; within one assignment a new instance is never "after", so a
    /// restarted agent waits for a new assignment.
    /// </summary>
    internal bool IsAfter(AgentUiEnvelope previous) =>
        Assignment > previous.Assignment
        || (Assignment == previous.Assignment
            && string.Equals(Instance, previous.Instance, StringComparison.Ordinal)
            && Sequence > previous.Sequence);
}
