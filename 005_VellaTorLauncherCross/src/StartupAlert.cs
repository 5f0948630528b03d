using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross;

// Surfaces a startup failure to a user, but only when the process was launched windowed —
// by double-click or a launcher icon, where nothing will ever read stderr.
//
// What
// ----
// A dialog. It needs no GUI framework and no STA thread, so it runs before either is up and
// still shows when the failure IS the framework failing to load.
// The platform tools used here ship with their OS — osascript, zenity,
// MessageBoxW — so no new bundled dependency. `notify-send` is the last Linux resort: every
// graphical session runs a notification daemon, so it reaches a user even with no dialog
// helper.
//
// Terminal users never see it. A launcher run from a terminal, a script or CI has its
// stderr redirected or a real console width, so the log line alone is the whole story.
internal static class StartupAlert
{
    // A user dismisses a dialog in seconds. This is a backstop against a dialog tool that
    // hangs, never a UX budget.
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    // Environment variables set by CI systems and test harnesses; running under any of them
    // is not a user.
    private static readonly string[] HarnessVariables =
    {
        "CI", "GITHUB_ACTIONS", "TF_BUILD", "BUILD_BUILDID", "JENKINS_URL", "TEAMCITY_VERSION",
        "VSTEST_HOST_DEBUG", "VSTEST_RUNNER_DEBUG", "TESTINGPLATFORM_HOTRELOAD_ENABLED",
        "VELLATOR_TEST_MODE",
    };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    public static void Show(string message)
    {
        ShowCore(message, Console.Error, CurrentFacts(), ShowPlatformAlert);
    }

    // Deterministic for one fact set so the decision is pinned without a dialog tool.
    internal static void ShowCore(
        string message,
        TextWriter errorWriter,
        WindowedLaunchFacts facts,
        Action<string> showPlatformAlert)
    {
        // The terminal answer comes first and no fact below can silence it: a process given a
        // console gets the reason regardless of how it was launched.
        try
        {
            // A null writer is skipped, and a writer that throws is swallowed, so the windowed
            // check below always runs.
            errorWriter?.WriteLine(message);
        }
        catch
        {
            // Nobody left to tell; exiting is the point.
        }

        if (!LooksWindowed(facts))
            return;

        try
        {
            showPlatformAlert(message);
        }
        catch
        {
            // The process is already committed to exiting.
        }
    }

    private static void ShowPlatformAlert(string message)
    {
        if (OperatingSystem.IsMacOS())
        {
            ShowMac(message);
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            ShowWindows(message);
            return;
        }

        ShowLinux(message);
    }

    // A launcher icon gives the process no terminal: the streams are redirected to a file,
    // pipe, or `/dev/null`, or there is no console whose width can be read. `WindowWidth`
    // throws when there is no console, so an unreadable width counts as no console too.
    //
    // Inside a macOS `.app` bundle a redirected stream is itself a sign of a Finder or Dock
    // launch, so there it counts as windowed rather than as a script.
    //
    // UI automation and any harness never get a dialog.
    internal static bool LooksWindowed(WindowedLaunchFacts facts)
    {
        // Checked before the bundle rule, so a harness or UI automation run never gets a dialog,
        // even from inside a `.app` bundle.
        if (facts.UiAutomationMode || facts.UnderHarness)
            return false;
        // Only on macOS. Elsewhere a redirected stream falls through to the script case below.
        if (facts.IsMacOS && IsInsideAppBundle(facts.BaseDirectory))
            return facts.OutputRedirected || (facts.ConsoleWindowWidth is null or <= 0);
        if (facts.OutputRedirected)
            return false;

        return facts.ConsoleWindowWidth is null or <= 0;
    }

    /// <summary>
    /// Backslashes are turned into slashes and trailing slashes are dropped, so
    /// "/Applications/VellaTor.app/Contents/MacOS/" matches. The match is ordinal, so case must
    /// agree.
    /// </summary>
    internal static bool IsInsideAppBundle(string baseDirectory) =>
        baseDirectory.Replace('\\', '/').TrimEnd('/').EndsWith(".app/Contents/MacOS", StringComparison.Ordinal);

