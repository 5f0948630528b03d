namespace VellaTor.Server;

/// <summary>
/// Holds one already-taken count of a semaphore and gives it back exactly once, however many of
/// the paths that end its owner call <see cref="Dispose"/>.
/// </summary>
internal sealed class SemaphoreReleaseOnce : IDisposable
{
    private SemaphoreSlim? _semaphore;

    public SemaphoreReleaseOnce(SemaphoreSlim semaphore) =>
        _semaphore = semaphore ?? throw new ArgumentNullException(nameof(semaphore));

    public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
}
