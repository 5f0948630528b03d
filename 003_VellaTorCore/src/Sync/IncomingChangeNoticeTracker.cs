/*
 * Collects peer-made changes to files that already existed and turns each finished sync cycle into
 * at most one retained notice. A cycle with 20 or more overwrites gives a bulk-overwrite notice;
 * otherwise, files cut to zero bytes give a truncated notice. Note buffers changes, and
 * CompleteCycle promotes them, clears the buffers and prunes old notices. Current reads the
 * notices still inside the 24-hour window. One lock guards all state, and notice ids use the
 * folder id from the most recent Note call.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Sync;

public sealed class IncomingChangeNoticeTracker
{
    public const int BulkOverwriteThreshold = 20;
    public const int MaxRetained = 5;
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);

    private sealed record Landed(string Path, int Version);

    private readonly object _gate = new();
    private readonly List<Landed> _pendingTruncations = new();
    private readonly List<Landed> _pendingOverwrites = new();
    private readonly List<IncomingChangeNotice> _retained = new();
    private string _folderId = "";

    public void Note(string folderId, string relativePath, int version, bool existedBefore,
        long previousBytes, long landedBytes, string uploadedByScope, int? priorVersion = null,
        bool heldRestore = false)
    {
        if (!existedBefore || string.IsNullOrEmpty(relativePath))
        {
            return;
        }
        if (!InboundFileNotice.IsPeerChange(priorVersion, version, heldRestore))
        {
            return;
        }
        // Uploads whose scope is "self", compared after trimming and ignoring case, are skipped.
        if (string.Equals(uploadedByScope?.Trim(), "self", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var change = new Landed(relativePath, version);
        lock (_gate)
        {
            _folderId = folderId;
            _pendingOverwrites.Add(change);
            // Only a file that had bytes and now has none counts as truncated, and it is still
            // counted as an overwrite as well.
            if (previousBytes > 0 && landedBytes == 0)
            {
                _pendingTruncations.Add(change);
            }
        }
    }

    public void CompleteCycle(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            if (_pendingOverwrites.Count >= BulkOverwriteThreshold)
            {
                var truncatedPaths = _pendingTruncations.Select(l => l.Path).ToHashSet(StringComparer.Ordinal);
                // Truncated paths sort first, so a bulk notice's AffectedPaths lists them ahead of
                // the rest. The id is unaffected, because Promote sorts by path alone before
                // hashing.
                var folded = _pendingOverwrites
                    .OrderBy(l => truncatedPaths.Contains(l.Path) ? 0 : 1)
                    .ThenBy(l => l.Path, StringComparer.Ordinal)
                    .ToList();
                Promote("bulk_overwrite", folded, nowUtc);
            }
            else
            {
                Promote("truncated", _pendingTruncations, nowUtc);
            }
            _pendingTruncations.Clear();
            _pendingOverwrites.Clear();
            // Notices older than 24 hours are dropped first. Because notices are appended in time
            // order, trimming from the front then removes the oldest beyond five.
            _retained.RemoveAll(n => nowUtc - n.ObservedUtc > Retention);
            if (_retained.Count > MaxRetained)
            {
                _retained.RemoveRange(0, _retained.Count - MaxRetained);
            }
        }
    }

    public IReadOnlyList<IncomingChangeNotice> Current(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            // Notices are filtered again because time may have passed since the last prune, and
            // the result is returned as a copy.
            return _retained.Where(n => nowUtc - n.ObservedUtc <= Retention).ToArray();
        }
    }

    private void Promote(string kind, List<Landed> landed, DateTimeOffset nowUtc)
    {
        if (landed.Count == 0)
        {
            return;
        }
        var ordered = landed.OrderBy(l => l.Path, StringComparer.Ordinal).ToList();
        var id = IdFor(_folderId, kind, ordered);
        // The same folder, kind and set of path@version pairs always yields the same id, so
        // repeating an identical batch adds no second notice.
        if (_retained.Any(n => n.Id == id))
        {
            return;
        }
        _retained.Add(new IncomingChangeNotice(
            Id: id,
            Kind: kind,
            Count: landed.Count,
            AffectedPaths: SyncStatusReport.SanitizeAffectedPaths(landed.Select(l => l.Path), false).ToArray(),
            ObservedUtc: nowUtc));
    }

    private static string IdFor(string folderId, string kind, List<Landed> ordered)
    {
        var canonical = folderId + "|" + kind + "|" +
                        string.Join('\n', ordered.Select(l => $"{l.Path}@{l.Version}"));
        // For example, folder "f", kind "truncated" and one path "a" at version 3 hash the text
        // "f|truncated|a@3". The id is the first 16 hex digits of that hash in lower case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..16]
            .ToLowerInvariant();
    }
}
