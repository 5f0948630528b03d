using System;
using System.Linq;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// The dashboard's active freshness clock: the nearest future one of the decision deadline
/// and the receive and report freshness boundaries.
/// </summary>
internal static class FolderStatusClock
{
    internal static DateTimeOffset? NextDeadline(
        DateTimeOffset? decisionDeadline,
        SyncStatusReport report,
        DateTimeOffset? receivedUtc,
        DateTimeOffset nowUtc)
    {
        // The added millisecond puts the boundary just past the window, so a refresh then finds
        // the report stale and not exactly at the edge. A default received time counts as not
        // received.
        var receiveBoundary = receivedUtc is { } arrived && arrived != default(DateTimeOffset)
            ? arrived + FolderPresentationReducer.StatusReportFreshnessWindow + TimeSpan.FromMilliseconds(1)
            : (DateTimeOffset?)null;
        var reportBoundary = report?.ReportedAtUtc is { } reportedAt
            ? reportedAt + FolderPresentationReducer.StatusReportFreshnessWindow + TimeSpan.FromMilliseconds(1)
            : (DateTimeOffset?)null;
        // Past and present deadlines are dropped; with none left in the future the result is null.
        return new[] { decisionDeadline, receiveBoundary, reportBoundary }
            .Where(deadline => deadline is { } value && value > nowUtc)
            .Min();
    }
}
