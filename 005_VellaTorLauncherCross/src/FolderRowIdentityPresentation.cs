namespace VellaTor.Launcher.Cross;

/// <summary>
/// Tells folder rows with the same name apart: a row whose display name no other row shares is
/// labelled by its name alone; rows that share a name (ignoring case) get the compound label
/// "parent folder / name" from their local path, and, where that still does not tell them apart,
/// the end of their folder id.
/// </summary>
internal static class FolderRowIdentityPresentation
{
    public static void Apply(IEnumerable<FolderViewModel> folders)
    {
        var rows = folders.ToList();
        foreach (var group in rows.GroupBy(row => (row.DisplayName ?? string.Empty).Trim(), StringComparer.CurrentCultureIgnoreCase))
        {
            var members = group.ToList();
            if (members.Count == 1)
            {
                members[0].DisplayLabel = members[0].DisplayName;
                continue;
            }
            var byParent = members
                .Select(row => (Row: row, Hint: ParentName(row.LocalPath)))
                .ToList();
            foreach (var (row, hint) in byParent)
            {
                var hintShared = string.IsNullOrEmpty(hint)
                    || byParent.Count(other => string.Equals(other.Hint, hint, StringComparison.CurrentCultureIgnoreCase)) > 1;
                var label = string.IsNullOrEmpty(hint) ? row.DisplayName : $"{hint} / {row.DisplayName}";
                var id = ShortId(row.FolderId);
                row.DisplayLabel = hintShared && id.Length > 0 ? $"{label} ({id})" : label;
            }
        }
    }

    private static string ParentName(string? localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath)) return string.Empty;
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(localPath));
        return string.IsNullOrEmpty(parent) ? string.Empty : Path.GetFileName(parent);
    }

    private static string ShortId(string? folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        return id.Length <= 4 ? id : id[^4..];
    }
}
