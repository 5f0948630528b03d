/*
 * Turns a peer progress JSON object into a PeerSyncProgressSnapshot and rejects the whole body if
 * any present field is malformed. TryParse first reads the scalar flags and counters through the
 * small readers at the bottom. It then checks each reporter entry and keeps only the non-fresh
 * ones as gaps, keyed by device id. Finally it checks the reported known flag against those gaps.
 */
using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Fail-closed codec for the branch-scoped peer progress body. Old peers omit the
/// reporter array and stay unknown; a reporter array must agree with the known flag.
/// </summary>
internal sealed record PeerSyncProgressSnapshot(
    bool Known, bool PeerSyncing, bool PeerInventoryKnown,
    int PeerSyncableCount, long PeerSyncableBytes, int PeerExcludedItems,
    IReadOnlyList<PeerProgressGap> PeerProgressGaps, int OwnerPendingDecisions = 0);

internal static class PeerSyncProgressParser
{
    /// <summary>
    /// Upper bounds on the reporter array length and the trimmed device id length. Anything over
    /// either bound fails the parse.
    /// </summary>
    private const int MaximumReporterCount = 4_096;
    private const int MaximumDeviceIdLength = 256;

    internal static bool TryParse(JsonElement root, out PeerSyncProgressSnapshot snapshot)
    {
        // Set before any early return, so a false result still hands back an all-unknown snapshot
        // with zero counts and no gaps.
        snapshot = new PeerSyncProgressSnapshot(false, false, false, 0, 0, 0, [], 0);
        // Only peerStateKnown and peerSyncing are required. The other fields may be absent and
        // then read as false or 0, but a present field of the wrong type or with a negative value
        // rejects the body.
        if (!root.TryGetProperty("peerStateKnown", out var known) || known.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !TryReadBoolean(root, "peerSyncing", required: true, out var syncing) ||
            !TryReadBoolean(root, "peerInventoryKnown", required: false, out var peerInventoryKnown) ||
            !TryReadNonNegativeInt32(root, "peerSyncableCount", out var count, required: false) ||
            !TryReadNonNegativeInt64(root, "peerSyncableBytes", out var bytes) ||
            !TryReadNonNegativeInt32(root, "peerExcludedItems", out var excluded, required: false) ||
            !TryReadNonNegativeInt32(root, "ownerPendingDecisions", out var ownerPending, required: false))
            return false;

        // With duplicate device ids, a later non-fresh entry replaces the earlier gap. A later
        // fresh entry does not remove it: "a" stale then "a" fresh still leaves a gap for "a".
        var gaps = new Dictionary<string, PeerProgressGap>(StringComparer.Ordinal);
        var reportersPresent = root.TryGetProperty("peerReporters", out var reporters);
        if (reportersPresent)
        {
            if (reporters.ValueKind != JsonValueKind.Array || reporters.GetArrayLength() > MaximumReporterCount) return false;
            foreach (var item in reporters.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("deviceId", out var id) || id.ValueKind != JsonValueKind.String ||
                    !item.TryGetProperty("freshness", out var freshness) || freshness.ValueKind != JsonValueKind.String)
                    return false;
                // The id is trimmed before the blank and length checks, so " a " and "a" share one
                // key.
                var deviceId = id.GetString()?.Trim();
                // Freshness is matched without regard to case, so "Stale" is accepted and stored
                // as "stale".
                var normalizedFreshness = freshness.GetString()?.ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > MaximumDeviceIdLength ||
                    normalizedFreshness is not ("fresh" or "stale" or "never"))
                    return false;
                DateTimeOffset? reportedAt = null;
                // If the timestamp is absent or JSON null it stays null; a present value that
                // cannot be read as a date rejects the body.
                if (item.TryGetProperty("reportedAtUtc", out var reportedProperty) &&
                    reportedProperty.ValueKind != JsonValueKind.Null)
                {
                    if (!reportedProperty.TryGetDateTimeOffset(out var parsedReportedAt)) return false;
                    reportedAt = parsedReportedAt;
                }
                if (normalizedFreshness != "fresh")
                    gaps[deviceId] = new PeerProgressGap(deviceId, normalizedFreshness!, reportedAt);
            }
        }

        var freshnessKnown = known.GetBoolean();
        // When reporters are present, known=true requires zero gaps and known=false requires at
        // least one. For example, known=true with one stale reporter fails.
        if (reportersPresent && freshnessKnown != (gaps.Count == 0)) return false;
        // An explicit flag wins. Without it, inventory counts as known when either total is
        // positive: count 0 and bytes 5 gives true.
        var peerInventoryProven = root.TryGetProperty("peerInventoryKnown", out _)
            ? peerInventoryKnown
            : count > 0 || bytes > 0;
        // Known holds only when reporters were present. Gaps are sorted ordinally so the output
        // order does not depend on the input order.
        snapshot = new PeerSyncProgressSnapshot(reportersPresent && freshnessKnown, syncing, peerInventoryProven,
            count, bytes, excluded, gaps.Values.OrderBy(gap => gap.DeviceId, StringComparer.Ordinal).ToArray(), ownerPending);
        return true;
    }

    private static bool TryReadBoolean(JsonElement root, string property, bool required, out bool value)
    {
        value = false;
        // A missing property succeeds only when it is optional, and value stays false.
        if (!root.TryGetProperty(property, out var candidate)) return !required;
        if (candidate.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        value = candidate.GetBoolean();
        return true;
    }

    /// <summary>
    /// Peer diagnostics are proof only when present. A named count/bytes field is the
    /// outgoing finalizer's explicit non-negative assertion; requiring every optional
    /// count would recreate the fail-closed old-hub outage this protocol must avoid.
    /// </summary>
    private static bool TryReadNonNegativeInt32(
        JsonElement root,
        string property,
        out int value,
        bool required = false)
    {
        value = 0;
        // A negative number or one outside the Int32 range fails, so -1 rejects the body.
        if (!root.TryGetProperty(property, out var candidate)) return !required;
        return candidate.ValueKind == JsonValueKind.Number && candidate.TryGetInt32(out value) && value >= 0;
    }

    private static bool TryReadNonNegativeInt64(JsonElement root, string property, out long value)
    {
        value = 0;
        // This reader has no required flag: an absent property always succeeds with 0.
        return !root.TryGetProperty(property, out var candidate) ||
               candidate.ValueKind == JsonValueKind.Number && candidate.TryGetInt64(out value) && value >= 0;
    }
}
