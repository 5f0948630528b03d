namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// The relay leg of a remote-desktop session as the byte pump sees it: sealed wire frames go
/// out and come in one at a time, in order.
/// </summary>
public interface IRemoteDesktopRelayTransport
{
    /// <summary>Largest plaintext slice the pump should seal into one frame on this transport.</summary>
    int MaxPlaintextSliceBytes { get; }

    /// <summary>The transport's own reason for ending the session, or null when it has none.</summary>
    string? TerminalReasonCode { get; }

    Task SendFrameAsync(ReadOnlyMemory<byte> wire, CancellationToken cancellationToken);

    /// <summary>The next inbound wire frame, or null when the relay side has ended.</summary>
    Task<byte[]?> ReceiveFrameAsync(CancellationToken cancellationToken);
}
