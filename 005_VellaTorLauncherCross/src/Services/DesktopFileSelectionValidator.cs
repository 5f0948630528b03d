using System.IO;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Checks the files picked for sending on this desktop. A link (symlink, junction or other reparse
/// point) is never sent: its target could change between selection and upload.
/// </summary>
internal sealed partial class DesktopFileSelectionValidator
{
    /// <summary>
    /// True when <paramref name="path"/> is a link (including a dangling one) or another reparse
    /// point. A path that does not exist is not a link; the caller's own existence and metadata
    /// checks refuse it.
    /// </summary>
    internal static bool IsLink(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            var info = new FileInfo(Path.GetFullPath(path));
            return info.LinkTarget is not null ||
                   (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }
}
