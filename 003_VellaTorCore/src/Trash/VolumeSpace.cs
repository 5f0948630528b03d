namespace VellaTor.Core.Trash;

/// <summary>
/// Free space of the volume a Trash root lives on.
///
/// On Windows the root's volume is the containing drive root (<c>C:\</c>); on
/// macOS/Linux it is the mount point the path is on (the longest matching mount
/// point). Only the space bytes cross the returned type; the mount-point string
/// stays internal to volume selection.
///
/// A reading that cannot be made yields null, and callers fail open.
/// </summary>
public static class VolumeSpace
{
    /// <summary>
    /// A mount point and its space figures (the input shape of <see cref="PickVolume"/>).
    /// </summary>
    public readonly record struct Volume(string MountPoint, long AvailableFreeBytes, long TotalBytes = 0);

    /// <summary>
    /// A volume's space, both figures.
    /// </summary>
    public readonly record struct Capacity(long AvailableFreeBytes, long TotalBytes);

    /// <summary>
    /// Free bytes of the volume containing <paramref name="path"/>.
    /// null means the reading could not be made; callers must FAIL OPEN.
    /// </summary>
    public static long? AvailableFreeBytes(string path)
    {
        var capacity = CapacityOf(path);
        return capacity?.AvailableFreeBytes;
    }

    /// <summary>
    /// Free AND total bytes of the volume containing <paramref name="path"/>, from one
    /// sample of the machine's drives. A reading failure or no enclosing mount point
    /// yields null, never a throw for I/O, access or argument errors.
    /// </summary>
    public static Capacity? CapacityOf(string path)
    {
        // Reading AvailableFreeSpace and TotalSize can also throw, so they stay inside this try. A
        // null or empty path makes GetFullPath throw an ArgumentException, which also ends up as
        // null.
        try
        {
            // GetDrives() enumerates the machine's logical drives; drives that are
            // not ready, or whose readiness cannot be read, are skipped.
            var volumes = DriveInfo.GetDrives()
                .Where(d =>
                {
                    try
                    {
                        // IsReady itself can throw, for example on a drive that cannot be read.
                        return d.IsReady;
                    }
                    catch (Exception ex) when (
                        ex is IOException ||
                        ex is UnauthorizedAccessException) // keeps one unreadable drive from failing the whole enumeration
                    {
                        return false;
                    }
                })
                .Select(d => new Volume(d.RootDirectory.FullName, d.AvailableFreeSpace, d.TotalSize))
                .ToList();

            var selection = PickVolume(path, volumes);
            return selection is { } chosen
                ? new Capacity(chosen.AvailableFreeBytes, chosen.TotalBytes)
                : null;
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The volume whose mount point the path falls under — the longest match,
    /// since mounts nest (/, /Volumes/a, /mnt/vol/sub). Case comparison follows
    /// the host: ordinal-ignore-case on Windows, ordinal on macOS/Linux.
    /// The returned volume's mount point ends with a directory separator.
    /// No enclosing mount → null → caller fails open.
    /// </summary>
    public static Volume? PickVolume(string path, IEnumerable<Volume> volumes)
    {
        // Relative paths resolve against the current directory before matching.
        var full = Path.GetFullPath(path);

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        Volume? best = null;
        foreach (var volume in volumes)
        {
            var mountPoint = volume.MountPoint;
            // The trailing separator keeps "/mnt/vol" from matching "/mnt/volume2/x". Only whole
            // path segments match.
            if (!mountPoint.EndsWith(Path.DirectorySeparatorChar))
            {
                mountPoint += Path.DirectorySeparatorChar;
            }

            // With the separator added, a path equal to a mount point still matches, because
            // "/mnt/vol" becomes "/mnt/vol/".
            var fullWithSeparator = full.EndsWith(Path.DirectorySeparatorChar)
                ? full
                : full + Path.DirectorySeparatorChar;

            if (!fullWithSeparator.StartsWith(mountPoint, comparison))
            {
                continue;
            }

            // The longest mount point wins. For "/mnt/vol/sub/x", "/mnt/vol/" (9 chars) beats "/"
            // (1 char). On equal length the first one seen stays.
            if (best is { } current && mountPoint.Length <= current.MountPoint.Length)
            {
                continue;
            }

            // The normalized mount point is stored so later length comparisons use the same
            // separator-terminated form.
            best = volume with { MountPoint = mountPoint };
        }

        return best;
    }
}
