namespace VellaTor.Agent;

/// <summary>
/// Orders rename publication after the watcher observations queued before it: publication waits
/// until every retained observation (and any owed rescan) has been handled, then starts under the
/// same gate that admits new observations.
/// </summary>
internal interface IRenameObservationBarrier
{
    /// <summary>True while observations published so far have not all been handled.</summary>
    bool HasPending { get; }

    /// <summary>Completes once the observations published before the call have been handled.</summary>
    Task DrainAsync(CancellationToken token = default);

    /// <summary>
    /// Starts <paramref name="start" /> only if nothing is pending at this instant; otherwise it
    /// throws <see cref="RenamePublicationDeferredException" /> and the caller defers the publication.
    /// </summary>
    Task<TResult> StartIfDrained<TResult>(Func<Task<TResult>> start);
}
