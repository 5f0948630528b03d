using System.Net;
using VellaTor.Core.Resilience;

namespace VellaTor.Core.Transfers;

/// <summary>
/// The one way manual-transfer code reaches the relay: it sends a request (built afresh for
/// every attempt) through the caller's authenticated pipeline and returns the response.
/// </summary>
public sealed class ManualTransferControl
{
    private static readonly RetryPolicy ExecutorPolicy = new(3, 500, 8000, 2.0, 0.0);

    private readonly Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> _send;

    public ManualTransferControl(Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> send)
    {
        ArgumentNullException.ThrowIfNull(send);
        _send = send;
    }

    /// <summary>Sends through whichever executor is current when each request is made.</summary>
    public ManualTransferControl(Func<AuthenticatedRequestExecutor> executor)
    {
        ArgumentNullException.ThrowIfNull(executor);
        _send = (factory, ct) => SendThroughAsync(executor(), factory, ct);
    }

    public ManualTransferControl(AuthenticatedRequestExecutor executor)
    {
        ArgumentNullException.ThrowIfNull(executor);
        _send = (factory, ct) => SendThroughAsync(executor, factory, ct);
    }

    public Task<HttpResponseMessage> Invoke(Func<HttpRequestMessage> requestFactory, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);
        ct.ThrowIfCancellationRequested();
        return _send(requestFactory, ct);
    }

    /// <summary>
    /// Transient statuses and transport faults are retried; when no attempt produced a response
    /// the failure is thrown rather than returned as a null.
    /// </summary>
    private static async Task<HttpResponseMessage> SendThroughAsync(AuthenticatedRequestExecutor executor,
        Func<HttpRequestMessage> factory, CancellationToken ct)
    {
        var result = await executor.SendAsync(factory, ExecutorPolicy, IsTransient, ct).ConfigureAwait(false);
        return result.Response
               ?? throw new HttpRequestException("The relay could not be reached.", result.Exception,
                   result.Status);
    }

    private static bool IsTransient(HttpStatusCode status) => status is HttpStatusCode.RequestTimeout
        or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
        or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
}
