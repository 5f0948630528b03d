using System.Diagnostics;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Answers "what happened to my VellaTor agent?" from one command instead of
/// momentum, screenshots, or source archaeology.
///
/// Two sources feed the report:
///   1. The managed agent writes a <c>lifecycle-status.json</c> snapshot (below).
///   2. The remote-listen single-instance lock file carries the holder's pid as its first line.
///      A stale side-car whose pid is no longer running is the classic invisible failure mode
///      this diagnostic exists for.
///
/// Design constraints:
///   - Read-only: it reports facts; it never kills, evicts, or mutates anything. Operator
///     actions stay explicit elsewhere.
///   - Pids are context for a read-only report and are never used as kill authority.
/// </summary>
public static class LifecycleDiagnostic
{
    public const string StatusFileName = "lifecycle-status.json";

    /// <summary>
    /// ONE warning, process-wide, per noticed condition. A sustained write
    /// failure reports once, not once per event.
    /// </summary>
    private static int _statusWriteFailureReported;

    /// <summary>Where the snapshot lives for a managed home.</summary>
    public static string StatusFilePath(string managedHome)
    {
        return Path.Combine(managedHome, StatusFileName);
    }

    /// <summary>
    /// Persist the snapshot atomically (write-then-rename) so a reader can never observe a
    /// half-written file. Best-effort: a lifecycle snapshot that cannot be written must not
    /// break the work it is reporting on.
    /// </summary>
    public static void WriteStatus(string managedHome, ManagedAgentStatusSnapshot snapshot)
    {
        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(managedHome);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
            var destination = StatusFilePath(managedHome);
            // The random suffix keeps concurrent writers off the same scratch file. Keeping it
            // beside the destination means the move stays on one volume and can replace the target
            // as a rename.
            tempPath = destination + ".tmp-" + Path.GetRandomFileName();
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, destination, overwrite: true);
            // Clearing the path marks the scratch file as consumed, so the finally block deletes
            // it only when the write or the move threw.
            tempPath = null;
            // A successful write re-arms the one-time failure notice.
            Interlocked.Exchange(ref _statusWriteFailureReported, 0);
        }
        catch
        {
            ReportStatusWriteFailure();
            // Missing diagnostics must not break the lifecycle being reported.
        }
        finally
        {
            if (tempPath is not null)
            {
                try { File.Delete(tempPath); }
                catch
                {
                    // A leftover scratch file is still worth reporting.
                    ReportStatusWriteFailure();
                }
            }
        }
    }

    // ONE warning, process-wide, per noticed condition: a sustained write
    // failure must report once, not once per event.
    private static void ReportStatusWriteFailure()
    {
        // Exchange returns the previous value, so only the caller that flips 0 to 1 emits the
        // notice. Concurrent or repeated failures stay silent until a successful write resets the
        // flag.
        if (Interlocked.Exchange(ref _statusWriteFailureReported, 1) == 0)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Managed-agent lifecycle status could not be written or its scratch could not be removed; diagnostics may be stale.",
                "agent.lifecycle",
                new[] { "agent-lifecycle-status-write" });
        }
    }

    /// <summary>Read the snapshot if one exists; null when absent or unreadable.</summary>
    public static ManagedAgentStatusSnapshot? ReadStatus(string managedHome)
    {
        try
        {
            var path = StatusFilePath(managedHome);
            if (!File.Exists(path))
            {
                return null;
            }

            // Case-insensitive matching accepts files whose property casing differs. Fields absent
            // from the JSON come back as defaults, which is why the report checks WrittenAtUtc
            // against default.
            return JsonSerializer.Deserialize<ManagedAgentStatusSnapshot>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The pid recorded on the lock side-car (first line), or null when the file is absent,
    /// unreadable, or carries no positive pid. Read-only: never a kill signal.
    /// </summary>
    public static int? TryReadListenerLockOwnerPid(string lockPath)
    {
        try
        {
            if (!File.Exists(lockPath))
            {
                return null;
            }

            // ReadWrite sharing lets the read open the file while the lock holder still has it
            // open for writing.
            using var stream = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // An empty file gives a null first line, which fails TryParse and yields null. Zero
            // and negative values are rejected, so callers only ever see a positive pid.
            return int.TryParse(reader.ReadLine(), out var pid) && pid > 0 ? pid : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether a process with this pid exists and has not exited. Read-only probe.</summary>
    public static bool IsProcessAlive(int pid)
    {
        if (pid <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            // A process that exists but cannot be inspected lands in the catch below and is
            // reported as not alive.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Render the read-only report. Pure formatting over already-read facts;
    /// <paramref name="isProcessAlive"/> is injectable.
    /// </summary>
    public static string FormatReport(
        ManagedAgentStatusSnapshot? status,
        int? listenerLockOwnerPid,
        string managedHome,
        string deviceId,
        Func<int, bool>? isProcessAlive = null,
        DateTimeOffset? nowUtc = null)
    {
        // With no probe given, the live process check is used. Tests pass a fake so the report
        // does not depend on real pids.
        var alive = isProcessAlive ?? IsProcessAlive;
        string Pid(int? pid) => pid is null
            ? "(unknown)"
            : alive(pid.Value) ? $"{pid} (running)" : $"{pid} (NOT running — stale record)";

        var builder = new StringBuilder();
        builder.AppendLine("VellaTor agent lifecycle diagnostic (read-only)");
        builder.AppendLine($"  managed home        : {managedHome}");
        builder.AppendLine($"  device id           : {(string.IsNullOrWhiteSpace(deviceId) ? "(unknown)" : deviceId)}");

        if (status is null)
        {
            builder.AppendLine("  managed-agent status: no lifecycle-status.json found (agent not running, or predates this diagnostic).");
        }
        else
        {
            builder.AppendLine($"  agent pid           : {Pid(status.AgentPid)}");
            builder.AppendLine($"  agent build path    : {status.AgentBuildPath ?? "(unknown)"}");
            // A null owner means the agent runs standalone, which the report shows instead of
            // "(unknown)".
            builder.AppendLine($"  owner launcher pid  : {(status.OwnerLauncherPid is null ? "(standalone — no launcher owner)" : Pid(status.OwnerLauncherPid))}");
            builder.AppendLine($"  terminal auth       : {(status.TerminalAuthTripped ? "TRIPPED — " + (status.TerminalAuthReason ?? "(no reason recorded)") : "not tripped")}");
            // A default timestamp marks a value missing from a legacy or truncated file.
            var hasWrittenAt = status.WrittenAtUtc != default;
            // The age is shown only when a current time is supplied. Otherwise the timestamp
            // prints on its own.
            TimeSpan? writtenAge = nowUtc is not null && hasWrittenAt ? nowUtc.Value - status.WrittenAtUtc : null;
            builder.AppendLine($"  status written at   : {(hasWrittenAt ? $"{status.WrittenAtUtc:O}" + (writtenAge is null ? string.Empty : $" ({FormatAge(writtenAge.Value)})") : "(unrecorded — status file is truncated or predates this field)")}");
            if (status.Bindings is null || status.Bindings.Count == 0)
            {
                builder.AppendLine("  bindings            : (none)");
            }
            else
            {
                builder.AppendLine($"  bindings            : {status.Bindings.Count}");
                foreach (var binding in status.Bindings)
                {
                    // ResolvedPath carries a raw, user-typed working-tree path, so it
                    // is escaped here; a newline or tab would otherwise split the report line.
                    builder.AppendLine($"    - path={LogValue.Escape(binding.ResolvedPath)} pid={(binding.ChildPid is null ? "(exited)" : Pid(binding.ChildPid))} " +
                                       $"mode={binding.Mode} build={binding.BuildPath ?? "(unknown)"}");
                }
            }
        }

        // This line is written whether or not a status snapshot was found, because the lock file
        // is read separately.
        builder.AppendLine("  listener lock owner : " + (listenerLockOwnerPid is null
            ? "(no remote-listen lock held for this device)"
            : alive(listenerLockOwnerPid.Value)
                ? $"{listenerLockOwnerPid} (running)"
                : $"{listenerLockOwnerPid} (NOT running — stale side-car; the lock is not actually held)"));

        return builder.ToString();
    }

    private static string FormatAge(TimeSpan age)
    {
        if (age < TimeSpan.Zero)
        {
            // A snapshot dated in the future points at clock skew — say so instead
            // of inventing a plausible "5s ago".
            return "in the future — check clock skew";
        }
        // Each unit is truncated rather than rounded. For example, 59.9s gives "59s ago", 90s
        // gives "1m ago", 119m gives "1h ago", and 47h gives "1d ago".
        if (age.TotalMinutes < 1)
        {
            return $"{(int)age.TotalSeconds}s ago";
        }

        return age.TotalHours < 1
            ? $"{(int)age.TotalMinutes}m ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours}h ago" : $"{(int)age.TotalDays}d ago";
    }

    /// <summary>
    /// A point-in-time snapshot of what the managed agent currently owns.
    /// </summary>
    public sealed record ManagedAgentStatusSnapshot(
        int AgentPid,
        string? AgentBuildPath,
        int? OwnerLauncherPid,
        long? OwnerLauncherStartedAtUtcTicks,
        IReadOnlyList<BindingSnapshot> Bindings,
        bool TerminalAuthTripped,
        string? TerminalAuthReason,
        string ConfiguredDeviceId,
        DateTimeOffset WrittenAtUtc);

    /// <summary>One folder binding's child process fact.</summary>
    public sealed record BindingSnapshot(string ResolvedPath, int? ChildPid, string Mode, string? BuildPath);
}
