namespace VellaTor.Core.Transfers;

/// <summary>
/// Bounded GET/PATCH work for draining the server-side submission queue.
/// </summary>
public sealed record SendSubmissionDrainOptions(
    int MaximumOperations = 1,
    int MaximumRepairPasses = 3)
{
    /// <summary>
    /// A drain does one operation and three repair passes unless the caller overrides them.
    /// </summary>
    public const int DefaultMaximumOperations = 1;
    public const int DefaultMaximumRepairPasses = 3;

    public SendSubmissionDrainOptions() : this(DefaultMaximumOperations, DefaultMaximumRepairPasses)
    {
    }
}
