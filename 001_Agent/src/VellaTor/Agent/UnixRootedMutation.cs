/*
 * Performs file and directory changes under a synced folder root on Linux and macOS through
 * directory file descriptors rather than path strings. Each public operation first opens the root
 * by walking from "/" one component at a time with no-follow and directory flags. It then walks
 * the relative path's directories from that root, checking that each stays in the root's mount
 * domain and, when a profile policy is given, authorizing each opened directory. Identities built
 * from fstat and, on Linux, statx let callers capture a root or parent identity once and pass it
 * back, so a later call rejects a path that now resolves elsewhere. CommitFileAsync copies a
 * staged file into an exclusive temp file, verifies hashes, moves any existing target into
 * .vellator/replaced and renames the temp into place without replacing, and on any exception it
 * runs retrying rollback loops.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Agent;

internal static class UnixRootedMutation
{
    /// <summary>
    /// open(2) flag bits and modes. Where Linux and macOS differ, both values are kept, and the
    /// Create, Exclusive, NoFollow and Directory properties below pick one at run time.
    /// </summary>
    private const int UnixReadOnly = 0;
    private const int UnixReadWrite = 2;
    private const int LinuxCreate = 0x40;
    private const int MacCreate = 0x200;
    private const int LinuxExclusive = 0x80;
    private const int MacExclusive = 0x800;
    private const int LinuxNoFollowCommon = 0x20000;
    private const int LinuxNoFollowArmPowerPc = 0x8000;
    private const int MacNoFollow = 0x100;
    private const int LinuxDirectoryCommon = 0x10000;
    private const int LinuxDirectoryArmPowerPc = 0x4000;
    private const int MacDirectory = 0x100000;
    /// <summary>
    /// In octal these modes are 0600 for files and 0700 for directories.
    /// </summary>
    private const int OwnerReadWrite = 0x180;
    private const int OwnerDirectory = 0x1C0;
    /// <summary>
    /// errno values are read back through Marshal.GetLastWin32Error, which on Unix returns the
    /// errno saved by an import declared with SetLastError.
    /// </summary>
    private const int ErrorNotFound = 2;
    private const int ErrorAlreadyExistsLinux = 17;
    private const int ErrorAlreadyExistsMac = 17;
    /// <summary>
    /// Flag values for the no-replace rename on each platform, followed by the statx request flags
    /// used by GetIdentity.
    /// </summary>
    private const int LinuxRenameNoReplace = 1;
    private const uint MacRenameExclusive = 4;
    private const int AtEmptyPath = 0x1000;
    private const uint StatxMountId = 0x1000;
    /// <summary>
    /// ClassifyOrdinaryIoErrno maps these errnos to ordinary I/O tags. The quota errno differs by
    /// OS, so both values are kept.
    /// </summary>
    private const int ErrorPermissionDenied = 13;
    private const int ErrorOperationNotPermitted = 1;
    private const int ErrorReadOnlyFileSystem = 30;
    private const int ErrorNoSpaceLeftOnDevice = 28;
    private const int ErrorDiskQuotaExceededLinux = 122;
    private const int ErrorDiskQuotaExceededMac = 69;
    private const int ErrorTooManyOpenFilesInProcess = 24;
    private const int ErrorTooManyOpenFilesInSystem = 23;
    private const int ErrorInputOutput = 5;
    private const int ErrorOutOfMemory = 12;
    /// <summary>
    /// On Linux the O_NOFOLLOW and O_DIRECTORY bits differ by architecture; ARM and PowerPC use
    /// their own layout and other architectures, x86 and x64 included, share the common one, so
    /// this choice must match the running process.
    /// </summary>
    private static readonly bool LinuxCommonFlagLayout = RuntimeInformation.ProcessArchitecture is not (Architecture.Arm or Architecture.Arm64 or Architecture.Armv6 or Architecture.Ppc64le);

    /// <summary>
    /// Every libc import sets SetLastError, so a failing call's errno can be read right after it.
    /// renameat2 and statx are called only on Linux, and renameatx_np only on macOS.
    /// </summary>
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)] private static extern int openat(int directoryFd, string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)] private static extern int mkdirat(int directoryFd, string path, int mode);
    [DllImport("libc", SetLastError = true)] private static extern int unlinkat(int directoryFd, string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int dup(int fileDescriptor);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fileDescriptor);
    [DllImport("libc", SetLastError = true)] private static extern int fchmod(int fileDescriptor, int mode);
    [DllImport("libc", SetLastError = true)] private static extern int fstat(int fileDescriptor, nint statBuffer);
    [DllImport("libc", SetLastError = true)] private static extern int statx(int directoryFd, string path, int flags, uint mask, nint statxBuffer);
    [DllImport("libc", SetLastError = true)] private static extern int renameat2(int sourceDirectoryFd, string source, int targetDirectoryFd, string target, uint flags);
    [DllImport("libc", SetLastError = true)] private static extern int renameat(int sourceDirectoryFd, string source, int targetDirectoryFd, string target);
    [DllImport("libc", SetLastError = true)] private static extern int renameatx_np(int sourceDirectoryFd, string source, int targetDirectoryFd, string target, uint flags);

    /// <summary>
    /// Returns the canonical identity of the opened root, so a caller can pass it back later as
    /// expectedRootIdentity; the handle is closed before returning.
    /// </summary>
    public static string CaptureRootIdentity(string folderRoot, string relativePath)
    {
        using var root = OpenRoot(folderRoot, relativePath);
        return root.Identity.Canonical;
    }

    /// <summary>
    /// Resolves the root and the parent directory of path without creating anything and returns
    /// both identities. A missing parent throws rather than returning null, and a non-matching
    /// expectedRootIdentity throws inside OpenRoot.
    /// </summary>
    public static RootedPathIdentity CapturePathIdentity(
        string folderRoot,
        RelativeInboundPath path,
        string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        // All segments except the last are the parent's components: for a/b/c.txt the walk opens
        // a, then b.
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        return new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical);
    }

    /// <summary>
    /// Gives the canonical identity of an already open file through fstat on the handle's
    /// descriptor, without reopening it by name.
    /// </summary>
    internal static string OpenFileIdentity(SafeFileHandle handle) => GetIdentity(handle.DangerousGetHandle().ToInt32()).Canonical;

    internal static string CaptureFileIdentity(string folderRoot, RelativeInboundPath path, string expectedRootIdentity)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        // The leaf is opened read-only with no-follow, so a symlink at the leaf fails instead of
        // being resolved; the descriptor is used only for fstat and is closed in the finally.
        var fd = openat(parent.Fd, path.Leaf, UnixReadOnly | NoFollow, 0);
        if (fd < 0) throw NativeFailure(path.Canonical);
        try { return GetIdentity(fd).Canonical; } finally { close(fd); }
    }

    /// <summary>
    /// Returns null when the parent directory or the leaf does not exist, and any other failure
    /// throws. A non-blank expectedParentIdentity must match the parent exactly, which rejects a
    /// parent that no longer has the captured identity.
    /// </summary>
    public static FileStream? OpenExistingFile(
        string folderRoot,
        RelativeInboundPath path,
        string expectedRootIdentity,
        string? expectedParentIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical);
        if (parent is null) return null;
        if (!string.IsNullOrWhiteSpace(expectedParentIdentity) && !string.Equals(parent.Identity.Canonical, expectedParentIdentity, StringComparison.Ordinal)) throw new UnsafeInboundMutationPathException(path.Canonical);
        var fd = openat(parent.Fd, path.Leaf, UnixReadOnly | NoFollow, 0);
        // Only a not-found errno maps to null; other errnos go through NativeFailure for
        // classification.
        if (fd < 0) return Marshal.GetLastWin32Error() == ErrorNotFound ? null : throw NativeFailure(path.Canonical);
        // The SafeFileHandle owns the descriptor, so disposing the returned stream closes it.
        return new FileStream(new SafeFileHandle(fd, ownsHandle: true), FileAccess.Read, 81920, false);
    }

    /// <summary>
    /// Opens or creates the leaf for read and write without Exclusive or truncation, so an existing
    /// partial file is reused with its content. The parent must already exist.
    /// </summary>
    public static FileStream OpenPartialFile(string folderRoot, RelativeInboundPath path)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        var fd = openat(parent.Fd, path.Leaf, UnixReadWrite | Create | NoFollow, OwnerReadWrite);
        // Unlike NativeFailure, both failures in this method are wrapped as
        // UnsafeInboundMutationPathException, with no ordinary-I/O classification.
        if (fd < 0) throw new UnsafeInboundMutationPathException(path.Canonical, new Win32Exception(Marshal.GetLastWin32Error()));
        // fchmod forces mode 0600, whatever the umask applied at creation or the mode an existing
        // file already had.
        if (fchmod(fd, OwnerReadWrite) != 0)
        {
            // errno is read before close, because close could overwrite it.
            var errno = Marshal.GetLastWin32Error();
            close(fd);
            throw new UnsafeInboundMutationPathException(path.Canonical, new Win32Exception(errno));
        }
        return new FileStream(new SafeFileHandle(fd, ownsHandle: true), FileAccess.ReadWrite, 81920, false);
    }

    /// <summary>
    /// Removes a file by name under its parent. A missing parent or a missing file counts as
    /// success, so a second call returns without error.
    /// </summary>
    public static void DeleteStagedFile(
        string folderRoot,
        RelativeInboundPath path,
        string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical);
        if (parent is null) return;
        // The mutation hook runs after the parent is resolved and before unlinkat, so an exception
        // from it stops the delete.
        RootedInboundMutation.NotifyBeforeMutation("delete-staged-file");
        if (unlinkat(parent.Fd, path.Leaf, 0) == 0) return;
        var errno = Marshal.GetLastWin32Error();
        if (errno == ErrorNotFound) return;
        throw new UnsafeInboundMutationPathException(path.Canonical, new Win32Exception(errno));
    }

    public static void DeleteEmptyDirectory(
        string folderRoot,
        RelativeInboundPath path,
        string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical);
        if (parent is null) return;
        RootedInboundMutation.NotifyBeforeMutation("delete-empty-directory");
        // The unlinkat flag that removes a directory has a different value on macOS and on Linux.
        // A non-empty directory makes unlinkat fail, and that failure goes through NativeFailure.
        var directoryFlag = OperatingSystem.IsMacOS() ? 0x80 : 0x200;
        if (unlinkat(parent.Fd, path.Leaf, directoryFlag) == 0) return;
        if (Marshal.GetLastWin32Error() == ErrorNotFound) return;
        throw NativeFailure(path.Canonical);
    }

    /// <summary>
    /// Renames source to target under one root without replacing an existing target. Returns false
    /// when the source parent or the source file is missing, or when RenameNoReplace finds the
    /// target name taken; a missing target parent throws.
    /// </summary>
    public static bool MoveFileNoReplace(
        string folderRoot,
        RelativeInboundPath source,
        RelativeInboundPath target,
        string? expectedRootIdentity = null,
        InboundProfileMutationPolicy? profilePolicy = null)
    {
        using var root = OpenRoot(folderRoot, source.Canonical, expectedRootIdentity);
        using var sourceParent = WalkDirectories(
            root,
            source.Segments.Take(source.Segments.Count - 1),
            createMissing: false,
            source.Canonical,
            profilePolicy);
        if (sourceParent is null) return false;
        using var targetParent = WalkDirectories(
            root,
            target.Segments.Take(target.Segments.Count - 1),
            createMissing: false,
            target.Canonical,
            profilePolicy) ?? throw new UnsafeInboundMutationPathException(target.Canonical);
        // The source is opened and held before any policy check, so the bytes the policy reads and
        // the identity compared below come from one file object.
        var sourceFd = openat(sourceParent.Fd, source.Leaf, UnixReadOnly | NoFollow, 0);
        if (sourceFd < 0)
        {
            if (Marshal.GetLastWin32Error() == ErrorNotFound) return false;
            throw NativeFailure(source.Canonical);
        }
        using var sourceHandle = new SafeFileHandle(sourceFd, ownsHandle: true);
        RootedInboundMutation.NotifyBeforeMutation("quarantine-move");
        // With a policy, both parent directories are authorized and the candidate is read through
        // the held handle. The file now at the source name must have the held handle's canonical
        // identity, and the directory checks then run again right before the rename.
        if (profilePolicy != null)
        {
            profilePolicy.RequireDirectory(root.Identity.Canonical, sourceParent.Identity.Canonical,
                string.Join("/", source.Segments.Take(source.Segments.Count - 1)), source.Canonical);
            profilePolicy.RequireDirectory(root.Identity.Canonical, targetParent.Identity.Canonical,
                string.Join("/", target.Segments.Take(target.Segments.Count - 1)), target.Canonical);
            using var reader = new PositionedHandleReadStream(sourceHandle);
            profilePolicy.RequireCandidate(reader);
            RootedInboundMutation.NotifyBeforeMutation("after-profile-reader-authorization");
            // CaptureFileIdentity reopens the root and the path from scratch, so a file that
            // replaced the one at the source name after it was read yields a different identity
            // and throws.
            if (OpenFileIdentity(sourceHandle) != CaptureFileIdentity(folderRoot, source, root.Identity.Canonical))
                throw new UnsafeInboundMutationPathException(source.Canonical);
            profilePolicy.RequireDirectory(root.Identity.Canonical, sourceParent.Identity.Canonical,
                string.Join("/", source.Segments.Take(source.Segments.Count - 1)), source.Canonical);
            profilePolicy.RequireDirectory(root.Identity.Canonical, targetParent.Identity.Canonical,
                string.Join("/", target.Segments.Take(target.Segments.Count - 1)), target.Canonical);
        }
        return RenameNoReplace(sourceParent.Fd, source.Leaf, targetParent.Fd, target.Leaf, target.Canonical);
    }

    /// <summary>
    /// Creates every missing directory in path and runs the policy on each opened directory. It
    /// then re-resolves the path without creating anything, to confirm it still reaches the same
    /// root and the same final directory.
    /// </summary>
    public static void EnsureDirectory(string folderRoot, RelativeInboundPath path, InboundProfileMutationPolicy? profilePolicy = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var directory = WalkDirectories(root, path.Segments, createMissing: true, path.Canonical, profilePolicy) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        VerifyDirectoryPathStillMaps(folderRoot, path, root.Identity, directory.Identity);
    }

    /// <summary>
    /// True only when each segment opens as a directory; nothing is created.
    /// </summary>
    public static bool DirectoryExists(string folderRoot, RelativeInboundPath path)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var directory = WalkDirectories(root, path.Segments, createMissing: false, path.Canonical);
        return directory != null;
    }

    /// <summary>
    /// Publishes a staged download at path. The content goes into a uniquely named temp file in the
    /// same parent, any existing target is moved into .vellator/replaced, and the temp file is then
    /// renamed into place without replacing. On failure the code tries to undo each step that took
    /// effect.
    /// </summary>
    public static async Task<RootedCommitOutcome> CommitFileAsync(
        string folderRoot,
        RelativeInboundPath path,
        string stagedPath,
        DownloadTargetSnapshot snapshot,
        CancellationToken cancellationToken,
        string? expectedContentHash,
        Action<string>? nativeCandidateReady,
        Action<string, string>? nativePreservationReady,
        Action? nativeTargetInstalled)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, snapshot.RootIdentity);
        // Missing parent directories are created. The retained root and parent handles anchor
        // every later rename and check.
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: true, path.Canonical, snapshot.ProfileMutationPolicy) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        snapshot.RequireProfileTargetAuthorization?.Invoke(new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
        // The recovery directory .vellator/replaced is opened as its own handle, and the .vellator
        // handle's identity is returned in the outcome when a file is replaced.
        using var recoveryOwner = WalkDirectories(root, [".vellator"], createMissing: true, path.Canonical, snapshot.ProfileMutationPolicy) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        using var recovery = WalkDirectories(root, [".vellator", "replaced"], createMissing: true, path.Canonical, snapshot.ProfileMutationPolicy) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        // The temp name sits in the target's parent, so the later rename stays inside one
        // directory. The N format gives 32 hex digits with no dashes.
        var tempName = $".vellator-inbound-{Guid.NewGuid():N}";
        // Exclusive makes creation fail if the name already exists, so the temp file is always a
        // new file created by this call.
        var temp = openat(parent.Fd, tempName, UnixReadWrite | Create | Exclusive | NoFollow, OwnerReadWrite);
        if (temp < 0) throw NativeFailure(path.Canonical);
        // If fchmod fails, the descriptor is not yet wrapped by a SafeFileHandle, so it is closed
        // and the temp name unlinked by hand, with cleanup errors attached to the permission
        // failure.
        if (fchmod(temp, OwnerReadWrite) != 0)
        {
            var permissionFailure = NativeFailure(path.Canonical);
            if (close(temp) != 0) RootedInboundMutation.AttachCleanupFailure(permissionFailure, $"close candidate failed errno={Marshal.GetLastWin32Error()} name={tempName}");
            TryUnlink(parent.Fd, tempName, permissionFailure, "fchmod rollback");
            throw permissionFailure;
        }
        using var tempHandle = new SafeFileHandle(temp, ownsHandle: true);
        // backupName and failedName combine a millisecond UTC timestamp, a fresh GUID and the
        // sanitized leaf, which makes a collision in the recovery directory unlikely;
        // RenameNoReplace would report one as false.
        var backupName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{RootedInboundMutation.SanitizeRecoveryLeaf(path.Leaf)}";
        var failedName = $"failed-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{RootedInboundMutation.SanitizeRecoveryLeaf(path.Leaf)}";
        // These four flags track where the candidate and the preserved target are, so the catch
        // block undoes only steps that took effect. publicationCommitted is set only right before
        // a successful return.
        var candidateAtTemp = true;
        var candidateAtTarget = false;
        var backupMoved = false;
        var publicationCommitted = false;
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("copy-candidate-file");
            snapshot.RequireProfileTargetAuthorization?.Invoke(new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
            // The first hash is computed over the bytes as they are copied, and the second reads
            // the temp file back from offset 0. The two must agree, and a non-blank
            // expectedContentHash must match as well, with hex compared case-insensitively.
            var candidateHash = await CopyIntoHandleAsync(stagedPath, tempHandle, cancellationToken);
            var observedCandidateHash = await HashHandleAsync(tempHandle, cancellationToken);
            if (!string.Equals(candidateHash, observedCandidateHash, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(expectedContentHash)
                    && !string.Equals(candidateHash, expectedContentHash, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Inbound candidate hash mismatch for " + path.Canonical + ".");
            RootedInboundMutation.NotifyBeforeMutation("after-candidate-verified");
            AuthorizeBeforeMutation();
            // For a target that did not exist at snapshot time, the temp is renamed straight into
            // place. A rename that finds the name taken means another file appeared, which is
            // reported as LocalFileChangedDuringDownloadException.
            if (!snapshot.Exists)
            {
                nativeCandidateReady?.Invoke(RootedInboundMutation.CandidatePath(folderRoot, path, tempName));
                RootedInboundMutation.NotifyBeforeMutation("install-new-file");
                AuthorizeBeforeMutation();
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.RequireRestoreAuthorization?.Invoke();
                if (!RenameNoReplace(parent.Fd, tempName, parent.Fd, path.Leaf, path.Canonical)) throw new LocalFileChangedDuringDownloadException(path.Canonical);
                candidateAtTemp = false;
                candidateAtTarget = true;
                nativeTargetInstalled?.Invoke();
                RootedInboundMutation.NotifyBeforeMutation("after-provisional-install");
                AuthorizeBeforeMutation();
                // Confirms that the installed name points at the same inode as the held temp
                // handle and still hashes to candidateHash. The next line then re-resolves the
                // root and parent by path.
                await VerifyInstalledCandidateAsync(parent.Fd, path.Leaf, tempHandle, candidateHash, path.Canonical, cancellationToken);
                VerifyPathStillMaps(folderRoot, path, root.Identity, parent.Identity);
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.RequireRestoreAuthorization?.Invoke();
                publicationCommitted = true;
                return new RootedCommitOutcome(candidateHash, null);
            }
            // For an existing target, its current hash must still equal the snapshot hash before
            // it is moved, so a local edit since the snapshot aborts the commit with nothing
            // moved.
            var observedTargetHash = await HashAtAsync(parent.Fd, path.Leaf, path.Canonical, cancellationToken);
            if (!string.Equals(observedTargetHash, snapshot.ContentHash, StringComparison.OrdinalIgnoreCase)) throw new LocalFileChangedDuringDownloadException(path.Canonical);
            nativeCandidateReady?.Invoke(RootedInboundMutation.CandidatePath(folderRoot, path, tempName));
            nativePreservationReady?.Invoke(Path.Combine(folderRoot, path.Canonical.Replace('/', Path.DirectorySeparatorChar)), RootedInboundMutation.PreservedPath(folderRoot, backupName));
            RootedInboundMutation.NotifyBeforeMutation("preserve-existing-file");
            AuthorizeBeforeMutation();
            // The existing target is moved into recovery without replacing. From here on,
            // backupMoved tells the rollback to restore it.
            if (!RenameNoReplace(parent.Fd, path.Leaf, recovery.Fd, backupName, path.Canonical)) throw new LocalFileChangedDuringDownloadException(path.Canonical);
            backupMoved = true;
            // Hashing the preserved copy after the move checks that the file moved is the one just
            // hashed; the check is repeated after publication.
            var preservedHash = await HashAtAsync(recovery.Fd, backupName, path.Canonical, cancellationToken);
            if (!string.Equals(preservedHash, snapshot.ContentHash, StringComparison.OrdinalIgnoreCase)) throw new LocalFileChangedDuringDownloadException(path.Canonical);
            nativeCandidateReady?.Invoke(RootedInboundMutation.CandidatePath(folderRoot, path, tempName));
            RootedInboundMutation.NotifyBeforeMutation("install-replacement-file");
            AuthorizeBeforeMutation();
            if (!RenameNoReplace(parent.Fd, tempName, parent.Fd, path.Leaf, path.Canonical)) throw new LocalFileChangedDuringDownloadException(path.Canonical);
            candidateAtTemp = false;
            candidateAtTarget = true;
            nativeTargetInstalled?.Invoke();
            RootedInboundMutation.NotifyBeforeMutation("after-provisional-install");
            AuthorizeBeforeMutation();
            await VerifyInstalledCandidateAsync(parent.Fd, path.Leaf, tempHandle, candidateHash, path.Canonical, cancellationToken);
            var preservedHashAfterPublish = await HashAtAsync(recovery.Fd, backupName, path.Canonical, cancellationToken);
            if (!string.Equals(preservedHashAfterPublish, snapshot.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new LocalFileChangedDuringDownloadException(path.Canonical);
            VerifyPathStillMaps(folderRoot, path, root.Identity, parent.Identity);
            publicationCommitted = true;
            return new RootedCommitOutcome(candidateHash,
                RootedInboundMutation.PreservedPath(folderRoot, backupName),
                new RootedPathIdentity(root.Identity.Canonical, recoveryOwner.Identity.Canonical));
        }
        catch (Exception primary)
        {
            // Rollback first clears a provisional candidate from the target name, quarantining it
            // by rename into recovery as failedName or else unlinking it. Each failed round waits
            // through WaitForRollbackRetryAsync. From the eighth failed round on, if the original
            // was preserved, a plain renameat restores it over the candidate, so rounds one to
            // seven only wait.
            var rollbackAttempt = 0;
            while (!publicationCommitted && candidateAtTarget)
            {
                var rollback = TryRename(parent.Fd, path.Leaf, recovery.Fd, failedName, path.Canonical, primary, "provisional candidate quarantine");
                if (rollback == 1) candidateAtTarget = false;
                else if (TryUnlink(parent.Fd, path.Leaf, primary, "provisional candidate unlink")) candidateAtTarget = false;
                if (!candidateAtTarget) break;
                if (++rollbackAttempt >= 8 && backupMoved
                    && TryReplace(recovery.Fd, backupName, parent.Fd, path.Leaf, path.Canonical, primary, "preserved target replace-restore") == 1)
                {
                    backupMoved = false; candidateAtTarget = false;
                    RootedInboundMutation.AttachBlockedState(primary, "provisional candidate cleanup exhausted; preserved target restored path=" + VellaTor.Core.Sync.LogValue.Escape(path.Canonical));
                    break;
                }
                // When the wait helper returns false, the loop stops and the primary exception
                // carries a blocked-state note naming the target and failedName.
                if (!await RootedInboundMutation.WaitForRollbackRetryAsync(primary, "provisional candidate cleanup", rollbackAttempt))
                {
                    RootedInboundMutation.AttachBlockedState(primary,
                        $"unverified non-authoritative candidate remains visible path={VellaTor.Core.Sync.LogValue.Escape(path.Canonical)} failedName={VellaTor.Core.Sync.LogValue.Escape(failedName)}; retry required");
                    break;
                }
            }
            // The original is restored only when the candidate no longer holds the target name. A
            // no-replace rename returning 0 means something else now holds the name, so the
            // restore stops without retry, while -1 failures are retried until the wait helper
            // refuses.
            rollbackAttempt = 0;
            while (!publicationCommitted && backupMoved && !candidateAtTarget)
            {
                var rollback = TryRename(recovery.Fd, backupName, parent.Fd, path.Leaf, path.Canonical, primary, "preserved target restore");
                if (rollback == 1)
                {
                    backupMoved = false; break;
                }
                if (rollback == 0) break;
                if (await RootedInboundMutation.WaitForRollbackRetryAsync(primary, "preserved target restore", ++rollbackAttempt)) continue;
                RootedInboundMutation.AttachBlockedState(primary,
                    "preserved target remains in recovery path=" + VellaTor.Core.Sync.LogValue.Escape(path.Canonical)
                    + " backupName=" + VellaTor.Core.Sync.LogValue.Escape(backupName));
                break;
            }
            // The temp name is unlinked only while the candidate was never renamed away. The
            // original exception is rethrown after all cleanup, with cleanup problems attached to
            // it rather than thrown.
            if (!publicationCommitted && candidateAtTemp)
                candidateAtTemp = !TryUnlink(parent.Fd, tempName, primary, "candidate cleanup");
            throw;
        }

        // Runs before each on-disk step, in this order: target authorization, an optional read of
        // the candidate through a positioned reader over the temp handle, the hook, the policy
        // check of the parent directory, and target authorization again.
        void AuthorizeBeforeMutation()
        {
            snapshot.RequireProfileTargetAuthorization?.Invoke(new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
            if (snapshot.RequireProfileCandidateAuthorization != null)
            {
                using var reader = new PositionedHandleReadStream(tempHandle);
                snapshot.RequireProfileCandidateAuthorization.Invoke(reader);
            }
            RootedInboundMutation.NotifyBeforeMutation("after-profile-reader-authorization");
            snapshot.ProfileMutationPolicy?.RequireDirectory(root.Identity.Canonical, parent.Identity.Canonical,
                string.Join("/", path.Segments.Take(path.Segments.Count - 1)), path.Canonical);
            snapshot.RequireProfileTargetAuthorization?.Invoke(new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
        }
    }

    /// <summary>
    /// Returns 1 when the no-replace rename succeeded, 0 when the target name was taken, and -1
    /// when the hook or the rename threw. Failures are attached to primary instead of thrown, so
    /// rollback can go on.
    /// </summary>
    private static int TryRename(int sourceDirectoryFd, string source, int targetDirectoryFd, string target,
        string relativePath, Exception primary, string operation)
    {
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("cleanup-rename");
            if (RenameNoReplace(sourceDirectoryFd, source, targetDirectoryFd, target, relativePath)) return 1;
            RootedInboundMutation.AttachCleanupFailure(primary, operation + " found occupied target name=" + target);
            return 0;
        }
        catch (Exception cleanupFailure)
        {
            RootedInboundMutation.AttachCleanupFailure(primary, $"{operation} failed name={source}: {cleanupFailure.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Uses plain renameat, which replaces an existing target. It returns 1 on success or -1 on any
    /// failure and never returns 0.
    /// </summary>
    private static int TryReplace(int sourceDirectoryFd, string source, int targetDirectoryFd, string target,
        string relativePath, Exception primary, string operation)
    {
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("cleanup-restore-replace");
            if (renameat(sourceDirectoryFd, source, targetDirectoryFd, target) == 0) return 1;
            var errno = Marshal.GetLastWin32Error();
            RootedInboundMutation.AttachCleanupFailure(primary, $"{operation} failed errno={errno} name={source}");
        }
        catch (Exception cleanupFailure)
        {
            RootedInboundMutation.AttachCleanupFailure(primary, $"{operation} failed name={source}: {cleanupFailure.Message}");
        }
        return -1;
    }

    /// <summary>
    /// Returns true when the name was removed or was already absent. A hook exception or any other
    /// errno is attached to primary, and the method returns false.
    /// </summary>
    private static bool TryUnlink(int directoryFd, string name, Exception primary, string operation)
    {
        try { RootedInboundMutation.NotifyBeforeMutation("cleanup-unlink"); }
        catch (Exception cleanupFailure)
        {
            RootedInboundMutation.AttachCleanupFailure(primary, $"{operation} injection failed name={name}: {cleanupFailure.Message}");
            return false;
        }
        if (unlinkat(directoryFd, name, 0) == 0) return true;
        var errno = Marshal.GetLastWin32Error();
        if (errno == ErrorNotFound) return true;
        RootedInboundMutation.AttachCleanupFailure(primary, $"{operation} failed errno={errno} name={name}");
        return false;
    }

    /// <summary>
    /// Opens the root by starting at "/" and opening one component at a time with no-follow and
    /// directory flags, so a symlink or non-directory anywhere in the root path makes the open
    /// fail. The previous handle is closed only after the next one is wrapped, and a non-blank
    /// expectedIdentity must equal the final identity.
    /// </summary>
    private static UnixDirectoryHandle OpenRoot(string folderRoot, string relativePath, string? expectedIdentity = null)
    {
        // GetFullPath resolves relative input against the current directory; the result must be
        // fully qualified and start with '/'.
        var fullRoot = NormalizeUnixRootPath(Path.GetFullPath(folderRoot));
        if (!Path.IsPathFullyQualified(fullRoot) || !fullRoot.StartsWith('/'))
            throw new UnsafeInboundMutationPathException(relativePath);
        var root = open("/", UnixReadOnly | NoFollow | Directory, 0);
        if (root < 0) throw NativeFailure(relativePath);
        var current = new UnixDirectoryHandle(root);
        try
        {
            // For /srv/data/sync the walk opens srv, then data, then sync. Empty entries from
            // repeated slashes are skipped.
            foreach (var segment in fullRoot.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var next = openat(current.Fd, segment, UnixReadOnly | NoFollow | Directory, 0);
                if (next < 0) throw NativeFailure(relativePath);
                var nextHandle = new UnixDirectoryHandle(next);
                current.Dispose();
                current = nextHandle;
            }
            if (!string.IsNullOrWhiteSpace(expectedIdentity)
                && !string.Equals(current.Identity.Canonical, expectedIdentity, StringComparison.Ordinal))
                throw new UnsafeInboundMutationPathException(relativePath);
            return current;
        }
        catch { current.Dispose(); throw; }
    }

    /// <summary>
    /// Walks components below root and returns an open handle on the last one, or null when a
    /// component is missing and createMissing is false. The root is duplicated first, so disposing
    /// the result never closes the caller's root handle.
    /// </summary>
    private static UnixDirectoryHandle? WalkDirectories(
        UnixDirectoryHandle root,
        IEnumerable<string> components,
        bool createMissing,
        string relativePath,
        InboundProfileMutationPolicy? profilePolicy = null)
    {
        var current = new UnixDirectoryHandle(dup(root.Fd));
        if (current.Fd < 0) { current.Dispose(); throw NativeFailure(relativePath); }
        var openedRelative = "";
        // The policy sees the root with an empty relative path, then each opened directory with
        // the path opened so far: for components a and b it gets "", then "a", then "a/b".
        AuthorizeOpenedDirectory(root, current, openedRelative, relativePath, profilePolicy);
        foreach (var component in components)
        {
            var fd = openat(current.Fd, component, UnixReadOnly | NoFollow | Directory, 0);
            // Only a not-found errno leads to creation. Other errors, including a component that
            // is a symlink or a file, fall through to the throw below.
            if (fd < 0 && Marshal.GetLastWin32Error() == ErrorNotFound)
            {
                if (!createMissing) { current.Dispose(); return null; }
                RootedInboundMutation.NotifyBeforeMutation("create-directory");
                AuthorizeOpenedDirectory(root, current, openedRelative, relativePath, profilePolicy);
                // A mkdirat that fails with the exists errno is accepted, since another process
                // may have created the directory between the open and the mkdirat. The directory
                // is then opened again with the same flags.
                if (mkdirat(current.Fd, component, OwnerDirectory) != 0 && Marshal.GetLastWin32Error() != ErrorAlreadyExists)
                { current.Dispose(); throw NativeFailure(relativePath); }
                fd = openat(current.Fd, component, UnixReadOnly | NoFollow | Directory, 0);
            }
            if (fd < 0) { current.Dispose(); throw NativeFailure(relativePath); }
            // Each opened directory must share the root's device and mount id, which stops the
            // walk from crossing onto another mount.
            if (!string.Equals(GetIdentity(fd).MountDomain, root.Identity.MountDomain, StringComparison.Ordinal))
            { close(fd); current.Dispose(); throw new UnsafeInboundMutationPathException(relativePath); }
            current.Dispose();
            current = new UnixDirectoryHandle(fd);
            openedRelative = openedRelative.Length == 0 ? component : openedRelative + "/" + component;
            AuthorizeOpenedDirectory(root, current, openedRelative, relativePath, profilePolicy);
        }
        return current;
    }

    /// <summary>
    /// Hashes whatever the name points at now. A failed open is treated as a local change, not as a
    /// native error.
    /// </summary>
    private static async Task<string> HashAtAsync(int parentFd, string leaf, string relativePath, CancellationToken cancellationToken)
    {
        var fd = openat(parentFd, leaf, UnixReadOnly | NoFollow, 0);
        if (fd < 0) throw new LocalFileChangedDuringDownloadException(relativePath);
        await using var stream = new FileStream(new SafeFileHandle(fd, true), FileAccess.Read, 81920, false);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The duplicate shares its file offset with the source descriptor, so seeking to 0 here also
    /// moves the source's offset. The stream closes only the duplicate.
    /// </summary>
    private static async Task<string> HashHandleAsync(SafeFileHandle source, CancellationToken cancellationToken)
    {
        var fd = dup(source.DangerousGetHandle().ToInt32());
        if (fd < 0) throw NativeFailure(string.Empty);
        await using var stream = new FileStream(new SafeFileHandle(fd, true), FileAccess.Read, 81920, false);
        stream.Position = 0;
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Copies through a duplicate of the target descriptor, writing from its current offset and
    /// hashing each chunk as it goes. Flush(flushToDisk: true) asks the OS to write the data to
    /// storage before the hash is returned.
    /// </summary>
    private static async Task<string> CopyIntoHandleAsync(string stagedPath, SafeFileHandle target, CancellationToken cancellationToken)
    {
        var fd = dup(target.DangerousGetHandle().ToInt32());
        if (fd < 0) throw NativeFailure(string.Empty);
        await using var output = new FileStream(new SafeFileHandle(fd, true), FileAccess.Write, 81920, false);
        await using var input = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            hash.AppendData(buffer.AsSpan(0, read));
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        await output.FlushAsync(cancellationToken);
        output.Flush(flushToDisk: true);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Fails unless the leaf now opens to the same device and inode as the candidate handle and its
    /// bytes hash to expectedHash. ObjectIdentity is what gets compared, so the mount-id field is
    /// left out.
    /// </summary>
    private static async Task VerifyInstalledCandidateAsync(
        int parentFd,
        string leaf,
        SafeFileHandle candidate,
        string expectedHash,
        string relativePath,
        CancellationToken cancellationToken)
    {
        var candidateIdentity = GetIdentity(candidate.DangerousGetHandle().ToInt32());
        var fd = openat(parentFd, leaf, UnixReadOnly | NoFollow, 0);
        if (fd < 0) throw new UnsafeInboundMutationPathException(relativePath);
        using var installed = new SafeFileHandle(fd, ownsHandle: true);
        var installedIdentity = GetIdentity(fd);
        var installedHash = await HashHandleAsync(installed, cancellationToken);
        if (!string.Equals(candidateIdentity.ObjectIdentity, installedIdentity.ObjectIdentity, StringComparison.Ordinal)
            || !string.Equals(installedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new UnsafeInboundMutationPathException(relativePath);
    }

    /// <summary>
    /// Re-resolves the root and parent from the path alone and compares them with identities held
    /// from earlier. This catches a root or parent directory that was renamed or replaced while the
    /// handles stayed open.
    /// </summary>
    private static void VerifyPathStillMaps(string folderRoot, RelativeInboundPath path,
        UnixFileIdentity retainedIdentity, UnixFileIdentity retainedParentIdentity)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        if (!string.Equals(root.Identity.Canonical, retainedIdentity.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), createMissing: false, path.Canonical);
        if (parent is null || !string.Equals(parent.Identity.Canonical, retainedParentIdentity.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
    }
    private static void VerifyDirectoryPathStillMaps(string folderRoot, RelativeInboundPath path,
        UnixFileIdentity retainedRootIdentity, UnixFileIdentity retainedDirectoryIdentity)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var directory = WalkDirectories(root, path.Segments, createMissing: false, path.Canonical);
        if (directory is null || !string.Equals(root.Identity.Canonical, retainedRootIdentity.Canonical, StringComparison.Ordinal) || !string.Equals(directory.Identity.Canonical, retainedDirectoryIdentity.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
    }

    /// <summary>
    /// Returns true on success and false only for the exists errno. On Linux, errno 22 or 38 is
    /// reported as renameat2 being unavailable, and other errnos are classified the same way as in
    /// NativeFailure.
    /// </summary>
    private static bool RenameNoReplace(int sourceDirectoryFd, string source, int targetDirectoryFd, string target, string relativePath)
    {
        var rc = OperatingSystem.IsMacOS()
            ? renameatx_np(sourceDirectoryFd, source, targetDirectoryFd, target, MacRenameExclusive)
            : renameat2(sourceDirectoryFd, source, targetDirectoryFd, target, LinuxRenameNoReplace);
        if (rc == 0) return true;
        var errno = Marshal.GetLastWin32Error();
        if (errno == ErrorAlreadyExists) return false;
        if (!OperatingSystem.IsMacOS() && errno is 22 or 38) throw new PlatformNotSupportedException("renameat2(RENAME_NOREPLACE) is unavailable.");
        var ordinary = ClassifyOrdinaryIoErrno(errno);
        Exception failure = ordinary is null
            ? new UnsafeInboundMutationPathException(relativePath, new Win32Exception(errno))
            : new InboundMutationIOException(relativePath, ordinary, new Win32Exception(errno));
        throw failure;
    }

    /// <summary>
    /// On macOS, /var, /tmp and /etc are symlinks into /private, and OpenRoot refuses symlinks, so
    /// those prefixes are rewritten: /tmp/x becomes /private/tmp/x, while /tmpx stays as it is.
    /// Other platforms get the path unchanged.
    /// </summary>
    private static string NormalizeUnixRootPath(string fullRoot)
    {
        if (!OperatingSystem.IsMacOS()) return fullRoot;
        foreach (var alias in new[] { "/var", "/tmp", "/etc" })
            if (string.Equals(fullRoot, alias, StringComparison.Ordinal) || fullRoot.StartsWith(alias + "/", StringComparison.Ordinal))
                return "/private" + fullRoot;
        return fullRoot;
    }

    /// <summary>
    /// Must run straight after the failing call, before anything else can change errno. A
    /// classified errno gives InboundMutationIOException, and any other errno gives
    /// UnsafeInboundMutationPathException.
    /// </summary>
    private static Exception NativeFailure(string relativePath)
    {
        var errno = Marshal.GetLastWin32Error();
        var ordinary = ClassifyOrdinaryIoErrno(errno);
        return ordinary is null
            ? new UnsafeInboundMutationPathException(relativePath, new Win32Exception(errno))
            : new InboundMutationIOException(relativePath, ordinary, new Win32Exception(errno));
    }
    /// <summary>
    /// Maps ordinary permission and resource errnos to short tags and returns null for all others.
    /// </summary>
    private static string? ClassifyOrdinaryIoErrno(int errno) => errno switch
    {
        ErrorPermissionDenied or ErrorOperationNotPermitted => "permission-denied",
        ErrorReadOnlyFileSystem => "read-only-filesystem",
        ErrorNoSpaceLeftOnDevice => "disk-full",
        _ when errno == (OperatingSystem.IsMacOS() ? ErrorDiskQuotaExceededMac : ErrorDiskQuotaExceededLinux) => "disk-quota-exceeded",
        ErrorTooManyOpenFilesInProcess or ErrorTooManyOpenFilesInSystem => "too-many-open-files",
        ErrorInputOutput => "io-error",
        ErrorOutOfMemory => "out-of-memory",
        _ => null,
    };

    /// <summary>
    /// Any platform that is not Linux gets the macOS flag value. On Linux, NoFollow and Directory
    /// also depend on the process architecture.
    /// </summary>
    private static int Create => !OperatingSystem.IsLinux() ? MacCreate : LinuxCreate;
    private static int Exclusive => !OperatingSystem.IsLinux() ? MacExclusive : LinuxExclusive;
    private static int NoFollow => !OperatingSystem.IsLinux() ? MacNoFollow : LinuxCommonFlagLayout ? LinuxNoFollowCommon : LinuxNoFollowArmPowerPc;
    private static int Directory => !OperatingSystem.IsLinux() ? MacDirectory : LinuxCommonFlagLayout ? LinuxDirectoryCommon : LinuxDirectoryArmPowerPc;
    private static int ErrorAlreadyExists => !OperatingSystem.IsLinux() ? ErrorAlreadyExistsMac : ErrorAlreadyExistsLinux;

    /// <summary>
    /// Reads the device and inode with fstat into a 512-byte native buffer. On Linux the buffer is
    /// reused for statx with an empty path and AT_EMPTY_PATH, so statx describes fd itself, and the
    /// mount id is read from the result; a statx failure throws. On macOS the mount id is the
    /// device number.
    /// </summary>
    private static UnixFileIdentity GetIdentity(int fd)
    {
        var stat = Marshal.AllocHGlobal(512);
        try
        {
            if (fstat(fd, stat) != 0) throw NativeFailure(string.Empty);
            // Linux stat.st_dev is an 8-byte dev_t, and
            // mixing an 8-byte read with 4-byte reads shifts st_ino by four
            // bytes, corrupting identity.
            var device = OperatingSystem.IsMacOS()
                ? (ulong)(uint)Marshal.ReadInt32(stat, 0)
                : (ulong)Marshal.ReadInt64(stat, 0);
            var inode = (ulong)Marshal.ReadInt64(stat, 8);
            ulong mountId = device;
            if (OperatingSystem.IsLinux())
            {
                // The first 256 bytes are zeroed before statx writes into the same buffer.
                Marshal.Copy(new byte[256], 0, stat, 256);
                if (statx(fd, string.Empty, AtEmptyPath, StatxMountId, stat) != 0) throw new PlatformNotSupportedException("statx(STATX_MNT_ID) is required for rooted inbound mutation.");
                mountId = (ulong)Marshal.ReadInt64(stat, 144);
            }
            return new UnixFileIdentity(device, inode, mountId);
        }
        finally { Marshal.FreeHGlobal(stat); }
    }
    /// <summary>
    /// Owns one directory descriptor and captures its identity at construction. Dispose closes the
    /// descriptor when it is non-negative.
    /// </summary>
    private sealed class UnixDirectoryHandle : IDisposable
    {
        public UnixDirectoryHandle(int fd) { Fd = fd; Identity = GetIdentity(fd); }
        public int Fd { get; }
        public UnixFileIdentity Identity { get; }
        public void Dispose() { if (Fd >= 0) close(Fd); }
    }
    /// <summary>
    /// Each field is written as 16 uppercase hex digits: device 0x803 and inode 0x2A give
    /// ObjectIdentity 0000000000000803:000000000000002A, and Canonical appends the mount id as a
    /// third field. MountDomain pairs the device with the mount id for the same-mount check in
    /// WalkDirectories.
    /// </summary>
    private sealed record UnixFileIdentity(ulong Device, ulong Inode, ulong MountId)
    {
        public string ObjectIdentity => $"{Device:X16}:{Inode:X16}";
        public string MountDomain => $"{Device:X16}:{MountId:X16}";
        public string Canonical => $"{ObjectIdentity}:{MountId:X16}";
    }

    /// <summary>
    /// Runs the optional policy on a just-opened directory and disposes current if the policy
    /// throws, so WalkDirectories keeps no descriptor open when authorization fails.
    /// </summary>
    private static void AuthorizeOpenedDirectory(
        UnixDirectoryHandle root,
        UnixDirectoryHandle current,
        string openedRelative,
        string relativePath,
        InboundProfileMutationPolicy? profilePolicy)
    {
        try
        {
            profilePolicy?.RequireDirectory(
                root.Identity.Canonical, current.Identity.Canonical, openedRelative, relativePath);
        }
        catch
        {
            current.Dispose();
            throw;
        }
    }
}
