using System.Threading.Tasks;

namespace VellaTor.Agent;

/// <summary>
/// Outcome of racing one idle wait against the automation run's absolute
/// deadline — pure data so the race classification is testable apart from the
/// Task machinery ever firing.
/// </summary>
/// <param name="First">Which task won the race: the idle/activity task, or the deadline.</param>
/// <param name="Deadline">The deadline task itself.</param>
internal readonly record struct IdleWaitRaceResult(Task First, Task Deadline)
{
    /// <summary>True when the deadline won the race, cancelling the idle wait.</summary>
    public bool DeadlineReached => ReferenceEquals(First, Deadline);
}
