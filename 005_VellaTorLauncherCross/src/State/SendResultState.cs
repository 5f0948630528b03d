using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core;
using VellaTor.Core.Sync;
namespace VellaTor.Launcher.Cross.State
{
    public sealed record SendObservation(string ClientOperationId, string UserId, string DeviceId, long SessionGeneration, SendObservationKind Kind, string? ActivityId = null, string? ReasonCode = null);
    public sealed record SendResultState(SendOperationSnapshot Snapshot, SendResultStatus Status, string? ActivityId = null, string? ReasonCode = null)
    {
        /// <summary>True once the send has reached a terminal status.</summary>
        public bool IsTerminal => Status is SendResultStatus.Delivered or SendResultStatus.Applied or SendResultStatus.Copied or SendResultStatus.Declined or SendResultStatus.Recalled or SendResultStatus.Expired or SendResultStatus.Revoked or SendResultStatus.FailedTerminal;
        /// <summary>State for an operation whose upload is in progress.</summary>
        public static SendResultState Uploading(SendOperationSnapshot snapshot) => new(snapshot, SendResultStatus.Uploading);
    }
    internal readonly record struct StructuredSyncStatusToken(string State, string Details);
    internal readonly record struct StructuredFolderStatusObservation(string FolderId, bool AgentRunning, SyncStatusReport? Report, DateTimeOffset? ReceivedAtUtc, bool DeliberatelyNotRunning = false, bool NotStartableHere = false, bool KnownAgentNotRunning = false, bool ScopeExcludedHere = false);
    internal static class StructuredSyncStatusProjection
    {
        internal static StructuredSyncStatusToken FromObservations(IReadOnlyCollection<StructuredFolderStatusObservation> observations, DateTimeOffset nowUtc)
        {
            if (observations.Count == 0) return new("pending", "idle");
            // Folders stopped on purpose, not startable or excluded from scope on this machine are
            // left out of every later check.
            var relevant = observations.Where(observation => !observation.DeliberatelyNotRunning && !observation.NotStartableHere && !observation.ScopeExcludedHere).ToList();
            var structured = relevant
                .Where(observation => observation.AgentRunning && observation.Report is not null && FolderPresentationReducer.IsStatusReportFresh(observation.ReceivedAtUtc, nowUtc)
                    && (observation.Report.ReportedAtUtc is null || FolderPresentationReducer.IsStatusReportFresh(observation.Report.ReportedAtUtc, nowUtc)))
                .Select(observation => SyncStatusInvariant.Normalize(observation.Report!))
                .ToList();
            // Safety states dominate every completion and aggregate. A completed sibling
            // can neither hide nor be cleared by a quiet, blocked sibling.
            if (structured.Any(r => r.Cause == SyncCause.DiskFull)) return new("pending", "disk-full");
            // Pending conflict decisions always mean retrying. A cause or a pause means retrying
            // only when automatic attention applies; otherwise the next check reports it as
            // waiting.
            if (structured.Any(r => r.ConflictDecisionsRequired > 0 || ((r.Cause != SyncCause.None || r.Phase == SyncPhase.Paused) && MainWindow.IsAutomaticAttentionEligible(r, r.Cause)))) return new("pending", "retrying");
            if (structured.Any(r => r.Cause != SyncCause.None || r.Phase == SyncPhase.Paused)) return new("pending", "waiting");
            // An agent that is known to be down counts as retrying, even when every report that
            // did arrive is clean.
            if (relevant.Any(observation => !observation.AgentRunning && observation.KnownAgentNotRunning)) return new("pending", "retrying");
            // A relevant folder with no fresh running report is still coming up. Folders with
            // stale reports or no report land here rather than counting as idle.
            if (structured.Count < relevant.Count) return new("pending", "starting");
            // Reached only when every observation was filtered out, since an empty input already
            // returned. If any folder is deliberately not running, the overall state is stopped;
            // otherwise only not-startable or scope-excluded folders remain, and they read as pending/idle.
            if (relevant.Count == 0) return observations.Any(observation => observation.DeliberatelyNotRunning) ? new("stopped", "stopped") : new("pending", "idle");
            // Applied needs every folder idle, freshly reported, verified with a verification
            // time, no queued uploads, and all files done, so FilesDone 10 of FilesTotal 10 passes
            // and 9 of 10 does not.
            if (structured.Count > 0 && structured.All(r => r.Phase is SyncPhase.Idle or SyncPhase.Complete && r.ReportedAtUtc is not null && FolderPresentationReducer.IsStatusReportFresh(r.ReportedAtUtc, nowUtc) && r.Verified && r.LastVerifiedUtc is not null && r.QueuedUploads == 0 && r.FilesDone >= r.FilesTotal))
                return new("applied", "idle");
            // Idle agents without a verified, complete report stay pending/idle.
            if (structured.Count > 0 && structured.All(r => r.Phase == SyncPhase.Idle)) return new("pending", "idle");
            return new("pending", "running");
        }
    }
}
