using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The family of collaborators a batch send drives: the transfer client, the
/// payload provider and a cancellation-aware check. Disposing releases the
/// optional lifetime.
/// </summary>
internal sealed record BatchSendRuntime(
    IBatchTransferClient Client,
    IBatchPayloadProvider Payload,
    Action<CancellationToken> Check,
    IDisposable? Lifetime = null) : IDisposable
{
    /// <summary>
    /// Client and Payload are not disposed here; only the optional Lifetime is.
    /// </summary>
    public void Dispose() => Lifetime?.Dispose();
}
