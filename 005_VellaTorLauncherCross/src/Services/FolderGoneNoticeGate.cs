using System;
using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Claims one user-facing notice for an unchanged folder tombstone/denial fingerprint.</summary>
internal sealed class FolderGoneNoticeGate
{
    private readonly ConcurrentDictionary<string, byte> _reported =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// True only for the first claim per folder id until Rearm; ids are compared ordinally and
    /// blank ids are never claimed.
    /// </summary>
    public bool TryReport(string folderId) =>
        !string.IsNullOrWhiteSpace(folderId) && _reported.TryAdd(folderId, 0);

    /// <summary>
    /// Allows a later notice for the same folder.
    /// </summary>
    public void Rearm(string folderId)
    {
        if (!string.IsNullOrWhiteSpace(folderId))
            _reported.TryRemove(folderId, out _);
    }

    internal static string Fingerprint(SubscriptionOutcome outcome, string? errorCode)
    {
        // A server error code, when present, wins; otherwise NotFound maps to "not_found" and
        // every other outcome to "http_403".
        if (!string.IsNullOrWhiteSpace(errorCode)) return errorCode.Trim();
        return outcome == SubscriptionOutcome.NotFound ? "not_found" : "http_403";
    }
}
