using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The agent-output line classifiers the agent process services call, as MainWindow.LifecycleSync.cs and
// MainWindow.15.cs hold them (both pieces are still held out; drop these when they build).
public partial class MainWindow
{
    /// <summary>Classify one agent stdout line into the folder row's incident signal.</summary>
    internal static MainWindow.FolderStatusSignal ClassifyFolderLine(string line)
    {
        // The order of these tests decides precedence. Disk-full outranks everything, and progress
        // outranks removal and failure wording. Deferred is tested before Failure, so a deferral
        // line that also says "fail" stays Deferred.
        if (line.Contains("[sync][DISKFULL]", StringComparison.Ordinal))
        {
            return FolderStatusSignal.DiskFull;
        }

        if (IsTransferProgressLine(line)
            || line.Contains("Uploading", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Downloaded", StringComparison.OrdinalIgnoreCase)
            || IsRecoverableDeltaResendLine(line)
            || IsSyncSuccessLine(line))
        {
            return FolderStatusSignal.Progress;
        }

        if (line.Contains("SYNC_FOLDER_REMOVED", StringComparison.Ordinal) ||
            line.Contains("[sync][REMOVED]", StringComparison.Ordinal) ||
            line.Contains("Sync folder was deleted", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Sync root missing", StringComparison.OrdinalIgnoreCase))
        {
            return FolderStatusSignal.RootMissing;
        }

        if (line.Contains("[sync][CLOUD-PLACEHOLDER]", StringComparison.Ordinal)) return FolderStatusSignal.CloudPlaceholder;

        if (SyncTelemetryTracker.IsTransferDeferredLine(line)) return FolderStatusSignal.Deferred;

        if (IsActionableFailureLine(line)) return FolderStatusSignal.Failure;

        return FolderStatusSignal.None;
    }

    /// <summary>
    /// A per-file success line: the engine's upload/download success markers.
    /// </summary>
    private static bool IsSyncSuccessLine(string line)
        => line.Contains("[sync] Uploaded:", StringComparison.Ordinal)
            || line.Contains("[sync] Downloaded v", StringComparison.Ordinal);

    /// <summary>
    /// True when a stdout line is an ACTIONABLE sync failure. Recoverable delta notices and transient
    /// deferrals are excluded so a self-healing folder does not flip to sync-error.
    /// </summary>
    internal static bool IsActionableFailureLine(string line)
    {
        // These two exclusions repeat the classifier's ordering, so the method gives the same
        // answer when called directly.
        if (IsRecoverableDeltaResendLine(line)) return false;
        if (SyncTelemetryTracker.IsTransferDeferredLine(line)) return false;
        // Incidental values are stripped first so they cannot match the wording tests below.
        var diagnosticLine = Telemetry.StripIncidentalValues(line);
        // The wording tests are broad substring matches, so any remaining line that mentions
        // "error" or "fail" counts as actionable.
        return diagnosticLine.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase) ||
            diagnosticLine.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            diagnosticLine.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
            diagnosticLine.Contains("HTTP 4", StringComparison.Ordinal) ||
            diagnosticLine.Contains("HTTP 5", StringComparison.Ordinal);
    }

    private static bool IsRecoverableDeltaResendLine(string line)
        => line.Contains("[sync][DELTA]", StringComparison.OrdinalIgnoreCase) &&
           (line.Contains("[RECOVER]", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("will re-send the full file", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("re-sending the full file", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Recognize the machine-readable per-file progress records the agent emits as it transfers
    /// content.
    /// </summary>
    private static bool IsTransferProgressLine(string line)
        => line.Contains("[sync][METRICS] plan-add", StringComparison.Ordinal) ||
           line.Contains("[sync][METRICS] done-add", StringComparison.Ordinal) ||
           line.Contains("[sync][METRICS] upload-progress", StringComparison.Ordinal) ||
           line.Contains("[sync][METRICS] download-progress", StringComparison.Ordinal) ||
           line.Contains("[sync][BATCH][IMPORTANT][UPLOAD]", StringComparison.Ordinal) ||
           line.Contains("[sync][IMPORTANT][UPLOAD]", StringComparison.Ordinal);

    internal static bool IsDeviceRevokedLine(string text)
    {
        return text.Contains("[sync][AUTH]", StringComparison.Ordinal)
            && text.Contains("Device was revoked", StringComparison.OrdinalIgnoreCase);
    }
}
