using System;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Timeouts and the open-another rule for pickers that may never answer. A timed-out pick's late answer is
/// observed and ignored.
/// </summary>
internal static class PickerWatchdog
{
    /// <summary>
    /// How long a folder pick may remain unanswered.
    /// </summary>
    internal static TimeSpan AddFolderTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a pick may stay unanswered before a notice is due.
    /// </summary>
    internal static TimeSpan NoAnswerNoticeAfter { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// May another picker open now, with <paramref name="unanswered"/> the task of the pick currently on the
    /// table (<c>null</c> when there is none)? Yes when there is none, when it has completed, or when the user
    /// was already warned about it (<paramref name="alreadyWarned"/>).
    /// </summary>
    public static bool MayOpenAnotherPicker(Task? unanswered, bool alreadyWarned)
        => (unanswered?.IsCompleted is not false) || alreadyWarned;

    /// <summary>
    /// Awaits <paramref name="pick"/>, returning <c>(true, result)</c> when it answers in time and
    /// <c>(false, default)</c> once <paramref name="timeout"/> has elapsed - while the pick itself stays
    /// observed. A timed-out pick completing afterwards must not surface as an unobserved task exception.
    /// </summary>
    /// <param name="delay">The clock; injectable so the tests need no real waits.</param>
    public static async Task<(bool Answered, T? Result)> WaitAsync<T>(
        Task<T> pick, TimeSpan timeout, Func<TimeSpan, Task>? delay = null)
    {
        // Tests pass a delay that completes on cue; production waits in real time.
        delay ??= Task.Delay;
        var clock = delay(timeout);
        // ConfigureAwait(true) resumes on the picker's own context, which is normally the UI
        // thread.
        var first = await Task.WhenAny(pick, clock).ConfigureAwait(true);
        if (ReferenceEquals(first, pick))
            return (true, await pick.ConfigureAwait(true));

        // Reading Exception marks a late fault as observed; a late success needs nothing, and its
        // result is dropped.
        _ = pick.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        return (false, default);
    }
}
