namespace VellaTor.Launcher.Cross.Diagnostics;

using System.Diagnostics;

/// <summary>
/// Extends the macOS display WindowServer assertion long enough for the Avalonia
/// Metal renderer to create its swapchain. Without it, a background Dock/watchdog
/// launch can reach STARTUP while WindowServer still reports main display 0 inactive.
/// </summary>
internal static class MacRenderStartupGuard
{
    private const string CaffeinatePath = "/usr/bin/caffeinate";
    /// <summary>
    /// Fifteen seconds is the timeout passed to the "-t" option; caffeinate exits on its own, so
    /// nothing has to stop it.
    /// </summary>
    private const string AssertionSeconds = "15";

    internal static ProcessStartInfo CreateCaffeinateStartInfo()
        => new(CaffeinatePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-d", "-u", "-t", AssertionSeconds }
        };

    public static void Arm()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        try
        {
            using Process? caffeinate = Process.Start(CreateCaffeinateStartInfo());
            if (caffeinate is null)
            {
                DiagLog.Warn("STARTUP", "macOS display wake assertion could not be started");
                return;
            }

            // A short wait gives the assertion time to apply before the renderer starts; the child
            // is not checked for success.
            Thread.Sleep(250);
            DiagLog.Step("STARTUP", "macOS display wake assertion armed for Avalonia renderer");
        }
        catch (Exception ex)
        {
            DiagLog.Warn(
                "STARTUP",
                $"macOS display wake assertion unavailable: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
