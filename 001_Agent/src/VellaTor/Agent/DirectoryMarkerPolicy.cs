namespace VellaTor.Agent;

/// <summary>
/// Rules for directory markers: the empty <c>.vellator.dir</c> file that stands for a folder on the
/// relay, so an empty folder syncs like any file.
/// </summary>
internal static class DirectoryMarkerPolicy
{
    internal const string MarkerFileName = ".vellator.dir";

    /// <summary>The content hash of a marker: SHA-256 of no bytes, uppercase hex.</summary>
    internal const string EmptyMarkerHash = "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";

    /// <summary>True when <paramref name="relativePath" /> names a directory marker (either separator, any case).</summary>
    internal static bool IsMarkerPath(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/');
        return normalized.Equals(MarkerFileName, StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/" + MarkerFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether an ingress pass may create the marker (and so its folder) locally: only when the
    /// pass owns the marker's path or content under the marker's folder, so a folder another
    /// pass is still deciding about is never created ahead of it.
    /// </summary>
    internal static bool ShouldMaterialize(string markerRelativePath, IReadOnlySet<string> plannedPaths)
    {
        var marker = markerRelativePath.Replace('\\', '/').TrimStart('/');
        if (!IsMarkerPath(marker))
            return false;
        if (plannedPaths.Contains(marker))
            return true;
        var directory = marker.Length == MarkerFileName.Length ? string.Empty : marker[..^(MarkerFileName.Length + 1)];
        if (directory.Length == 0)
            return false;
        var prefix = directory + "/";
        return plannedPaths.Any(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Whether a scan may write a missing marker: not when the marker has a state row that was
    /// never synced (<paramref name="markerRowUnsynced" />: the folder's marker was retired or is
    /// still waiting for its own upload), so a scan does not bring a retired folder back.
    /// </summary>
    internal static bool ShouldCreateFromScan(bool markerRowUnsynced) => !markerRowUnsynced;

    /// <summary>
    /// Whether a marker must be uploaded: one just written (<paramref name="markerExisted" /> false)
    /// always, an existing one until its state shows the synced marker content.
    /// </summary>
    internal static bool ShouldPublish(bool markerExisted, string? lastSyncedHash)
        => !markerExisted || !string.Equals(lastSyncedHash, EmptyMarkerHash, StringComparison.OrdinalIgnoreCase);
}
