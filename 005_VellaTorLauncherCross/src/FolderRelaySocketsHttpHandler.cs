using System.Net;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The socket handler relay clients send through: pooled connections are recycled every few
/// minutes so a relay that moved behind DNS is reached at its new address, connecting gives up
/// after a bounded time, and compressed replies are unpacked.
/// </summary>
internal sealed class FolderRelaySocketsHttpHandler : DelegatingHandler
{
    private static readonly TimeSpan ConnectionLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    public FolderRelaySocketsHttpHandler()
        : base(new SocketsHttpHandler
        {
            PooledConnectionLifetime = ConnectionLifetime,
            ConnectTimeout = ConnectTimeout,
            AutomaticDecompression = DecompressionMethods.All,
        })
    {
    }
}
