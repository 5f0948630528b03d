namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Runs the send of one <see cref="SingleTransferCollection"/> file by file, resuming after the
/// files already sent. Only one collection is current: starting another one makes the earlier
/// run stop before its next file, and the caller sees it is no longer <see cref="Current"/>.
/// </summary>
internal sealed class SingleCollectionController
{
    private readonly object _gate = new();
    private SingleTransferCollection? _current;

    /// <summary>The collection the last <see cref="ContinueAsync"/> took on.</summary>
    public SingleTransferCollection? Current { get { lock (_gate) return _current; } }

    public bool IsActive => Current is not null;

    /// <summary>
    /// Sends every file of <paramref name="collection"/> not sent yet through
    /// <paramref name="sendFileAsync"/>, reporting each step through <paramref name="changed"/>.
    /// Stops at the first failed outcome; a send that throws propagates.
    /// </summary>
    public async Task<SingleCollectionRunResult> ContinueAsync(
        SingleTransferCollection collection,
        Func<FileSendRequest, CancellationToken, Task<FileSendOutcome>> sendFileAsync,
        Action<SingleTransferCollection> changed,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(sendFileAsync);
        lock (_gate) _current = collection;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!ReferenceEquals(Current, collection))
                throw new OperationCanceledException(cancellation);
            var request = collection.NextRequest();
            if (request is null) break;
            changed?.Invoke(collection);
            // The caller's context is kept: its change callback paints the send view.
            var outcome = await sendFileAsync(request, cancellation);
            collection.Record(request, outcome);
            if (!outcome.Ok)
            {
                changed?.Invoke(collection);
                return new SingleCollectionRunResult(collection, false);
            }
        }
        changed?.Invoke(collection);
        return new SingleCollectionRunResult(collection, collection.Complete);
    }
}
