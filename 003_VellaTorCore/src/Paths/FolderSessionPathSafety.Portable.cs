namespace VellaTor.Core.Paths;

public static partial class FolderSessionPathSafety
{
    /// <summary>
    /// Puts the finished temporary file in place of the target in one rename, replacing any
    /// previous file, so a reader sees either the old content or the new, never a part.
    /// </summary>
    private static void ReplacePortableFile(string temporaryPath, string fullPath)
    {
        if (OperatingSystem.IsWindows() && File.Exists(fullPath))
            File.Replace(temporaryPath, fullPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
        else
            File.Move(temporaryPath, fullPath, overwrite: true);
    }
}
