using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Remembers which incoming invitations have already been announced, so a row
/// that stays pending is announced once instead of on every placement refresh.
///
/// Kept apart from <c>SignInUserModel</c> so the rule has a seam a test can
/// drive without a window.
/// </summary>
public sealed class IncomingInvitationAnnouncer
{
    /// <summary>
    /// Ignores case so ids differing only in letter case are announced once.
    /// </summary>
    private readonly HashSet<string> _announced = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the rows that have not been announced yet and records them as
    /// announced. Rows that have left the pending set are forgotten: a row
    /// that has gone is one that may come back.
    /// </summary>
    public IReadOnlyList<FolderAccessItem> Absorb(IReadOnlyList<FolderAccessItem>? pending)
    {
        // Null is treated as an empty pending set, which forgets every announced row.
        var rows = pending ?? Array.Empty<FolderAccessItem>();

        // Forget before deciding, so a row that left and returned is announced again.
        Forget(rows.Select(f => f.FolderId));

        // Add returns false for an id already announced or repeated in the same batch, so
        // duplicates in one call come back once.
        return rows
            .Where(f => !string.IsNullOrWhiteSpace(f.FolderId) && _announced.Add(f.FolderId))
            .ToList();
    }

    /// <summary>
    /// Keeps only ids still pending; ids never announced are not added here.
    /// </summary>
    private void Forget(IEnumerable<string> stillPending)
    {
        var pending = new HashSet<string>(stillPending, StringComparer.OrdinalIgnoreCase);
        _announced.IntersectWith(pending);
    }
}
