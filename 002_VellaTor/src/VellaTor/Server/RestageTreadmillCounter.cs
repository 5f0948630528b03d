using System.Threading;

namespace VellaTor.Server;

/// <summary>
/// Process-local, thread-safe counter of restage candidates that keep coming back.
/// </summary>
public sealed class RestageTreadmillCounter
{
    private long _total;

    public long Total => Interlocked.Read(ref _total);

    /// <summary>
    /// Returns the new total after the increment.
    /// </summary>
    public long Record() => Interlocked.Increment(ref _total);
}
