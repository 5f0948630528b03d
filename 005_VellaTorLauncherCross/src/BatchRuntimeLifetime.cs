using VellaTor.Core.Resilience;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// What a batch send runtime owns for its whole run: the authenticated request executor its
/// transfer clients share and the verified operation lease. Disposing releases both, once; the
/// executor goes first so no request starts on a released operation.
/// </summary>
internal sealed class BatchRuntimeLifetime : IDisposable
{
    private AuthenticatedRequestExecutor? _executor;
    private IDisposable? _operationLease;

    public BatchRuntimeLifetime(AuthenticatedRequestExecutor executor, IDisposable operationLease)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _operationLease = operationLease ?? throw new ArgumentNullException(nameof(operationLease));
    }

    public void Dispose()
    {
        var executor = Interlocked.Exchange(ref _executor, null);
        var lease = Interlocked.Exchange(ref _operationLease, null);
        try
        {
            executor?.Dispose();
        }
        finally
        {
            lease?.Dispose();
        }
    }
}
