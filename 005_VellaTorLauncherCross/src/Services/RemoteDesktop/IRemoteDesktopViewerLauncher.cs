using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Starts the local viewer of the given kind against a loopback gateway.
/// </summary>
internal interface IRemoteDesktopViewerLauncher
{
    /// <summary>
    /// Returns a pair whose meaning is not named by the signature; the caller must read both
    /// elements, and cancellation applies to the launch only as the implementation honours the
    /// token.
    /// </summary>
    Task<(bool, string)> LaunchAsync(
        RemoteDesktopViewerKind viewerKind,
        RemoteDesktopLoopbackGateway gateway,
        CancellationToken cancellationToken);

    /// <summary>
    /// Opens the viewer through an SSH bridge the launcher runs itself (see
    /// <see cref="ManagedRemoteDesktopLaunch"/>), rather than through a relay gateway.
    /// </summary>
    Task<ManagedRemoteDesktopLaunchResult> LaunchAsync(ManagedRemoteDesktopRequest request) =>
        ManagedRemoteDesktopLaunch.LaunchAsync(request);
}
