namespace VellaTor.Core.Sync;

/// <summary>What a download pass may do with an item that carries (or lacks) an unrestorable marker.</summary>
internal enum UnrestorableAttempt
{
    /// <summary>No marker: download normally.</summary>
    Unmarked,
    /// <summary>The marker names another version or content of the item: it no longer applies.</summary>
    MarkerStale,
    /// <summary>The marker's wait is over: probe again.</summary>
    Due,
    /// <summary>Still waiting, but the caller forces a probe.</summary>
    ForcedProbe,
    /// <summary>Still inside the marker's wait: skip this pass.</summary>
    Waiting,
    /// <summary>The marker is terminal for this exact version: never retried.</summary>
    Terminal,
}

internal static partial class UnrestorableItemPolicy
{
    /// <summary>How long a marker without its own next-attempt time waits between probes.</summary>
    internal static readonly TimeSpan DefaultProbeInterval = TimeSpan.FromMinutes(15);

    /// <summary>Integrity failures after which a version is given up (terminal).</summary>
    internal const int IntegrityFailureLimit = 8;

    /// <summary>
    /// Whether a pass may try item <paramref name="itemId" /> at <paramref name="version" /> under
    /// <paramref name="marker" />: an absent or stale marker allows it, a terminal one never does,
    /// otherwise the marker's next-attempt time (or its last probe plus
    /// <paramref name="probeInterval" />, default <see cref="DefaultProbeInterval" />) decides,
    /// which <paramref name="forceProbe" /> overrides.
    /// </summary>
    internal static UnrestorableAttempt Decide(
        UnrestorableMarker? marker,
        string itemId,
        int version,
        string? contentHash,
        bool forceProbe,
        DateTimeOffset nowUtc,
        TimeSpan? probeInterval)
    {
        if (marker is null)
            return UnrestorableAttempt.Unmarked;
        if (!Matches(marker, itemId, version, contentHash))
            return UnrestorableAttempt.MarkerStale;
        if (marker.IsTerminal)
            return UnrestorableAttempt.Terminal;
        var dueUtc = marker.NextAttemptUtc ?? marker.LastProbeUtc + (probeInterval ?? DefaultProbeInterval);
        if (nowUtc >= dueUtc)
            return UnrestorableAttempt.Due;
        return forceProbe ? UnrestorableAttempt.ForcedProbe : UnrestorableAttempt.Waiting;
    }

    /// <summary>True for the outcomes that let the pass download the item.</summary>
    internal static bool AllowsAttempt(UnrestorableAttempt attempt)
        => attempt is UnrestorableAttempt.Unmarked or UnrestorableAttempt.MarkerStale
            or UnrestorableAttempt.Due or UnrestorableAttempt.ForcedProbe;

    /// <summary>
    /// The marker after one more integrity failure of this exact item version: the failure count
    /// carries over from an integrity marker of the same version (else starts at one), the next
    /// attempt backs off exponentially (1 min, 2, 4, … up to 6 h), and the version turns terminal
    /// after <see cref="IntegrityFailureLimit" /> failures.
    /// </summary>
    internal static UnrestorableMarker AfterIntegrityFailure(
        UnrestorableMarker? existing,
        string relativePath,
        string itemId,
        int version,
        string? contentHash,
        long? logicalSizeBytes,
        string? detail,
        DateTimeOffset nowUtc)
    {
        var same = existing is not null && Matches(existing, itemId, version, contentHash);
        var failures = (same && existing!.Reason == UnrestorableReason.IntegrityFailure ? existing.FailureCount : 0) + 1;
        var backoff = TimeSpan.FromMinutes(Math.Min(360, Math.Pow(2, Math.Min(failures - 1, 16))));
        return new UnrestorableMarker(
            relativePath,
            itemId,
            version,
            contentHash ?? string.Empty,
            same ? existing!.MarkedAtUtc : nowUtc,
            nowUtc,
            UnrestorableReason.IntegrityFailure,
            detail,
            logicalSizeBytes,
            failures,
            nowUtc + backoff,
            failures >= IntegrityFailureLimit);
    }

    /// <summary>True when <paramref name="relativePath" /> is the deleted prefix itself or lies under it.</summary>
    internal static bool IsAtOrUnderDeletedPrefix(string relativePath, string deletedPrefix)
    {
        var prefix = deletedPrefix.TrimEnd('/');
        return string.Equals(relativePath, prefix, StringComparison.Ordinal)
            || relativePath.StartsWith(prefix + "/", StringComparison.Ordinal);
    }
}
