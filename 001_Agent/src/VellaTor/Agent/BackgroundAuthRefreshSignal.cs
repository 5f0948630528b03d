namespace VellaTor.Agent;

/// <summary>
/// A request from background work (the change stream, presence) that the sync loop refresh the
/// device session soon. Requests coalesce: however many arrive, the loop refreshes once per
/// <see cref="TryConsume" />.
/// </summary>
internal sealed class BackgroundAuthRefreshSignal
{
    private int _requested;

    public void Request() => Interlocked.Exchange(ref _requested, 1);

    /// <summary>True once after one or more requests, then false until the next request.</summary>
    public bool TryConsume() => Interlocked.Exchange(ref _requested, 0) == 1;
}
