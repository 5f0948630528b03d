using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Starts the installed desktop viewer (TigerVNC, or macOS Screen Sharing) against the session's
/// loopback gateway. The pair it returns is (launched, reason code when not launched): a viewer
/// that is not installed reports viewer_missing, one that fails to start viewer_launch_failed.
/// </summary>
internal sealed class ProcessRemoteDesktopViewerLauncher : IRemoteDesktopViewerLauncher
{
    public async Task<(bool, string)> LaunchAsync(
        RemoteDesktopViewerKind viewerKind,
        RemoteDesktopLoopbackGateway gateway,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        cancellationToken.ThrowIfCancellationRequested();
        var address = gateway.ViewerAddress(viewerKind);
        if (!IsInstalled(viewerKind, address))
        {
            DiagLog.Warn("RDESK", $"viewer {viewerKind} is not installed");
            return (false, RemoteDesktopReason.ViewerMissing);
        }

        var (success, error) = await RemoteDesktopViewerLauncher
            .TryOpenAsync(viewerKind, address)
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        if (success) return (true, RemoteDesktopReason.Ok);
        DiagLog.Warn("RDESK", $"viewer launch failed: {error ?? "unknown"}");
        return (false, RemoteDesktopReason.ViewerLaunchFailed);
    }

    /// <summary>
    /// Screen Sharing is part of macOS. A viewer started by name must be found on PATH (with the
    /// Windows executable extensions); one found by full path must exist.
    /// </summary>
    private static bool IsInstalled(RemoteDesktopViewerKind viewerKind, string address)
    {
        try
        {
            var info = RemoteDesktopViewerLauncher.CreateStartInfo(
                viewerKind, address, OperatingSystem.IsWindows(), OperatingSystem.IsMacOS());
            if (info.UseShellExecute) return true;
            if (Path.IsPathRooted(info.FileName)) return File.Exists(info.FileName);
            return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Any(dir => File.Exists(Path.Combine(dir, info.FileName)));
        }
        catch (Exception error) when (error is FileNotFoundException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
