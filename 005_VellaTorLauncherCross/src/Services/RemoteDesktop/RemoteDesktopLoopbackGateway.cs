using System.Globalization;
using System.Net;
using System.Net.Sockets;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// The local end of one managed Remote Desktop session: a listener on 127.0.0.1 with a port the
/// system picks, which accepts exactly one viewer connection. The relay leg reads and writes the
/// viewer's RFB bytes through <see cref="ViewerStreamAsync"/>.
/// </summary>
internal sealed class RemoteDesktopLoopbackGateway : IDisposable
{
    /// <summary>How long a launched viewer has to connect before the session fails.</summary>
    public static readonly TimeSpan DefaultViewerAttachTimeout = TimeSpan.FromSeconds(30);

    private readonly TcpListener _listener;
    private readonly TaskCompletionSource<Stream> _viewer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();
    private TcpClient? _client;
    private int _acceptStarted;
    private bool _disposed;

    private RemoteDesktopLoopbackGateway(TcpListener listener)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Binds a new listener on the IPv4 loopback address and an ephemeral port.
    /// </summary>
    public static RemoteDesktopLoopbackGateway Bind()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Only one viewer is ever accepted, so the backlog holds one pending connection.
        listener.Start(1);
        return new RemoteDesktopLoopbackGateway(listener);
    }

    public int Port { get; }

    /// <summary>True once a viewer has connected.</summary>
    public bool ViewerAttached => _viewer.Task.IsCompletedSuccessfully;

    /// <summary>
    /// The address a viewer connects to: TigerVNC takes <c>127.0.0.1::port</c>, macOS Screen
    /// Sharing a <c>vnc://127.0.0.1:port</c> URL.
    /// </summary>
    public string ViewerAddress(RemoteDesktopViewerKind viewerKind)
    {
        var port = Port.ToString(CultureInfo.InvariantCulture);
        return viewerKind == RemoteDesktopViewerKind.TigerVnc
            ? "127.0.0.1::" + port
            : "vnc://127.0.0.1:" + port;
    }

    /// <summary>
    /// Waits for the one viewer connection. Only the first call accepts; later calls report
    /// the same outcome. A timeout reports viewer_never_attached; cancellation propagates.
    /// </summary>
    public async Task<RemoteDesktopViewerAttachResult> AcceptViewerAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _acceptStarted, 1) == 1)
        {
            return await WaitForAttachAsync(cancellationToken).ConfigureAwait(false);
        }

        using var attachCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attachCts.CancelAfter(timeout);
        TcpClient? client = null;
        try
        {
            client = await _listener.AcceptTcpClientAsync(attachCts.Token).ConfigureAwait(false);
            // Only a peer on this machine may attach; the listener is loopback-bound, so this is
            // a second guard rather than the only one.
            if (client.Client.RemoteEndPoint is not IPEndPoint remote || !IPAddress.IsLoopback(remote.Address))
            {
                client.Dispose();
                _viewer.TrySetException(new IOException("viewer connection was not local"));
                return RemoteDesktopViewerAttachResult.Failed(RemoteDesktopReason.ViewerNeverAttached);
            }

            client.NoDelay = true;
            lock (_gate)
            {
                if (_disposed)
                {
                    client.Dispose();
                    throw new ObjectDisposedException(nameof(RemoteDesktopLoopbackGateway));
                }

                _client = client;
            }

            _viewer.TrySetResult(client.GetStream());
            client = null;
            // A single viewer is served; no further connections are taken.
            _listener.Stop();
            return RemoteDesktopViewerAttachResult.Success;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            client?.Dispose();
            _viewer.TrySetException(new TimeoutException("viewer never attached"));
            return RemoteDesktopViewerAttachResult.Failed(RemoteDesktopReason.ViewerNeverAttached);
        }
        catch (OperationCanceledException)
        {
            client?.Dispose();
            _viewer.TrySetCanceled(cancellationToken);
            throw;
        }
        catch (SocketException)
        {
            client?.Dispose();
            _viewer.TrySetException(new IOException("viewer listener closed"));
            return RemoteDesktopViewerAttachResult.Failed(RemoteDesktopReason.ViewerNeverAttached);
        }
    }

    /// <summary>
    /// The attached viewer's stream, for the relay leg to pump. Completes when
    /// <see cref="AcceptViewerAsync"/> accepts, and faults when the attach fails.
    /// </summary>
    public Task<Stream> ViewerStreamAsync(CancellationToken cancellationToken) =>
        _viewer.Task.WaitAsync(cancellationToken);

    private async Task<RemoteDesktopViewerAttachResult> WaitForAttachAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _viewer.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return RemoteDesktopViewerAttachResult.Success;
        }
        catch (Exception error) when (error is IOException or TimeoutException or ObjectDisposedException)
        {
            return RemoteDesktopViewerAttachResult.Failed(RemoteDesktopReason.ViewerNeverAttached);
        }
    }

    public void Dispose()
    {
        TcpClient? client;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            client = _client;
            _client = null;
        }

        try { _listener.Stop(); }
        catch (SocketException) { }
        client?.Dispose();
        _viewer.TrySetException(new ObjectDisposedException(nameof(RemoteDesktopLoopbackGateway)));
    }
}
