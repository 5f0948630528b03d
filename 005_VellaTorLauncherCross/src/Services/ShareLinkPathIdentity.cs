/*
 * Resolves a path to a link-free absolute form and decides whether names under it compare
 * case-sensitively, so two spellings of the same location can be matched. TryCanonicalize walks
 * the path segment by segment, splicing in link targets, and then requires that a case policy can
 * be read for the nearest existing directory. That policy comes from a native query chosen by
 * operating system: a per-directory flag on Windows, pathconf on macOS, and the file system type
 * plus a directory attribute flag on Linux. TryGetComparisonIdentity and PathsEquivalent build on
 * both steps, and the only shared state is the architecture check made once at type load.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Launcher.Cross.Services;

internal static class ShareLinkPathIdentity
{
    private const int PathConfCaseSensitive = 11;
    private const int FileCaseSensitiveInfo = 23;
    /// <summary>
    /// Bit in the Flags value returned for the case-sensitivity information class; when it is set,
    /// the directory treats names case-sensitively.
    /// </summary>
    private const uint FileCaseSensitiveDirectory = 0x0001;
    private const uint FileReadAttributes = 0x80;
    private const uint FileFlagBackupSemantics = 0x02000000;
    /// <summary>
    /// These values are OR-ed into the Linux open flags. The directory bit makes open fail on
    /// anything that is not a directory, and close-on-exec keeps the descriptor out of child
    /// processes.
    /// </summary>
    private const int LinuxOpenReadOnly = 0;
    private const int LinuxOpenDirectoryCommon = 0x00010000;
    private const int LinuxOpenDirectoryArmPowerPc = 0x00004000;
    private const int LinuxOpenCloseOnExec = 0x00080000;
    /// <summary>
    /// The O_DIRECTORY bit differs by CPU: ARM and PowerPC use their own value, other architectures,
    /// x86 and x64 included, take the common one, so the open flags are chosen at startup.
    /// </summary>
    private static readonly bool LinuxCommonFlagLayout = RuntimeInformation.ProcessArchitecture is not (Architecture.Arm or Architecture.Arm64 or Architecture.Armv6 or Architecture.Ppc64le);
    /// <summary>
    /// Request code given to ioctl to read a directory's attribute flags into a uint;
    /// LinuxCasefoldDirectory is the bit tested in that result.
    /// </summary>
    private const uint LinuxGetFlagsIoctl = 0x80086601;
    private const uint LinuxCasefoldDirectory = 0x40000000;
    /// <summary>
    /// File system type values compared against the Type field from statfs; only these types have
    /// their per-directory case-folding flag read.
    /// </summary>
    private const long LinuxExt4FileSystem = 0xEF53;
    private const long LinuxXfsFileSystem = 0x58465342;
    private const long LinuxBtrfsFileSystem = 0x9123683E;
    private const long LinuxTmpfsFileSystem = 0x01021994;
    private const long LinuxOverlayFileSystem = 0x794C7630;
    private const long LinuxF2fsFileSystem = 0xF2F52010;
    private const long LinuxJfsFileSystem = 0x3153464A;
    private const long LinuxZfsFileSystem = 0x2FC12FC;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint FileShareDelete = 0x00000004;
    private const uint OpenExisting = 3;

    /// <summary>
    /// As TryMacDirectoryCasePolicy reads it, a negative result means the query failed, a positive
    /// one means a case-sensitive volume and zero means case-insensitive.
    /// </summary>
    [DllImport("libSystem.B.dylib", EntryPoint = "pathconf", SetLastError = true)]
    private static extern long pathconf(string path, int name);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int OpenLinuxDirectory(string path, int flags);

    [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int IoctlLinux(int fileDescriptor, uint request, out uint flags);

    [DllImport("libc", EntryPoint = "statfs", SetLastError = true)]
    private static extern int StatFsLinux(string path, out LinuxStatFs statistics);

    /// <summary>
    /// Output buffer for the case-sensitivity information class; its marshalled size is passed as
    /// the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileCaseSensitiveInfoData
    {
        public uint Flags;
    }

    /// <summary>
    /// Sequential mirror of the statfs result. Only Type is read, and the remaining fields give the
    /// native call room to fill the rest of the record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LinuxStatFs
    {
        public long Type;
        public long BlockSize;
        public ulong Blocks;
        public ulong BlocksFree;
        public ulong BlocksAvailable;
        public ulong Files;
        public ulong FilesFree;
        public int FileSystemId0;
        public int FileSystemId1;
        public long NameMax;
        public long FragmentSize;
        public long Flags;
        public long Spare0;
        public long Spare1;
        public long Spare2;
        public long Spare3;
    }

    /// <summary>
    /// Opened with read-attributes access and backup semantics, which is what lets CreateFile hand
    /// back a handle to a directory.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file,
        int fileInformationClass,
        out FileCaseSensitiveInfoData fileInformation,
        uint bufferSize);

    /// <summary>
    /// Overload for callers that only need success and the path, not the failure reason.
    /// </summary>
    internal static bool TryCanonicalize(string? filePath, out string canonicalPath)
    {
        return TryCanonicalize(filePath, out canonicalPath, out _);
    }

    /// <summary>
    /// Walks the full path one segment at a time, replacing each existing link with its target and
    /// walking that target in turn, so a link anywhere in the chain resolves to the real location. Fails rather than
    /// throws; failureReason carries a short code or the exception type and message.
    /// </summary>
    internal static bool TryCanonicalize(string? filePath, out string canonicalPath, out string failureReason)
    {
        // The outputs are set first so every early return leaves empty strings rather than
        // unassigned values.
        canonicalPath = string.Empty;
        failureReason = string.Empty;
        try
        {
            if (string.IsNullOrEmpty(filePath))
            {
                failureReason = "empty-path";
                return false;
            }

            // GetFullPath resolves relative input against the current directory; its exceptions
            // for malformed paths fall through to the catch below.
            var fullPath = Path.GetFullPath(filePath);
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
            {
                failureReason = "no-path-root";
                return false;
            }

            // current is the resolved prefix and pending holds the segments still to visit, front
            // first. Example: "/a/b/../c" with no links gives pending [a, b, .., c], and current
            // moves "/", "/a", "/a/b", "/a", "/a/c".
            var current = root;
            var relativePath = fullPath[root.Length..];
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var pending = new List<string>(relativePath.Split(separators, StringSplitOptions.RemoveEmptyEntries));
            var linkHops = 0;
            while (pending.Count > 0)
            {
                var segment = pending[0];
                pending.RemoveAt(0);
                if (segment == ".")
                {
                    continue;
                }

                if (segment == "..")
                {
                    // ".." steps up from the already resolved prefix, so after a link it leaves
                    // the link's target, not the link. At the root GetDirectoryName returns null
                    // and current stays put.
                    current = Path.GetDirectoryName(current) ?? current;
                    continue;
                }

                var candidate = Path.Combine(current, segment);
                // Missing segments skip the link check and are appended as written, so a path
                // whose tail does not exist still canonicalizes.
                if (Directory.Exists(candidate) || File.Exists(candidate))
                {
                    FileSystemInfo info = Directory.Exists(candidate)
                        ? new DirectoryInfo(candidate)
                        : new FileInfo(candidate);
                    // LinkTarget is the link's stored text, not a resolved path, so its segments
                    // go back onto pending and are walked, which resolves any links inside the
                    // target too.
                    var target = info.LinkTarget;
                    if (target != null)
                    {
                        // A link cycle would loop forever, so a chain of more than 40 links fails.
                        if (++linkHops > 40)
                        {
                            failureReason = "too-many-links";
                            return false;
                        }

                        // An absolute target restarts the walk at its own root, and the root is
                        // cut off so only its segments are queued. Example: at "/data", link "cur"
                        // pointing to "/srv/v2" with "file" pending makes current "/" and pending
                        // [srv, v2, file].
                        if (Path.IsPathRooted(target))
                        {
                            current = Path.GetPathRoot(target) ?? current;
                            target = target[Math.Min(current.Length, target.Length)..];
                        }

                        // A relative target is spliced in ahead of the remaining segments and
                        // resolves against current, the link's parent. Example: "/data/cur"
                        // pointing to "releases/v2", with "file" left, ends at
                        // "/data/releases/v2/file".
                        pending.InsertRange(0, target.Split(separators, StringSplitOptions.RemoveEmptyEntries));
                        continue;
                    }
                }

                current = candidate;
            }

            canonicalPath = Normalize(current);
            // A canonical path is returned only when a case policy can be read for it, so callers
            // never get a path whose comparison rule is unknown.
            if (!TryGetPathComparison(canonicalPath, out _))
            {
                failureReason = "case-policy-unavailable";
                canonicalPath = string.Empty;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            failureReason = $"{ex.GetType().Name}: {ex.Message}";
            canonicalPath = string.Empty;
            return false;
        }
    }

    internal static bool TryGetComparisonIdentity(string? path, out string identity)
    {
        // Builds a key for ordinal comparison or hashing. Case-insensitive locations are
        // upper-cased invariantly, so "C:\Data\Report.txt" becomes "C:\DATA\REPORT.TXT";
        // case-sensitive ones keep their spelling.
        identity = string.Empty;
        if (!TryCanonicalize(path, out var canonical) || !TryGetPathComparison(canonical, out var comparison))
        {
            return false;
        }

        identity = comparison == StringComparison.OrdinalIgnoreCase
            ? canonical.ToUpperInvariant()
            : canonical;
        return true;
    }

    internal static bool PathsEquivalent(string? left, string? right)
    {
        // Both paths are canonicalized, and the comparison rule read for the left path's location
        // is applied to both strings; a failure in any step yields false.
        if (!TryCanonicalize(left, out var canonicalLeft)
            || !TryCanonicalize(right, out var canonicalRight)
            || !TryGetPathComparison(canonicalLeft, out var comparison))
        {
            return false;
        }

        return string.Equals(canonicalLeft, canonicalRight, comparison);
    }

    private static bool TryGetPathComparison(string path, out StringComparison comparison)
    {
        // Ordinal is only a placeholder; the out value counts only when the method returns true,
        // and unsupported platforms or failed native queries return false.
        comparison = StringComparison.Ordinal;
        // The policy is read from the nearest existing directory, because a path whose tail does
        // not exist cannot be queried itself.
        var directory = ExistingDirectoryForPolicy(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        var caseSensitive = false;
        if (OperatingSystem.IsWindows())
        {
            if (!TryWindowsDirectoryCasePolicy(directory, out caseSensitive))
            {
                return false;
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            if (!TryMacDirectoryCasePolicy(directory, out caseSensitive))
            {
                return false;
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            if (!TryLinuxDirectoryCasePolicy(directory, out caseSensitive))
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return true;
    }

    private static string? ExistingDirectoryForPolicy(string path)
    {
        // Example: for "/data/new/file.txt" where only "/data" exists, this tries "/data/new" and
        // then "/data". The walk stops when GetDirectoryName yields null, an empty string or the
        // same string, and then returns null.
        var candidate = Directory.Exists(path)
            ? path
            : Path.GetDirectoryName(path);
        while (!string.IsNullOrWhiteSpace(candidate))
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            var parent = Path.GetDirectoryName(candidate);
            if (string.Equals(parent, candidate, StringComparison.Ordinal))
            {
                break;
            }

            candidate = parent;
        }

        return null;
    }

    private static bool TryWindowsDirectoryCasePolicy(string path, out bool caseSensitive)
    {
        caseSensitive = false;
        // The using declaration closes the handle on every return path below.
        using var directory = CreateFile(
            path,
            FileReadAttributes,
            FileShareRead | FileShareWrite | FileShareDelete,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics,
            IntPtr.Zero);
        if (directory.IsInvalid)
        {
            return false;
        }

        if (!GetFileInformationByHandleEx(
            directory,
            FileCaseSensitiveInfo,
            out var info,
            (uint)Marshal.SizeOf<FileCaseSensitiveInfoData>()))
        {
            return false;
        }

        caseSensitive = (info.Flags & FileCaseSensitiveDirectory) != 0;
        return true;
    }

    private static bool TryMacDirectoryCasePolicy(string path, out bool caseSensitive)
    {
        // A negative result is treated as a failed query rather than as case-insensitive.
        var support = pathconf(path, PathConfCaseSensitive);
        if (support < 0)
        {
            caseSensitive = false;
            return false;
        }
        caseSensitive = support > 0;
        return true;
    }

    private static bool TryLinuxDirectoryCasePolicy(string path, out bool caseSensitive)
    {
        caseSensitive = false;
        // The raw descriptor is wrapped so it is closed on every return; a failed open gives -1,
        // which the handle reports as invalid.
        using var directory = new SafeFileHandle((nint)OpenLinuxDirectory(path, LinuxDirectoryOpenFlags), ownsHandle: true);
        if (directory.IsInvalid)
        {
            return false;
        }

        if (!TryLinuxStatFs(path, out var fileSystemType))
        {
            return false;
        }

        // File systems outside the known list are taken as case-sensitive without reading flags;
        // for listed ones, the directory's case-fold bit decides.
        if (!IsKnownCaseSensitiveLinuxFileSystem(fileSystemType))
        {
            caseSensitive = true;
            return true;
        }

        if (!GetLinuxDirectoryFlags(directory, out var flags))
        {
            return false;
        }

        // A directory is case-insensitive only when its case-fold bit is set.
        caseSensitive = (flags & LinuxCasefoldDirectory) == 0;
        return true;
    }

    private static bool IsKnownCaseSensitiveLinuxFileSystem(long fileSystemType)
    {
        return fileSystemType is LinuxExt4FileSystem
            or LinuxXfsFileSystem
            or LinuxBtrfsFileSystem
            or LinuxTmpfsFileSystem
            or LinuxOverlayFileSystem
            or LinuxF2fsFileSystem
            or LinuxJfsFileSystem
            or LinuxZfsFileSystem;
    }

    private static bool GetLinuxDirectoryFlags(SafeFileHandle handle, out uint flags)
    {
        flags = 0;
        // The descriptor number is taken straight from the handle, and ioctl returning 0 means the
        // flags were read.
        return IoctlLinux(
            handle.DangerousGetHandle().ToInt32(),
            LinuxGetFlagsIoctl,
            out flags) == 0;
    }

    private static string Normalize(string path)
    {
        // On Windows, forward slashes become backslashes; where both separator characters are the
        // same, the path comes back unchanged.
        return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Picks the O_DIRECTORY bit from the architecture check made once at type load.
    /// </summary>
    internal static int LinuxOpenDirectoryFlag =>
        LinuxCommonFlagLayout ? LinuxOpenDirectoryCommon : LinuxOpenDirectoryArmPowerPc;

    private static int LinuxDirectoryOpenFlags => LinuxOpenReadOnly | LinuxOpenDirectoryFlag | LinuxOpenCloseOnExec;

    private static bool TryLinuxStatFs(string path, out long fileSystemType)
    {
        fileSystemType = 0;
        if (StatFsLinux(path, out var statistics) != 0)
        {
            return false;
        }

        // Only the file system type from the statfs result is passed on.
        fileSystemType = statistics.Type;
        return true;
    }
}
