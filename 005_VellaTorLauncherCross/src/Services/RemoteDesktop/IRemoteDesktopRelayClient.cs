using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Side-effect boundary for the encrypted remote-desktop relay. This interface covers the relay
/// leg only.
/// </summary>
internal interface IRemoteDesktopRelayClient
{
    /// <summary>
    /// Asks for information about one target device.
    /// </summary>
    Task<RemoteDesktopTargetInfo> GetTargetInfoAsync(string targetDeviceId, CancellationToken cancellationToken);

    /// <summary>
    /// Carries one encrypted viewer session through the given loopback gateway and returns a
    /// terminal label. <paramref name="onBackendAuthenticated"/> is invoked once the backend has
    /// authenticated the session.
    /// </summary>
    Task<string> RunSessionAsync(
        RemoteDesktopOffer offer,
        RemoteDesktopSessionKeys keys,
        RemoteDesktopLoopbackGateway gateway,
        Action onBackendAuthenticated,
        CancellationToken cancellationToken);
}
