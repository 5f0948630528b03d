using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Carries, for one attempt of the self-heal loop, whether its failure was
/// transient. The attempt notes it from wherever it fails; an attempt that
/// notes nothing counts as transient.
/// </summary>
internal static class IdentityAttempt
{
    /// <summary>
    /// AsyncLocal scopes the box to the async flow of one attempt, so concurrent attempts in other
    /// flows never see each other's note.
    /// </summary>
    private static readonly AsyncLocal<StrongBox<bool>> Current = new();

    /// <summary>
    /// Records whether the failure of the attempt now running was transient.
    /// Outside an attempt this does nothing.
    /// </summary>
    public static void Note(bool transient)
    {
        var box = Current.Value;
        if (box is not null)
        {
            box.Value = transient;
        }
    }

    /// <summary>
    /// Runs one attempt and returns its result together with what it noted.
    /// </summary>
    public static async Task<(bool Succeeded, bool Transient)> RunAsync(Func<Task<bool>> attempt)
    {
        // Starts true so an attempt that notes nothing counts as transient, matching the type's
        // rule.
        var box = new StrongBox<bool>(true);
        // Set inside this async method, so the value flows into the attempt but is restored for
        // the caller once RunAsync returns.
        Current.Value = box;
        // The attempt is awaited before the box is read, so a note made anywhere in its flow, even
        // after awaits, is seen.
        return (await attempt(), box.Value);
    }
}
