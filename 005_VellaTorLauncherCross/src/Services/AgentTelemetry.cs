using System.Collections.Concurrent;
using System.Diagnostics;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Child-agent exit reporting for the headless Avalonia launcher, built on
/// the core <see cref="Telemetry"/>.</summary>
internal static class AgentTelemetry
{
    private const int TailLines = 12;

    /// <summary>Exit 143 is the agent's clean shutdown convention: the launcher
    /// asked it to stop, so reporting it as a crash would be a false alarm.
    /// Any other non-zero exit still reports with its tail, unless the stop
    /// was expected.</summary>
    internal const int AgentCleanShutdownExitCode = 143;

    /// <summary>Folder agent exit 2: the per-folder upload lock is already held
    /// by a peer agent process, the expected collision of two concurrent starts
    /// for one folder. The loser exits immediately with nothing to say. Every
    /// other nonzero code still reports.</summary>
    internal const int AgentLockHeldExitCode = 2;

    public static AgentExitWatcher Attach(Process process, string role)
    {
        var tail = new ConcurrentQueue<string>();
        var watcher = new AgentExitWatcher();

        // Blank stderr lines are dropped, so they do not push real lines out of the 12-line tail.
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;

            tail.Enqueue(e.Data);
            Trim(tail);
        };

        process.Exited += (_, _) =>
        {
            int code;
            // Reading ExitCode can throw once the process is gone; the exit is then not reported
            // at all.
            try { code = process.ExitCode; }
            catch { return; }

            // 0 is a normal stop; 143 is the agent's clean shutdown; 2 is a held
            // folder lock. An expected stop suppresses any code.
            if (!ShouldCaptureExit(code, watcher.ExpectedStop))
                return;

            string? joined = tail.IsEmpty ? null : string.Join("\n", tail);
            Telemetry.CaptureAgentExit(role, code, joined);
        };

        return watcher;
    }

    internal static bool ShouldCaptureExit(int exitCode, bool expectedStop) =>
        !expectedStop
        && exitCode is not 0
        && exitCode is not AgentCleanShutdownExitCode
        && exitCode is not AgentLockHeldExitCode;

    private static void Trim(ConcurrentQueue<string> tail)
    {
        // Another handler may dequeue at the same time; TryDequeue tolerates an empty queue, so
        // the loop just ends.
        while (tail.Count > TailLines)
            tail.TryDequeue(out _);
    }
}

internal sealed class AgentExitWatcher
{
    private volatile bool _expectedStop;

    public bool ExpectedStop => _expectedStop;

    /// <summary>
    /// Call this before asking the agent to stop; an exit seen first is reported as unexpected.
    /// </summary>
    public void MarkExpectedStop() =>
        _expectedStop = true;
}
