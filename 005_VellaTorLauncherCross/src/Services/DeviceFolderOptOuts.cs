using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The folders this device left by user choice and asked not to be re-added, kept as a JSON list of
/// folder ids in the launcher's data folder. Auto-discovery refuses a folder on this list even when the
/// account still reports it enabled for this device; adding or reconnecting the folder by hand forgets
/// the opt-out first. A missing file is an empty list.
/// </summary>
internal sealed class DeviceFolderOptOuts
{
    private readonly object _gate = new();
    private HashSet<string>? _folderIds;

    private static string FilePath => LauncherRuntimeOptions.GetVellaTorPath("device-folder-opt-outs.json");

    /// <summary>True when this device opted out of <paramref name="folderId"/>.</summary>
    public bool Contains(string? folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        if (id.Length == 0) return false;
        lock (_gate)
            return Loaded().Contains(id);
    }

    /// <summary>
    /// Clears the opt-out for <paramref name="folderId"/>. True when the folder is no longer opted out
    /// on disk (it was not on the list, or the shortened list was written); false when the list could
    /// not be written, so the opt-out would come back on the next launch.
    /// </summary>
    public bool Forget(string? folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        if (id.Length == 0) return true;
        lock (_gate)
        {
            var ids = Loaded();
            if (!ids.Contains(id)) return true;
            var remaining = new HashSet<string>(ids, StringComparer.Ordinal);
            remaining.Remove(id);
            if (!TrySave(remaining)) return false;
            _folderIds = remaining;
            return true;
        }
    }

    /// <summary>
    /// Records that this device left <paramref name="folderId"/> by user choice. False when the list
    /// could not be written.
    /// </summary>
    public bool Record(string? folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        if (id.Length == 0) return false;
        lock (_gate)
        {
            var ids = new HashSet<string>(Loaded(), StringComparer.Ordinal) { id };
            if (!TrySave(ids)) return false;
            _folderIds = ids;
            return true;
        }
    }

    private HashSet<string> Loaded()
    {
        if (_folderIds is not null) return _folderIds;
        try
        {
            var loaded = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [];
            _folderIds = new HashSet<string>(
                loaded.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()),
                StringComparer.Ordinal);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            _folderIds = new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable list is read again on the next call rather than taken as empty for good.
            return new HashSet<string>(StringComparer.Ordinal);
        }
        return _folderIds;
    }

    /// <summary>Writes through a unique sibling temporary file moved over the list.</summary>
    private bool TrySave(IReadOnlyCollection<string> folderIds)
    {
        var path = FilePath;
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(folderIds.OrderBy(id => id, StringComparer.Ordinal).ToList()));
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Best effort: the next save uses another temporary name.
            }
        }
    }
}
