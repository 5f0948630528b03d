using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeps the folder deletion intents (<see cref="FolderDeletionIntent"/>) as a JSON file in the
/// launcher's data folder. A missing file is a first launch (no intents); any other read or parse
/// error reports failure, so the coordinator blocks new folder operations instead of forgetting a
/// deletion that may already have reached the server.
/// </summary>
internal sealed class FolderDeletionJournal : IFolderDeletionJournal
{
    private readonly string _path;

    public FolderDeletionJournal(string path) => _path = path;

    internal static FolderDeletionJournal CreateDefault() =>
        new(LauncherRuntimeOptions.GetVellaTorPath("pending-folder-deletions.json"));

    public bool TryLoad(out IReadOnlyList<FolderDeletionIntent> intents)
    {
        intents = [];
        try
        {
            // A file holding the JSON literal null reports failure, like a parse error.
            var loaded = JsonSerializer.Deserialize<List<FolderDeletionIntent>>(File.ReadAllText(_path));
            if (loaded is null) return false;
            intents = loaded;
            return true;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes through a unique sibling temporary file moved over the journal, so a reader sees the
    /// old or the new list, never a partial one.
    /// </summary>
    public bool TrySave(IReadOnlyCollection<FolderDeletionIntent> intents)
    {
        var temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            {
                JsonSerializer.Serialize(stream, intents.ToList());
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, _path, overwrite: true);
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
