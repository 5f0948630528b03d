using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The files carried by a drag-and-drop: whether it carries any, and each file's local path with
/// its name. Items without a local path (virtual or remote) are left out.
/// </summary>
internal static class FileDropData
{
    public static bool HasFiles(IDataTransfer? data) =>
        data is not null && data.Contains(DataFormat.File);

    public static IReadOnlyList<(string SourcePath, string FileName)> Read(IDataTransfer? data)
    {
        if (data?.TryGetFiles() is not { } items) return Array.Empty<(string, string)>();
        var files = new List<(string SourcePath, string FileName)>();
        foreach (var item in items)
        {
            if (item.TryGetLocalPath() is not { Length: > 0 } path) continue;
            files.Add((path, string.IsNullOrWhiteSpace(item.Name) ? Path.GetFileName(path) : item.Name));
        }
        return files;
    }
}
