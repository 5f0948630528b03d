using System.Diagnostics;
using System.IO;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Marker-identified "stop the incumbent" for the upgrade takeover.
/// Only ever signals a process whose PID still has the start time the
/// marker recorded — see <see cref="UpgradeTakeover.IsPlausibleHolder"/>.
/// </summary>
public static class RunningInstanceStopper
{
    /// <summary>
    /// Start times are compared with this slack, so a marker start time within five minutes of the
    /// observed one still counts as the same process.
    /// </summary>
    private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Asks the marked process to exit and waits for it. False means the
    /// incumbent refused/could not be stopped or the PID is no longer the
    /// instance we marked — either way the caller falls back to the
    /// ordinary wait-or-refuse path and never assumes ownership.
    /// </summary>
    public static bool TryStop(RunningInstanceInfo running, TimeSpan timeout, Action<string>? log = null)
    {
        try
        {
            Process process;
            // GetProcessById throws ArgumentException when no process has that PID, which here
            // means the marked holder has already exited.
            try { process = Process.GetProcessById(running.Pid); }
            catch (ArgumentException) { log?.Invoke($"holder PID {running.Pid} is no longer running"); return false; }

            using (process)
            {
                DateTimeOffset observedStartUtc;
                string name;
                try
                {
                    // StartTime can throw for a process owned by another user or one that has just
                    // exited; that path refuses rather than guessing identity.
                    var startTime = process.StartTime;
                    observedStartUtc = startTime.ToUniversalTime();
                    name = process.ProcessName;
                }
                catch (Exception ex)
                {
                    log?.Invoke($"cannot inspect holder PID {running.Pid}: {ex.GetType().Name}");
                    return false;
                }
                var commandLine = TryReadCommandLine(running.Pid);
                // Identity must be re-proven right before signalling: a recycled PID belonging to
                // an unrelated program must never be asked to exit.
                var match = UpgradeTakeover.ClassifyHolder(
                    name, observedStartUtc, running.StartedUtc, StartTimeTolerance, commandLine);
                if (match != UpgradeTakeover.HolderMatch.Match)
                {
                    var detail = match == UpgradeTakeover.HolderMatch.NotVellaTor
                        ? $"nothing identifies it as VellaTor (name '{name}', command line '{commandLine ?? "unavailable"}')"
                        : $"start times disagree (process {observedStartUtc:O} vs marker {running.StartedUtc:O})";
                    log?.Invoke($"PID {running.Pid} does not match the marker: {detail}; refusing to signal it");
                    return false;
                }
                // Only a polite exit request is sent; a refusal returns false and nothing is ever
                // force-killed.
                if (!RequestGracefulExit(process, log))
                    return false;
                // The cast truncates to whole milliseconds; a false result leaves the holder
                // running and the caller keeps waiting or refusing.
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    log?.Invoke($"holder PID {running.Pid} did not exit within {timeout.TotalSeconds:0}s");
                    return false;
                }
                log?.Invoke($"holder PID {running.Pid} exited; taking over as primary");
                return true;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("takeover attempt failed: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// True when the marker plainly no longer describes a live VellaTor
    /// (PID gone or recycled). Used only to make the ref-out/notice copy
    /// honest — it never authorises a takeover.
    /// </summary>
    public static bool MarkerLooksStale(RunningInstanceInfo? running)
    {
        // A missing marker or a non-positive PID cannot describe a live process, so it is reported
        // as stale.
        if (running == null || running.Pid <= 0) return true;
        try
        {
            using var process = Process.GetProcessById(running.Pid);
            var name = process.ProcessName;
            var startTime = process.StartTime;
            return !UpgradeTakeover.IsPlausibleHolder(
                name,
                startTime.ToUniversalTime(),
                running.StartedUtc,
                StartTimeTolerance,
                TryReadCommandLine(running.Pid));
        }
        catch
        {
            // Any failure to inspect the PID counts as stale; this only affects notice wording and
            // never authorises a takeover.
            return true;
        }
    }

    /// <summary>
    /// Linux-only identity evidence. /proc/&lt;pid&gt;/cmdline holds the
    /// NUL-separated arguments; null-for-unreadable is the caller's
    /// "identify conservatively" signal — it never defaults to treating
    /// the process as ours.
    /// </summary>
    private static string? TryReadCommandLine(int pid)
    {
        try
        {
            var path = $"/proc/{pid}/cmdline";
            if (!File.Exists(path)) return null;   // Windows, or the process is gone
            // The arguments are NUL-separated; turning them into spaces gives one searchable
            // string, and Trim drops the trailing separator.
            return File.ReadAllText(path).Replace('\0', ' ').Trim();
        }
        catch
        {
            return null;
        }
    }

    private static bool RequestGracefulExit(Process process, Action<string>? log)
    {
        if (OperatingSystem.IsWindows())
        {
            // WM_CLOSE via the main window — a GUI takes it as Quit, not a
            // force-kill. No window means there is nothing polite to ask.
            if (process.CloseMainWindow()) return true;
            // CloseMainWindow returns false when the process has no main window or the message
            // could not be posted.
            log?.Invoke($"PID {process.Id} did not accept a close request");
            return false;
        }

        try
        {
            // SIGTERM lets the holder shut down cleanly; the arguments are fixed and carry only
            // the numeric PID.
            var psi = new ProcessStartInfo("kill", "-TERM " + process.Id)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using var kill = Process.Start(psi);
            if (kill == null) { log?.Invoke($"could not run kill -TERM {process.Id}"); return false; }
            // Waits at most five seconds for kill itself, not for the holder to exit; the holder's
            // exit is awaited by the caller.
            kill.WaitForExit(5000);
            // A non-zero exit code means the signal was not delivered, for example a missing
            // process or denied permission.
            if (kill.ExitCode != 0)
            {
                log?.Invoke($"kill -TERM {process.Id} exited {kill.ExitCode}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"could not signal PID {process.Id}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
