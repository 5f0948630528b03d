using System.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Starts the user-selected desktop viewer.
/// TigerVNC's <c>127.0.0.1::port</c> target is distinct from Screen Sharing's
/// <c>vnc://127.0.0.1:port</c> URL and intentionally requires a different platform dispatch.
/// </summary>
internal static class RemoteDesktopViewerLauncher
{
    private const int ImmediateFailureWindowMs = 1500;

    public static async Task<RemoteDesktopViewerOpenResult> TryOpenAsync(
        RemoteDesktopViewerKind viewerKind,
        string viewerAddress)
    {
        try
        {
            using var process = Process.Start(CreateStartInfo(
                viewerKind,
                viewerAddress,
                OperatingSystem.IsWindows(),
                OperatingSystem.IsMacOS()))
                ?? throw new InvalidOperationException("The viewer process did not start.");

            var exitTask = process.WaitForExitAsync();

            // A viewer still running after the window counts as opened, as does one that exited
            // with code 0. Disposing the Process object on return does not end the viewer.
            if (await Task.WhenAny(exitTask, Task.Delay(ImmediateFailureWindowMs)) == exitTask &&
                process.ExitCode != 0)
                throw new InvalidOperationException($"The viewer exited with code {process.ExitCode}.");

            return new RemoteDesktopViewerOpenResult(true, null);
        }
        catch (Exception ex)
        {
            return new RemoteDesktopViewerOpenResult(false, ex.Message);
        }
    }

    internal static ProcessStartInfo CreateStartInfo(
        RemoteDesktopViewerKind viewerKind,
        string viewerAddress,
        bool isWindows,
        bool isMacOS,
        string? macTigerVncExecutable = null)
    {
        // A blank address is rejected before any platform check, for both viewer kinds.
        if (string.IsNullOrWhiteSpace(viewerAddress))
            throw new ArgumentException("Viewer address is required.", nameof(viewerAddress));

        if (viewerKind == RemoteDesktopViewerKind.ScreenSharing)
        {
            if (!isMacOS)
                throw new PlatformNotSupportedException("Screen Sharing is available only on macOS.");

            return new ProcessStartInfo(viewerAddress)
            {
                UseShellExecute = true,
            };
        }

        // With shell execution off, the bare name is resolved through PATH on Windows and Linux.
        // ArgumentList passes the address as a single argument without manual quoting.
        return new ProcessStartInfo
        {
            FileName = isMacOS
                ? ResolveMacTigerVncExecutable(macTigerVncExecutable)
                : isWindows
                    ? "vncviewer.exe"
                    : "vncviewer",
            UseShellExecute = false,
            ArgumentList = { viewerAddress },
        };
    }

    private static string ResolveMacTigerVncExecutable(string? explicitPath)
    {
        // An explicit path is returned without checking that it exists.
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return explicitPath;

        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Candidates are tried in order, and the first existing file wins; if none exists, a
        // FileNotFoundException is thrown.
        return new[]
            {
                "/Applications/TigerVNC.app/Contents/MacOS/vncviewer",
                Path.Combine(userProfile, "Applications", "TigerVNC.app", "Contents", "MacOS", "vncviewer"),
                "/opt/homebrew/bin/vncviewer",
                "/usr/local/bin/vncviewer",
            }.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException(
                "TigerVNC is not installed. Install TigerVNC or select macOS Screen Sharing.");
    }
}
