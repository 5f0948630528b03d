/*
 * Keeps the non-secret Remote Desktop configuration as JSON in a file under the launcher data
 * path. Read falls back to the default configuration when the file is absent, deserializes to
 * null, or can't be read or parsed. Write stages the JSON in a uniquely named sibling file and
 * moves it over the target while holding a lock shared by all writers in the process.
 */
using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Local non-secret Remote Desktop backend configuration. The backend secret is
/// stored separately in platform protected storage by
/// <see cref="RemoteDesktopCredentialStore"/>.
/// </summary>
internal static class RemoteDesktopConfigurationFile
{
    private const string FileName = "remote-desktop.json";
    /// <summary>
    /// Serializes writers within this process so their staging and moves don't interleave.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Follows the same one-shot notice pattern: 1 after a reported cleanup failure, back to 0
    /// after a successful delete.
    /// </summary>
    private static int _cleanupFailureReported;

    public static RemoteDesktopBackendConfiguration Read()
    {
        var path = LauncherRuntimeOptions.GetVellaTorPath(FileName);
        try {
            if (!File.Exists(path)) {
                return RemoteDesktopBackendConfiguration.Default;
            }
            // A JSON literal null deserializes to null and is also mapped to the default.
            return JsonSerializer.Deserialize<RemoteDesktopBackendConfiguration>(
                       File.ReadAllText(path))
                   ?? RemoteDesktopBackendConfiguration.Default;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) {
            DiagLog.Warn("RDESK", "remote desktop configuration unreadable; treating as not configured");
            return RemoteDesktopBackendConfiguration.Default;
        }
    }

    public static void Write(RemoteDesktopBackendConfiguration configuration)
    {
        var path = LauncherRuntimeOptions.GetVellaTorPath(FileName);
        lock (Gate) {
            string? staged = null;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A GUID suffix gives each write its own staging path.
                staged = path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(staged, JsonSerializer.Serialize(configuration));
                // Writing the staged file first means a failure inside WriteAllText leaves the
                // existing configuration file untouched.
                File.Move(staged, path, overwrite: true);
            }
            finally {
                // After a successful move the staged path no longer exists and File.Delete does
                // nothing. After a failure it removes the partial file. Exceptions from the write
                // or move still propagate once this cleanup runs.
                if (staged is not null) {
                    try {
                        File.Delete(staged);
                        Interlocked.Exchange(ref _cleanupFailureReported, 0);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                        if (Interlocked.Exchange(ref _cleanupFailureReported, 1) == 0) {
                            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                                "Remote Desktop configuration staging cleanup failed; only this operation's staging path was targeted.",
                                "launcher-remote-desktop",
                                "remote-desktop-configuration-temp-cleanup-failed");
                        }
                    }
                }
            }
        }
    }
}
