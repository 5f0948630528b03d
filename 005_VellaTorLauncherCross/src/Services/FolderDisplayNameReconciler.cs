using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Applies the SERVER's authoritative folder names onto the locally configured folders.
/// Pure (no I/O) so it is deterministic under test; the caller owns persistence and broadcasting.
/// </summary>
internal static class FolderDisplayNameReconciler
{
    /// <summary>
    /// Mutates <paramref name="configuredFolders"/> in place, overwriting any differing
    /// <see cref="FolderEntry.DisplayName"/> with the matching server name. Matching is a strict
    /// ordinal comparison against the trimmed id (no case-folding), so two configured ids that
    /// differ only by case stay independent. A server entry with a blank id or blank name is
    /// ignored, so an unnamed folder never erases a previously applied custom name.
    /// Returns the number of entries changed.
    /// </summary>
    public static int Apply(
        IList<FolderEntry> configuredFolders,
        IEnumerable<FolderListItem> serverFolders)
    {
        var changed = 0;
        foreach (var server in serverFolders)
        {
            // Server id is trimmed and the configured id is trimmed before the ordinal compare, so
            // surrounding whitespace on either side never blocks a match.
            var id = (server.FolderId ?? string.Empty).Trim();
            var name = (server.DisplayName ?? string.Empty).Trim();
            if (id.Length == 0 || name.Length == 0)
                continue;

            for (var i = 0; i < configuredFolders.Count; i++)
            {
                var candidate = configuredFolders[i];
                if (!string.Equals(candidate.FolderId.Trim(), id, StringComparison.Ordinal))
                    continue;
                // Only the first matching configured entry is looked at; an unchanged name is not
                // counted.
                if (string.Equals(candidate.DisplayName, name, StringComparison.Ordinal))
                    break;
                // Entries are replaced with record copies, so callers holding the old instance
                // keep the old name.
                configuredFolders[i] = candidate with { DisplayName = name };
                changed++;
                break;
            }
        }
        return changed;
    }
}
