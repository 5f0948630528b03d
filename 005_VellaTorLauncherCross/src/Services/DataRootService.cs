namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Folders under the launcher's data root (the profile folder, VELLATOR_APPDATA_DIR when set).
/// Received manual transfers are copied into a history folder per kind ("files", "logs").
/// </summary>
public sealed class DataRootService
{
    private const string HistoryFolderName = "history";

    /// <summary>
    /// The history folder for <paramref name="kind"/> (e.g. "files" or "logs"), created when
    /// missing so a copy into it can start at once.
    /// </summary>
    public string GetHistoryDir(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind)
            || kind.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || kind is "." or "..")
        {
            throw new ArgumentException("History kind must be a plain folder name.", nameof(kind));
        }

        var dir = LauncherRuntimeOptions.GetVellaTorPath(HistoryFolderName, kind);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
