/*
 * Reads and writes small text files, and checks folder paths, so that no symbolic link or reparse
 * point anywhere on the path is followed. On Linux and macOS, reads and writes go through libc: a
 * chain of directory descriptors is opened from the root with O_NOFOLLOW, and work happens
 * relative to the last one. Other platforms check each ancestor with FileSystemInfo and may
 * restrict files with an owner-only ACL. Writes go to a hidden temporary file in the same
 * directory, which then replaces the target. Before any read or write, a path component that is a
 * dataless macOS placeholder gets a hydration request and the call returns false.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Core.Paths;

public static partial class FolderSessionPathSafety
{
    // Platform error codes the no-follow openat fallback distinguishes by: EEXIST means a concurrent
    // process won the mkdirat race and that directory is reused; ENOENT alone leads to mkdirat —
    // any other open() failure (a symlink, ELOOP/O_NOFOLLOW) must refuse, never create through it.
    private const int ErrorFileNotFound = 2;
    private const int ErrorAlreadyExists = 17;
    /// <summary>
    /// O_RDONLY is zero, so OR-ing it with NoFollow leaves only the no-follow bit set.
    /// </summary>
    private const int UnixReadOnly = 0;
    private const int UnixWriteOnly = 1;
    private const int UnixOwnerReadWriteMode = 0x180; // 0600
    private const int UnixOwnerOnlyDirectoryMode = 0x1C0; // 0700

    /// <summary>
    /// Constructed with MaterializeUnix as its callback; the read, write and request paths hand
    /// dataless components to it through Request.
    /// </summary>
    private static readonly DeferredFileMaterialization Materialization =
        new(MaterializeUnix);

    /// <summary>
    /// Keys are exception type names and the byte value is unused; TryAdd succeeding marks the
    /// first failure of that type.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> SecretFileAclNoticed = new();
    /// <summary>
    /// Incremented with Interlocked and read with Volatile, so concurrent hardening failures are
    /// counted without a lock.
    /// </summary>
    private static int _secretFileAclNoticeCount;

    // O_NOFOLLOW is 0x8000 on Linux ARM/AArch64 and PowerPC but 0x20000 on the other
    // architectures, x86/x64 included.
    private const int LinuxNoFollowCommon = 0x20000;
    private const int LinuxNoFollowArmPowerPc = 0x8000;
    private const int MacNoFollow = 0x100;

    /// <summary>
    /// Evaluated once at type initialization; NoFollow uses it to pick the Linux O_NOFOLLOW value.
    /// </summary>
    private static readonly bool LinuxCommonFlagLayout = RuntimeInformation.ProcessArchitecture is not (Architecture.Arm or Architecture.Arm64 or Architecture.Armv6 or Architecture.Ppc64le);

    [DllImport("libc", SetLastError = true)]
    private static extern nint fdopendir(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern nint readdir(nint directory);

    [DllImport("libc", SetLastError = true)]
    private static extern int closedir(nint directory);

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int openat(int directoryFd, string path, int flags, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int mkdirat(int directoryFd, string path, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat(int oldDirectoryFd, string oldPath, int newDirectoryFd, string newPath);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlinkat(int directoryFd, string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fchmod(int fileDescriptor, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fileDescriptor);

    /// <summary>
    /// True only when classification finds no refusal.
    /// </summary>
    public static bool IsSafeFolderSessionPath(string folderPath)
        => ClassifyFolderSessionPath(folderPath) == FolderSessionPathRefusal.None;

    public static FolderSessionPathRefusal ClassifyFolderSessionPath(string folderPath)
    {
        // A null path is treated as empty and refused as InvalidPath.
        var path = (folderPath ?? string.Empty).Trim();
        if (path.Length == 0)
            return FolderSessionPathRefusal.InvalidPath;

        string fullPath;
        // Normalizing first turns /var/x into /private/var/x on macOS, so the walk does not refuse
        // the system /var link itself; a path GetFullPath rejects counts as invalid.
        try { fullPath = MacSystemRootAlias.Normalize(Path.GetFullPath(path)); }
        catch { return FolderSessionPathRefusal.InvalidPath; }

        try
        {
            // Walks from the full path itself up through every parent to the root; the first Link
            // or Uninspectable stops the walk.
            for (DirectoryInfo? directory = new(fullPath); directory is not null; directory = directory.Parent)
            {
                switch (InspectLink(directory))
                {
                    case LinkState.Link:
                        return FolderSessionPathRefusal.Link;
                    case LinkState.Uninspectable:
                        return FolderSessionPathRefusal.Uninspectable;
                }
            }
            return FolderSessionPathRefusal.None;
        }
        catch { return FolderSessionPathRefusal.Uninspectable; }
    }

    /// <summary>
    /// Creates missing parent directories and uses the real dataless check and the shared
    /// materialization queue.
    /// </summary>
    public static bool TryWriteAtomicFile(string filePath, string content)
        => TryWriteAtomicFile(
            filePath,
            content,
            MacFileMaterialization.IsDataless,
            Materialization);

    /// <summary>
    /// Refuses when the parent directory does not already exist.
    /// </summary>
    public static bool TryWriteAtomicFileExistingParent(string filePath, string content)
        => TryWriteAtomicFile(
            filePath,
            content,
            MacFileMaterialization.IsDataless,
            Materialization,
            createParentDirectories: false);

    /// <summary>
    /// The validator receives the temporary file descriptor before any content is written; it can
    /// only be honoured on Unix.
    /// </summary>
    internal static bool TryWriteAtomicFileExistingParent(
        string filePath,
        string content,
        Func<int, bool>? validateBeforeWriteDescriptor)
        => TryWriteAtomicFile(
            filePath,
            content,
            MacFileMaterialization.IsDataless,
            Materialization,
            createParentDirectories: false,
            validateBeforeWriteDescriptor);

    internal static bool TryWriteAtomicFile(
        string filePath,
        string content,
        Func<string, bool> isDataless,
        DeferredFileMaterialization materialization,
        bool createParentDirectories = true,
        Func<int, bool>? validateBeforeWriteDescriptor = null)
    {
        // An empty content string is allowed and writes an empty file; only a null content is
        // refused.
        if (string.IsNullOrWhiteSpace(filePath) || content is null) return false;
        // A validator needs a raw descriptor that only the Unix route provides, so other platforms
        // refuse rather than skip validation.
        if (validateBeforeWriteDescriptor is not null && !IsUnixNoFollowPlatform()) return false;
        try
        {
            var fullPath = MacSystemRootAlias.Normalize(Path.GetFullPath(filePath.Trim()));
            var directory = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName)) return false;
            // If any component from the root down is dataless, hydration is requested and the
            // write fails, leaving the caller to retry later.
            var dataless = FirstDatalessComponent(fullPath, isDataless);
            if (dataless is not null) { materialization.Request(dataless); return false; }
            // Windows is the only platform that passes the owner-only ACL hardener to the portable
            // writer.
            return IsUnixNoFollowPlatform()
                ? TryWriteUnix(directory, fileName, content, createParentDirectories, validateBeforeWriteDescriptor)
                : TryWritePortable(fullPath, directory, fileName, content, createParentDirectories,
                    OperatingSystem.IsWindows() ? ApplyWindowsOwnerOnlyAcl : null);
        }
        catch { return false; }
    }

    public static bool TryReadTextFile(string filePath, [NotNullWhen(true)] out string? content)
        => TryReadTextFile(filePath, out content, MacFileMaterialization.IsDataless, Materialization);

    internal static bool TryReadTextFile(string filePath, [NotNullWhen(true)] out string? content, Func<string, bool> isDataless, DeferredFileMaterialization materialization)
    {
        content = null;
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        try
        {
            var fullPath = MacSystemRootAlias.Normalize(Path.GetFullPath(filePath.Trim()));
            var directory = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName)) return false;
            // Same dataless check as the write path: a placeholder is never read through;
            // hydration is queued and false returned.
            var dataless = FirstDatalessComponent(fullPath, isDataless);
            if (dataless is not null) { materialization.Request(dataless); return false; }
            return IsUnixNoFollowPlatform()
                ? TryReadUnix(directory, fileName, out content)
                : TryReadPortable(fullPath, directory, fileName, out content);
        }
        catch { return false; }
    }

    /// <summary>
    /// True only when a dataless component was found and queued; false covers both nothing to
    /// hydrate and any failure.
    /// </summary>
    public static bool TryRequestMaterialization(string path)
    {
        try
        {
            var dataless = FirstDatalessComponent(MacSystemRootAlias.Normalize(Path.GetFullPath(path)),
                MacFileMaterialization.IsDataless);
            if (dataless is null) return false;
            Materialization.Request(dataless);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Any exception is reported as pending, so a caller treats an unreadable path as not yet
    /// ready.
    /// </summary>
    public static bool IsMaterializationPending(string filePath)
    {
        try
        {
            return FirstDatalessComponent(MacSystemRootAlias.Normalize(Path.GetFullPath(filePath)),
                MacFileMaterialization.IsDataless) is not null;
        }
        catch { return true; }
    }

    /// <summary>
    /// Checks each prefix below the root, e.g. /Users/a/b gives /Users, /Users/a, /Users/a/b; the
    /// root itself is never checked and the shallowest dataless prefix is returned.
    /// </summary>
    private static string? FirstDatalessComponent(string fullPath, Func<string, bool> isDataless)
    {
        var root = Path.GetPathRoot(fullPath)!;
        var current = root;
        foreach (var segment in fullPath[root.Length..].Split(Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (isDataless(current)) return current;
        }
        return null;
    }

    /// <summary>
    /// An uninspectable entry also fails the check, because IsLinkOrReparsePoint treats anything
    /// but None as a link.
    /// </summary>
    private static bool IsSafeDirectoryPath(string fullPath)
    {
        for (DirectoryInfo? directory = new(fullPath); directory is not null; directory = directory.Parent)
        {
            if (IsLinkOrReparsePoint(directory))
                return false;
        }
        return true;
    }

    private static string NormalizeSystemRootAlias(string fullPath)
        => MacSystemRootAlias.Normalize(fullPath);

    /// <summary>
    /// Checks the file entry first, then every ancestor directory.
    /// </summary>
    private static bool IsSafeFilePath(string fullPath)
    {
        var file = new FileInfo(fullPath);
        if (file.Exists)
        {
            if (IsLinkOrReparsePoint(file)) return false;
        }
        else
        {
            try
            {
                // When FileInfo reports no file, Windows still reads the attributes so that a
                // reparse point is refused; not-found exceptions mean the name is truly absent,
                // and other errors refuse.
                if (OperatingSystem.IsWindows() && (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch { return false; }
        }
        for (var directory = file.Directory; directory is not null; directory = directory.Parent)
        {
            if (IsLinkOrReparsePoint(directory))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Uninspectable counts as a link, so any inspection error refuses the path.
    /// </summary>
    private static bool IsLinkOrReparsePoint(FileSystemInfo entry) => InspectLink(entry) != LinkState.None;

    private enum LinkState
    {
        None,
        Link,
        Uninspectable
    }

    private static LinkState InspectLink(FileSystemInfo entry)
    {
        try
        {
            // Any exception while resolving the link target makes the entry Uninspectable rather
            // than passing it.
            if (entry.LinkTarget is not null)
                return LinkState.Link;
        }
        catch { return LinkState.Uninspectable; }

        // Outside Windows only LinkTarget decides.
        if (!OperatingSystem.IsWindows())
            return LinkState.None;

        try
        {
            // On Windows every reparse point counts as a link, including ones LinkTarget reports
            // without a target.
            var isReparse = (File.GetAttributes(entry.FullName) & FileAttributes.ReparsePoint) != 0;
            return isReparse ? LinkState.Link : LinkState.None;
        }
        catch (FileNotFoundException) { return LinkState.None; }
        catch (DirectoryNotFoundException) { return LinkState.None; }
        catch { return LinkState.Uninspectable; }
    }

    /// <summary>
    /// Skips the macOS alias normalization and the dataless check, always creates parents, and lets
    /// a test inject the hardening action.
    /// </summary>
    internal static bool TryWritePortableForTests(string filePath, string content, Action<string>? hardenSecretFile)
    {
        var fullPath = Path.GetFullPath(filePath);
        return TryWritePortable(fullPath, Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath), content, true,
            hardenSecretFile);
    }

    [SupportedOSPlatform("windows")]
    private static void ApplyWindowsOwnerOnlyAcl(string path)
    {
        // A missing SID throws; TryHardenSecretFile catches it and reports a notice.
        var sid = WindowsIdentity.GetCurrent().User ??
            throw new UnauthorizedAccessException("The current Windows user has no SID.");
        var security = new FileSecurity();
        // Protects the DACL and discards inherited entries, so the single FullControl rule below
        // is the only access left.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }

    internal static int SecretFileAclNoticeCount => Volatile.Read(ref _secretFileAclNoticeCount);

    /// <summary>
    /// Hardening failures never propagate: the write still succeeds, and the file keeps the
    /// folder's inherited permissions.
    /// </summary>
    private static void TryHardenSecretFile(Action<string>? hardenSecretFile, string path)
    {
        if (hardenSecretFile is null) return;
        try { hardenSecretFile(path); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Notify once per distinct exception type and never bubble.
            var exType = ex.GetType().Name;
            if (!SecretFileAclNoticed.TryAdd(exType, 0)) return;
            Interlocked.Increment(ref _secretFileAclNoticeCount);
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Could not restrict a secret file to its owner ({exType}); it keeps the folder's inherited permissions.",
                "secret-file-acl", "secret-file-acl-failed", exType);
        }
    }

    private static bool TryWritePortable(string fullPath, string directory, string fileName, string content,
        bool createParentDirectories, Action<string>? hardenSecretFile)
    {
        // With creation, the nearest existing ancestor and the created chain are vetted; without
        // it, the directory must already exist and be link-free.
        if (createParentDirectories ? !TryCreateSafePortableDirectory(directory) : (!Directory.Exists(directory) || !IsSafeDirectoryPath(directory)))
            return false;
        if (!IsSafeFilePath(fullPath))
            return false;

        // The dot-prefixed name with a GUID keeps the temporary file hidden and unique inside the
        // target's own directory.
        var temporaryPath = Path.Combine(directory, $".{fileName}.tmp-{Guid.NewGuid():N}");
        try
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(temporaryPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Re-checked after writing, so a temporary name that turned into a link aborts the
            // replace.
            if (!IsSafeFilePath(temporaryPath))
                return false;
            if (!OperatingSystem.IsWindows())
            {
                // Restricting to 0600 is best effort; only IO and access errors are ignored, and
                // any other error fails the write.
                try { File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The temporary file is hardened before it replaces the target, and the final path is
            // hardened again afterwards.
            TryHardenSecretFile(hardenSecretFile, temporaryPath);
            ReplacePortableFile(temporaryPath, fullPath);
            TryHardenSecretFile(hardenSecretFile, fullPath);
            return true;
        }
        catch { return false; }
        finally
        {
            // Deletes the temporary file whenever it still exists, covering early returns and
            // exceptions alike.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }
    }

    /// <summary>
    /// Finds the nearest existing ancestor, vets it, creates the rest, then vets the whole chain;
    /// if no ancestor exists at all it returns false.
    /// </summary>
    private static bool TryCreateSafePortableDirectory(string directory)
    {
        var existingAncestor = new DirectoryInfo(directory);
        while (!existingAncestor.Exists)
        {
            existingAncestor = existingAncestor.Parent;
            if (existingAncestor is null)
                return false;
        }
        if (!IsSafeDirectoryPath(existingAncestor.FullName))
            return false;

        Directory.CreateDirectory(directory);
        // The second check covers the newly created components as well as any link that appeared
        // during creation.
        return IsSafeDirectoryPath(directory);
    }

    private static bool TryReadPortable(string fullPath, string directory, string fileName, [NotNullWhen(true)] out string? content)
    {
        content = null;
        // Returns false when the file is absent as well as when any link is found.
        if (!IsSafeDirectoryPath(directory) || !IsSafeFilePath(fullPath) || !File.Exists(fullPath))
            return false;
        try { content = File.ReadAllText(fullPath); return true; }
        catch { return false; }
    }

    private static bool IsUnixNoFollowPlatform()
        => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    /// <summary>
    /// Used for the root and for every component opened by TryOpenDirectoryChain; outside macOS it
    /// is read-only plus no-follow.
    /// </summary>
    internal static int DirectoryTraversalFlags
        => OperatingSystem.IsMacOS()
            ? 0x40100000 | NoFollow // O_SEARCH
            : UnixReadOnly | NoFollow;

    private static bool TryWriteUnix(string directory, string fileName, string content, bool createParentDirectories,
        Func<int, bool>? validateBeforeWriteDescriptor)
    {
        // Every later call is relative to this descriptor, so renaming or swapping a path
        // component above it cannot redirect the write.
        if (!TryOpenDirectoryChain(directory, createParentDirectories, out var directoryFd))
            return false;

        var temporaryName = $".{fileName}.tmp-{Guid.NewGuid():N}";
        var success = false;
        try
        {
            // O_EXCL with O_NOFOLLOW fails if the name already exists, including as a link; the
            // 0600 mode is still subject to the umask.
            var temporaryFd = openat(directoryFd, temporaryName,
                OpenWrite | OpenCreate | OpenExclusive | NoFollow, UnixOwnerReadWriteMode);
            if (temporaryFd < 0)
                return false;
            using (var handle = new SafeFileHandle(temporaryFd, ownsHandle: true))
            {
                // fchmod forces 0600 regardless of the umask; a false from the validator aborts
                // before any content is written, and finally unlinks the file.
                if (fchmod(temporaryFd, UnixOwnerReadWriteMode) != 0 ||
                    (validateBeforeWriteDescriptor is not null && !validateBeforeWriteDescriptor(temporaryFd)))
                    return false;
                // The handle owns the descriptor, so it is closed when this block ends and before
                // renameat runs.
                using var stream = new FileStream(handle, FileAccess.Write);
                var bytes = Encoding.UTF8.GetBytes(content);
                stream.Write(bytes, 0, bytes.Length);
                // The bytes are flushed to disk before renameat, so the replaced name holds
                // complete content.
                stream.Flush(flushToDisk: true);
            }
            // Renaming within the same directory descriptor replaces fileName in one step.
            if (renameat(directoryFd, temporaryName, directoryFd, fileName) != 0)
                return false;
            success = true;
            return true;
        }
        catch { return false; }
        finally
        {
            // On any failure the temporary name is unlinked; the directory descriptor is closed on
            // every path.
            if (!success)
                _ = unlinkat(directoryFd, temporaryName, 0);
            _ = close(directoryFd);
        }
    }

    /// <summary>
    /// Hydrates one entry without following links: a directory is touched by reading one entry, and
    /// a file is read to its end into Stream.Null.
    /// </summary>
    internal static void MaterializeUnix(string path)
    {
        if (!IsUnixNoFollowPlatform())
            return;
        var directory = Path.GetDirectoryName(path);
        if (directory is null || !TryOpenDirectoryChain(directory, createMissing: false, out var directoryFd))
            return;
        try
        {
            var fileFd = openat(directoryFd, Path.GetFileName(path), UnixReadOnly | NoFollow, 0);
            if (fileFd < 0)
                return;
            // fdopendir succeeds only for a directory descriptor, and closedir then also closes
            // that descriptor.
            var directoryStream = fdopendir(fileFd);
            if (directoryStream != nint.Zero)
            {
                try { readdir(directoryStream); return; }
                finally { _ = closedir(directoryStream); }
            }
            // Reached when fdopendir fails, i.e. for a non-directory; the handle takes ownership
            // of the descriptor.
            using var handle = new SafeFileHandle(fileFd, ownsHandle: true);
            using var stream = new FileStream(handle, FileAccess.Read);
            stream.CopyTo(Stream.Null);
        }
        finally { _ = close(directoryFd); }
    }

    private static bool TryReadUnix(string directory, string fileName, [NotNullWhen(true)] out string? content)
    {
        content = null;
        if (!TryOpenDirectoryChain(directory, createMissing: false, out var directoryFd))
            return false;
        try
        {
            // Opens the final name no-follow relative to the vetted directory, so a link at that
            // name fails the read.
            var fd = openat(directoryFd, fileName, UnixReadOnly | NoFollow, 0);
            if (fd < 0)
                return false;
            using var handle = new SafeFileHandle(fd, ownsHandle: true);
            using var stream = new FileStream(handle, FileAccess.Read);
            // A byte order mark, if present, overrides the UTF-8 default.
            using var reader = new StreamReader(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), detectEncodingFromByteOrderMarks: true);
            content = reader.ReadToEnd();
            return true;
        }
        catch { return false; }
        finally { _ = close(directoryFd); }
    }

    /// <summary>
    /// Opens the root, then each segment with openat relative to the previous descriptor, e.g.
    /// /home/u/x opens /, home, u, x in turn. On success the caller owns the returned descriptor
    /// and must close it.
    /// </summary>
    private static bool TryOpenDirectoryChain(string directory, bool createMissing, out int directoryFd)
    {
        directoryFd = -1;
        var fullPath = Path.GetFullPath(directory);
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrWhiteSpace(root))
            return false;

        var currentFd = open(root, DirectoryTraversalFlags, 0);
        if (currentFd < 0)
            return false;
        try
        {
            var relativePath = fullPath[root.Length..];
            foreach (var segment in relativePath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                var childFd = openat(currentFd, segment, DirectoryTraversalFlags, 0);
                // Only ENOENT leads to mkdirat; any other open failure refuses.
                if (childFd < 0 && createMissing && Marshal.GetLastPInvokeError() == ErrorFileNotFound)
                {
                    // EEXIST is the one error here that is not a fault: a concurrent creator won the
                    // race and that directory is reusable. ENOTDIR, permission errors, or a not-found
                    // racing with a symlink planted by an attacker (open() refusing it under O_NOFOLLOW)
                    // must never be mistaken for it.
                    if (mkdirat(currentFd, segment, UnixOwnerOnlyDirectoryMode) != 0 &&
                        Marshal.GetLastPInvokeError() != ErrorAlreadyExists)
                        return false;
                    // Reopened after creation or EEXIST with the same no-follow flags; if that
                    // fails too, the chain refuses.
                    childFd = openat(currentFd, segment, DirectoryTraversalFlags, 0);
                }
                if (childFd < 0)
                    return false;
                // The parent descriptor is released only after the child is open, so one
                // descriptor is always held.
                _ = close(currentFd);
                currentFd = childFd;
            }
            directoryFd = currentFd;
            // Clearing currentFd hands ownership to the caller and stops finally from closing the
            // returned descriptor.
            currentFd = -1;
            return true;
        }
        finally
        {
            // Closes whatever descriptor is still held when the walk ends early.
            if (currentFd >= 0)
                _ = close(currentFd);
        }
    }

    // Opening every component with O_NOFOLLOW rejects any link swapped in afterward.
    // OpenCreate, OpenExclusive and OpenWrite follow separate platform ABIs. NoFollow follows the
    // kernel family (Linux x86 headers differ from Linux ARM/AArch64).
    private static int NoFollow
    {
        get
        {
            // The Linux value depends on architecture, chosen through LinuxCommonFlagLayout; every
            // other platform reaching here gets the macOS value.
            if (OperatingSystem.IsLinux())
                return LinuxCommonFlagLayout ? LinuxNoFollowCommon : LinuxNoFollowArmPowerPc;
            return MacNoFollow;
        }
    }

    /// <summary>
    /// O_CREAT differs between Linux and macOS.
    /// </summary>
    private static int OpenCreate => OperatingSystem.IsLinux() ? 0x40 : 0x200;
    /// <summary>
    /// O_EXCL differs between Linux and macOS.
    /// </summary>
    private static int OpenExclusive => OperatingSystem.IsLinux() ? 0x80 : 0x800;

    // Linux and Darwin preserve O_WRONLY at one so the ABI-specific group can stay small.
    private static int OpenWrite => UnixWriteOnly;
}
