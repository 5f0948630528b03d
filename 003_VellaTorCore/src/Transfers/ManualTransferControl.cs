namespace VellaTor.Core.Transfers;

/// <summary>
/// The one way manual-transfer code reaches the relay: sends the request built by
/// <paramref name="requestFactory"/> (called afresh for every attempt) through the caller's
/// authenticated pipeline and returns the response.
/// </summary>
public delegate Task<HttpResponseMessage> ManualTransferControl(
    Func<HttpRequestMessage> requestFactory,
    CancellationToken ct);
