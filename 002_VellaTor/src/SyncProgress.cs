/// <summary>
/// Turns per-device sync progress reports from eligible peers into one aggregate snapshot plus a
/// per-device state list, and decides whether a session may see it. Decide runs its checks in a
/// fixed order: session present, device not revoked, folder access, then device eligibility.
/// Project compares each report time with now minus the freshness window and labels each peer
/// "never", "stale" or "fresh"; only fresh reports feed the totals. CreateReporters exposes every
/// state's freshness, while CreateContributors keeps only fresh states that have pending uploads.
/// </summary>
static class SyncProgressPublicContract
{
    internal static IReadOnlyList<PublicPeerSyncProgressReporter> CreateReporters(
        IReadOnlyList<PeerSyncProgressState> reporters)
    {
        return reporters
            .Select(reporter => new PublicPeerSyncProgressReporter(
                reporter.DeviceId,
                reporter.Freshness,
                reporter.ReportedAtUtc))
            .ToList();
    }

    /// <summary>
    /// The "fresh" literal must match the label Project assigns, and states with zero pending
    /// uploads are dropped.
    /// </summary>
    internal static IReadOnlyList<PublicPeerSyncProgressContributor> CreateContributors(
        IReadOnlyList<PeerSyncProgressState> reporters)
    {
        return reporters
            .Where(reporter =>
                reporter.Freshness == "fresh"
                && reporter.PendingUploads > 0)
            .Select(reporter => new PublicPeerSyncProgressContributor(
                reporter.DeviceId,
                reporter.PendingUploads,
                reporter.SyncableCount,
                reporter.SyncableBytes,
                reporter.ReportedAtUtc))
            .ToList();
    }
}

static class SyncProgressAccessPolicy
{
    /// <summary>
    /// The order of checks decides which reason wins: a revoked device without folder access gets
    /// Revoked, not FolderAccessDenied.
    /// </summary>
    internal static SyncProgressAccessDecision Decide(
        AuthAccessValidation? session,
        bool hasFolderAccess,
        bool deviceEligible)
    {
        if (session == null)
        {
            return SyncProgressAccessDecision.Unauthenticated;
        }

        if (session.DeviceRevoked)
        {
            return SyncProgressAccessDecision.Revoked;
        }

        if (!hasFolderAccess)
        {
            return SyncProgressAccessDecision.FolderAccessDenied;
        }

        return deviceEligible
            ? SyncProgressAccessDecision.Allow
            : SyncProgressAccessDecision.DeviceIneligible;
    }
}

static class SyncProgressProjector
{
    internal static PeerSyncProgressProjection Project(
        IReadOnlyList<EligibleSyncDevice> eligiblePeers,
        IReadOnlyDictionary<string, DeviceSyncProgress> progressByDevice,
        DateTimeOffset nowUtc,
        TimeSpan freshnessWindow,
        int maximumItemCount,
        string? ownerUserId = null)
    {
        // The comparison below uses >=, so with now at 12:00 and a 5-minute window, a report at
        // exactly 11:55 still counts as fresh.
        var staleBefore = nowUtc - freshnessWindow;
        var reporters = new List<PeerSyncProgressState>(eligiblePeers.Count);
        var maximumPendingUploads = 0;
        var totalItems = 0;
        var totalBytes = 0L;
        var totalExcluded = 0;
        var totalPendingDecisions = 0;
        var anyPendingUploads = false;
        var allFresh = true;
        // This starts true only for exactly one eligible peer, so with zero or several peers the
        // totals are always reported as unknown. A missing report, a stale report or an unknown
        // inventory also clears it.
        var peerTotalKnown = eligiblePeers.Count == 1;

        foreach (var peer in eligiblePeers)
        {
            if (!progressByDevice.TryGetValue(peer.DeviceId, out var progress))
            {
                allFresh = false;
                peerTotalKnown = false;
                reporters.Add(new PeerSyncProgressState(
                    peer.DeviceId,
                    "never",
                    null,
                    0,
                    0,
                    0L,
                    false,
                    0));
                continue;
            }

            // Stale reports skip the aggregates below but are still listed with their raw values.
            var fresh = progress.ReportedAtUtc >= staleBefore;
            if (!fresh)
            {
                allFresh = false;
                peerTotalKnown = false;
            }
            else
            {
                if (!progress.SyncableInventoryKnown)
                {
                    peerTotalKnown = false;
                }

                // The sum is taken in long and then clamped, so it never overflows int. For
                // example, with a limit of 1000, 900 + 300 yields 1000.
                totalExcluded = (int)Math.Min(
                    maximumItemCount,
                    totalExcluded + (long)progress.ExcludedItems);
                // These take the largest single-peer count and size, not a sum across peers.
                totalItems = Math.Max(totalItems, progress.SyncableCount);
                totalBytes = Math.Max(totalBytes, progress.SyncableBytes);

                if (progress.PendingUploads > 0)
                {
                    anyPendingUploads = true;
                    maximumPendingUploads = Math.Max(
                        maximumPendingUploads,
                        progress.PendingUploads);
                }

                // Decisions are counted only when an owner id is given, the peer belongs to that
                // owner, and the report was sent by that same user.
                if (!string.IsNullOrWhiteSpace(ownerUserId)
                    && string.Equals(peer.UserId, ownerUserId, StringComparison.Ordinal)
                    && string.Equals(progress.ReporterUserId, peer.UserId, StringComparison.Ordinal))
                {
                    totalPendingDecisions = (int)Math.Min(
                        maximumItemCount,
                        totalPendingDecisions
                        + (long)progress.OwnerPendingDecisions);
                }
            }

            reporters.Add(new PeerSyncProgressState(
                peer.DeviceId,
                fresh ? "fresh" : "stale",
                progress.ReportedAtUtc,
                progress.PendingUploads,
                progress.SyncableCount,
                progress.SyncableBytes,
                progress.SyncableInventoryKnown,
                progress.ExcludedItems));
        }

        // This zeroes the totals so that callers never see partial counts when peerTotalKnown is
        // false.
        if (!peerTotalKnown)
        {
            totalItems = 0;
            totalBytes = 0L;
        }

        return new PeerSyncProgressProjection(
            allFresh,
            anyPendingUploads,
            maximumPendingUploads,
            peerTotalKnown,
            totalItems,
            totalBytes,
            totalExcluded,
            reporters,
            totalPendingDecisions);
    }
}
