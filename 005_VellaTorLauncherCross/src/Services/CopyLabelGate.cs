namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Fences the copy-control label reversion: the asynchronous local clipboard write completes
/// BEFORE the reversion, so a reversion scheduled by an earlier press must not overwrite the
/// label of a later press made during the wait. Only the newest press's completion may revert.
/// Thread-agnostic by design — safe regardless of which threads pass.
/// </summary>
internal sealed class CopyLabelGate
{
    /// <summary>
    /// A monotonically increasing press counter; only its latest value marks the current press.
    /// </summary>
    private long _latest;

    /// <summary>
    /// Each press takes a new number; the first press gets 1.
    /// </summary>
    internal long Begin() => Interlocked.Increment(ref _latest);

    /// <summary>
    /// A press stays current only until the next Begin call, even if that later press never
    /// completes.
    /// </summary>
    internal bool IsCurrent(long press) => Interlocked.Read(ref _latest) == press;

    /// <summary>The full contract every copy-feedback site uses: complete the write, then
    /// report whether revert is still owed — i.e. the write succeeded AND no later press
    /// superseded this one during the wait.</summary>
    internal async Task<bool> CompleteAsync(long press, Func<Task<bool>> copy) =>
        (await copy()) && IsCurrent(press);
}
