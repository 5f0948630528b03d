using System.Text.RegularExpressions;

namespace VellaTor.Agent;

/// <summary>
/// Which local paths an upload may take as they are. Two cases are handled here:
/// <list type="bullet">
/// <item>Save temporaries of macOS document apps: a safe save writes "<c>name.sb-xxxxxxxx-xxxxxx</c>"
/// beside the document, or works inside a "<c>(A Document Being Saved By App)</c>" folder, and then
/// swaps it in. Such a path that no state row tracks is never synced.</item>
/// <item>Case aliases: on a case-insensitive file system the watcher may name a tracked file in
/// another letter case. The alias is resolved to the tracked spelling when the disk holds one entry
/// for both; a second, distinct entry is an unresolved alias and waits.</item>
/// </list>
/// All methods take full paths under <c>rootFolder</c>; paths outside it pass unchanged.
/// </summary>
internal static partial class LocalSavePathPolicy
{
    private static readonly Regex SafeSaveTemporaryName = new(
        @"\.sb-[0-9a-fA-F]{8}-[0-9A-Za-z]{6}$",
        RegexOptions.CultureInvariant);

    private static readonly Regex DocumentBeingSavedFolder = new(
        @"^\(A Document Being Saved By .+\)( \d+)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// True for a rename that only moves a file into an untracked macOS save temporary (an editor
    /// setting the original aside while it saves): the watcher ignores it, because the save's
    /// rename back onto the real name carries the change.
    /// </summary>
    internal static bool IsNewMacSaveTemporaryRename(string oldFullPath, string newFullPath, string rootFolder, LocalStateStore stateStore)
        => IsNewMacSaveTemporary(newFullPath, rootFolder, stateStore);

    /// <summary>
    /// True for a macOS save temporary at <paramref name="fullPath"/> (its name, or a folder on its
    /// way) that has no synced state row: a tracked path keeps syncing whatever its name.
    /// </summary>
    internal static bool IsNewMacSaveTemporary(string fullPath, string rootFolder, LocalStateStore stateStore)
    {
        if (!global::Program.TryGetRelativePath(rootFolder, fullPath, out var relativePath))
            return false;
        var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return false;
        var isTemporary = SafeSaveTemporaryName.IsMatch(segments[^1])
            || segments.Any(segment => DocumentBeingSavedFolder.IsMatch(segment));
        if (!isTemporary)
            return false;
        return string.IsNullOrEmpty(stateStore.Get(relativePath)?.LastSyncedHash);
    }

    /// <summary>
    /// The tracked spelling of <paramref name="fullPath"/> when it is a case alias of a synced path
    /// and the disk holds a single entry for both spellings; otherwise <paramref name="fullPath"/>.
    /// </summary>
    internal static string ResolveTrackedCaseAlias(string fullPath, string rootFolder, LocalStateStore stateStore)
    {
        var tracked = FindResolvableTrackedSpelling(fullPath, rootFolder, stateStore, out _);
        return tracked ?? fullPath;
    }

    /// <summary>
    /// True when a synced path differs from <paramref name="fullPath"/> only in letter case but
    /// cannot be taken as the same entry (the disk holds both spellings, or the tracked one is
    /// gone): the change waits until the rename that explains it is known.
    /// </summary>
    internal static bool HasUnresolvedTrackedCaseAlias(string fullPath, string rootFolder, LocalStateStore stateStore)
    {
        var tracked = FindResolvableTrackedSpelling(fullPath, rootFolder, stateStore, out var variantRelative);
        return variantRelative is not null && tracked is null;
    }

    /// <summary>
    /// True when <paramref name="fullPath"/> is the destination of an accepted case rename whose
    /// source spelling is still held by <paramref name="isHeld"/>: the held source owns the content
    /// until its hold is settled.
    /// </summary>
    internal static bool HasHeldAcceptedCaseSource(
        string fullPath,
        string rootFolder,
        LocalStateStore stateStore,
        Func<string, bool> isHeld)
    {
        if (!global::Program.TryGetRelativePath(rootFolder, fullPath, out var relativePath))
            return false;
        foreach (var source in stateStore.ListAcceptedCaseSources(relativePath, 17))
        {
            if (isHeld(source))
                return true;
        }

        return false;
    }

    // The full path of the tracked spelling when the alias resolves to it; variantRelative is the
    // tracked case variant found, if any.
    private static string? FindResolvableTrackedSpelling(
        string fullPath,
        string rootFolder,
        LocalStateStore stateStore,
        out string? variantRelative)
    {
        variantRelative = null;
        if (!global::Program.TryGetRelativePath(rootFolder, fullPath, out var relativePath))
            return null;
        // A path with its own synced row is no alias.
        if (!string.IsNullOrEmpty(stateStore.Get(relativePath)?.LastSyncedHash))
            return null;
        variantRelative = stateStore.FindCaseVariant(relativePath);
        if (variantRelative is null)
            return null;

        var variantFull = Path.Combine(
            Path.GetFullPath(rootFolder),
            variantRelative.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(variantFull) && !Directory.Exists(variantFull))
            return null;
        return CountCaseInsensitiveEntries(fullPath) <= 1 ? variantFull : null;
    }

    // How many entries in the parent directory share the name of fullPath in any letter case: one
    // on a case-insensitive file system, possibly two on a case-sensitive one.
    private static int CountCaseInsensitiveEntries(string fullPath)
    {
        var directory = Path.GetDirectoryName(fullPath);
        var name = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(name) || !Directory.Exists(directory))
            return 0;
        try
        {
            var options = new EnumerationOptions
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                MatchType = MatchType.Simple,
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = 0,
            };
            return Directory.EnumerateFileSystemEntries(directory, EscapeSimplePattern(name), options)
                .Count(entry => string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unknown: treated as more than one entry, so the alias stays unresolved.
            return 2;
        }
    }

    // '*' and '?' are wildcards in a simple pattern; a name holding them is listed in full and
    // filtered by the caller's exact comparison.
    private static string EscapeSimplePattern(string name) =>
        name.IndexOfAny(['*', '?']) >= 0 ? "*" : name;
}