    internal static bool IsUnderHarness(Func<string, string?> getVariable)
    {
        foreach (var name in HarnessVariables)
        {
            var value = getVariable(name);
            // Any non-blank value counts except "false" (any case) and "0". So CI=true or CI=1
            // means harness, while CI=False does not.
            if (!string.IsNullOrWhiteSpace(value)
                && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
                && value != "0")
            {
                return true;
            }
        }

        return false;
    }

    private static WindowedLaunchFacts CurrentFacts()
    {
        int? consoleWidth;
        try
        {
            // Throws when no console is attached. Null then reads as "no console" in
            // LooksWindowed.
            consoleWidth = Console.WindowWidth;
        }
        catch
        {
            consoleWidth = null;
        }

        return new WindowedLaunchFacts(
            IsMacOS: OperatingSystem.IsMacOS(),
            OutputRedirected: Console.IsErrorRedirected || Console.IsOutputRedirected,
            UiAutomationMode: LauncherRuntimeOptions.UiAutomationMode,
            UnderHarness: IsUnderHarness(Environment.GetEnvironmentVariable),
            BaseDirectory: AppContext.BaseDirectory,
            ConsoleWindowWidth: consoleWidth);
    }

    private static void ShowMac(string message)
    {
        // The `-e` script puts the whole message inside an AppleScript string, where a raw `\`
        // swallows its neighbour, so the message is escaped here. /usr/bin/osascript ships with
        // every macOS, and the path is fixed rather than resolved through PATH because this
        // runs precisely when resolving anything else has failed.
        RunDetached(
            "/usr/bin/osascript",
            new[]
            {
                "-e",
                $"""display alert "VellaTor" message "{Escape(message)}" as critical""",
            });
    }

    // zenity and kdialog draw a dialog; `notify-send` is the last resort: every graphical
    // session runs a notification daemon, so the line reaches the user even with no dialog
    // helper installed. The first tool that starts wins.
    private static void ShowLinux(string message)
    {
        // Tried in this order. A tool that starts counts as shown, even if it is killed after the
        // budget, so the later tools run only when an earlier one cannot be started.
        foreach (var (tool, arguments) in new[]
        {
            ("zenity", new[] { "--error", "--title=VellaTor", $"--text={message}" }),
            ("kdialog", new[] { "--error", message }),
            ("notify-send", new[] { "-u", "critical", "VellaTor", message }),
        })
        {
            if (RunDetached(tool, arguments))
                return;
        }
    }

    private static void ShowWindows(string message)
    {
        // MB_OK | MB_ICONERROR | MB_TOPMOST: user32 ships with Windows and
        // MessageBox needs no window, STA thread or framework.
        MessageBoxW(IntPtr.Zero, message, "VellaTor", 0x10 | 0x40000);
    }

    private static bool RunDetached(string fileName, string[] arguments)
    {
        try
        {
            // No shell is involved, so each ArgumentList entry reaches the tool as one argument
            // and the message is never shell-parsed.
            var info = new ProcessStartInfo(fileName) { UseShellExecute = false };
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);

            using var process = Process.Start(info);
            if (process is null)
                return false;

            // Waiting matters: the process exits right after this returns, before a user
            // could read the alert.
            if (!process.WaitForExit((int)Budget.TotalMilliseconds))
            {
                // Budget is 20 s, so the wait is 20000 ms. After that the tool and anything it
                // spawned are ended.
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }

            // Also true after a timeout kill, which stops ShowLinux from trying the next tool.
            return true;
        }
        catch
        {
            // A missing executable throws here, which makes ShowLinux try the next tool.
            return false;
        }
    }

    /// <summary>
    /// Backslashes must be doubled before quotes are escaped. Otherwise the escaping backslash
    /// would be doubled too. Example: a"b\c becomes a\"b\\c.
    /// </summary>
    private static string Escape(string message) =>
        message.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);

    internal readonly record struct WindowedLaunchFacts(
        bool IsMacOS,
        bool OutputRedirected,
        bool UiAutomationMode,
        bool UnderHarness,
        string BaseDirectory,
        int? ConsoleWindowWidth);
}
