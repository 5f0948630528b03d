using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The running instance's self-description, written while it holds the
/// instance lock and read when ANOTHER process finds that lock busy.
/// </summary>
/// <remarks>
/// <para>
/// This exists for the one case the lock alone cannot cover: a launcher
/// build blocked by the STARTUP MIGRATION GATE
/// (<c>startup-preview-multiple-launchers.md</c> §1) because it is older
/// than the version that last owned this profile. Nothing in that gate
/// needs a running sibling — and showing the generic "already open"
/// window instead is what stranded testers. Reading this marker is how
/// the blocked build can tell its user <i>which</i> version is in the way.
/// </para>
/// <para>
/// Deliberately carries no tray handle and nothing else read-write: only
/// what a notice when the gate fails requires, so it cannot go stale in a
/// way that mis-steers anybody (a stale marker only ever degrades the
/// notice back to the generic wording). Written atomically — a notice
/// escalator must never trip over a half-written file.
/// </para>
/// </remarks>
public static class RunningInstanceMarker
{
    /// <summary>File name inside the isolated profile directory.</summary>
    public const string FileName = "launcher-instance.json";

    /// <summary>Best-effort: a marker that could not be written only costs
    /// the version detail in one notice.</summary>
    public static void Write(string profileDir, RunningInstanceInfo info)
    {
        try
        {
            Directory.CreateDirectory(profileDir);
            var path = System.IO.Path.Combine(profileDir, FileName);
            // The temporary name is unique per call, so two writers never share a sibling file;
            // the move then replaces the marker in one step and a reader sees either the old or
            // the new content, never a partial one.
            var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(info));
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch
            {
                // Removes the orphaned sibling before rethrowing; the outer catch then swallows
                // the failure so a failed write costs only the detail.
                try { File.Delete(temporaryPath); }
                catch { /* best effort temporary cleanup */ }
                throw;
            }
        }
        catch
        {
            // Never lets the singleton-recovery path fail.
        }
    }

    /// <summary>What the lock holder published about itself, or null when
    /// it published nothing readable (an older build, or an alien owner).</summary>
    public static RunningInstanceInfo? TryRead(string profileDir)
    {
        try
        {
            var path = System.IO.Path.Combine(profileDir, FileName);
            if (!File.Exists(path)) return null;
            var info = JsonSerializer.Deserialize<RunningInstanceInfo>(File.ReadAllText(path));
            // A marker without a version is treated as absent, which makes the notice fall back to
            // the generic wording instead of printing an empty version.
            return string.IsNullOrWhiteSpace(info?.Version) ? null : info;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Describes the instance holding the lock, for the blocked-build notice.
    /// </summary>
    public static string DescribeBlockingInstance(RunningInstanceInfo? running, bool markerStale)
    {
        if (running == null)
            return "another VellaTor instance (it published no details, so it may belong to a different profile or user account)";
        if (markerStale)
            return $"another VellaTor instance (the recorded details — version {running.Version}, "
                 + $"PID {running.Pid} — no longer match a running process, so it was probably restarted)";

        return $"version {running.Version} (PID {running.Pid})";
    }

    /// <summary>
    /// Classifies a lost instance-lock race by comparing the versions only
    /// (used by the UPGRADE TAKEOVER, which must not signal same-version
    /// builds because they cannot safely share one data directory).
    /// </summary>
    /// <remarks>
    /// Version-only is the right comparison here and nowhere else: the
    /// notice classifier needs the profile HORIZON too and therefore lives
    /// in <see cref="SecondInstanceClassifier"/>. Unparseable versions are
    /// UnknownBuildBlocked — see that type for the rule.
    /// </remarks>
    public static SecondInstanceKind Classify(string? runningVersion, string? ourVersion)
    {
        // An unreadable running version is never assumed older, so a takeover is never signalled
        // on guesswork.
        if (!TryParse(runningVersion, out var running)) return SecondInstanceKind.UnknownBuildBlocked;
        // When our own version cannot be parsed we cannot claim to be newer; the lock holder keeps
        // precedence.
        if (!TryParse(ourVersion, out var ours)) return SecondInstanceKind.SameOrNewerAlreadyRunning;

        // Equal versions fall into SameOrNewerAlreadyRunning, so a same-version build is never
        // treated as a newer one, e.g. 2.4.0 against 2.4.0.
        return ours > running
            ? SecondInstanceKind.NewerBuildBlocked
            : SecondInstanceKind.SameOrNewerAlreadyRunning;
    }

    /// <summary>Version compare that tolerates the "-preview.N" / "+sha"
    /// decorations the build pipeline appends.</summary>
    internal static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;

        var core = value.Trim();
        // Keeps only the numeric core, e.g. "2.4.1-preview.3+abc" becomes "2.4.1"; decorations are
        // ignored, so two previews of one core version compare equal.
        var cut = core.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) core = core[..cut];

        // The assignment inside the condition only stores the parsed value; on failure version
        // stays 0.0.0 and false is returned.
        return Version.TryParse(core, out var parsed) && (version = parsed) != null;
    }
}
