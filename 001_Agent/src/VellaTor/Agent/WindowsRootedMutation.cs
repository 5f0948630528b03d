/*
 * Performs file and directory changes inside a local folder on Windows by opening each path
 * component relative to an already-open parent handle and rejecting reparse points, so a link
 * cannot redirect an operation out of the folder. OpenRoot walks from the drive root down to the
 * folder root and checks the final path and an optional identity. WalkDirectories then descends
 * to, or creates, the target's parent, and OpenRelative opens each single component through
 * NtCreateFile. Deletes and renames act on the opened handle rather than on a path string, and
 * volume-plus-file-index identity strings are compared between steps to detect a swapped file or
 * directory. CommitFileAsync builds a verified temporary candidate beside the target, optionally
 * moves the existing target into a recovery directory, and renames the candidate into place,
 * rolling back with bounded retries on failure.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Agent;

/// <summary>Windows ancestor-first no-follow inbound mutation.</summary>
internal static class WindowsRootedMutation
{
    /// <summary>
    /// Access rights passed to NtCreateFile and CreateFile. Generic rights are combined with the
    /// specific file and directory rights below to form each open's desired access.
    /// </summary>
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, Delete = 0x00010000, Synchronize = 0x00100000;
    private const uint FileReadAttributes = 0x00000080;
    private const uint FileListDirectory = 0x00000001, FileAddFile = 0x00000002, FileAddSubdirectory = 0x00000004, FileTraverse = 0x00000020, FileDeleteChild = 0x00000040;
    private const uint FileShareRead = 0x00000001, FileShareWrite = 0x00000002, FileShareDelete = 0x00000004;
    /// <summary>
    /// Create dispositions for NtCreateFile: FileOpen fails when the name is absent, FileCreate
    /// fails when it already exists, and FileOpenIf opens an existing entry or creates a new one.
    /// </summary>
    private const uint FileOpen = 1, FileCreate = 2, FileOpenIf = 3;
    /// <summary>
    /// FileDirectoryFile and FileNonDirectoryFile make the open fail when the entry is the other
    /// kind, so a directory can never be used where a file is expected, or the reverse.
    /// </summary>
    private const uint FileDirectoryFile = 0x00000001, FileSynchronousIoNonAlert = 0x20, FileNonDirectoryFile = 0x40;
    /// <summary>
    /// Added to every relative open, so the handle refers to a reparse point itself rather than to
    /// its target. This lets OpenRelative inspect the attributes and refuse it.
    /// </summary>
    private const uint FileOpenReparsePoint = 0x00200000;
    /// <summary>
    /// ObjDontReparse makes name parsing stop with a reparse status instead of following a reparse
    /// point, and ObjCaseInsensitive matches names case-insensitively.
    /// </summary>
    private const uint ObjCaseInsensitive = 0x40, ObjDontReparse = 0x1000;
    private const uint FileAttributeNormal = 0x80, FileAttributeDirectory = 0x10, FileAttributeReparsePoint = 0x400;
    /// <summary>
    /// Used only when opening the drive root with CreateFile. Backup semantics are needed to get a
    /// handle to a directory, and open-reparse-point keeps that root from being followed.
    /// </summary>
    private const uint OpenExisting = 3, FileFlagBackupSemantics = 0x02000000, FileFlagOpenReparsePoint = 0x00200000;
    /// <summary>
    /// Information classes for NtSetInformationFile: one renames the file behind a handle, the
    /// other marks it for deletion.
    /// </summary>
    private const int FileRenameInformation = 10, FileDispositionInformation = 13;
    /// <summary>
    /// NTSTATUS values. Either not-found status makes OpenRelative report missing, and the reparse
    /// status becomes an UnsafeInboundMutationPathException.
    /// </summary>
    private const int StatusObjectNameNotFound = unchecked((int)0xC0000034), StatusObjectPathNotFound = unchecked((int)0xC000003A), StatusReparsePointEncountered = unchecked((int)0xC000050B);
    /// <summary>
    /// Win32 codes that RtlNtStatusToDosError yields when a rename target already exists.
    /// RenameHandle turns both into a false return instead of an exception.
    /// </summary>
    private const int ErrorFileExists = 80, ErrorAlreadyExists = 183;
    /// <summary>
    /// Read-only traversal rights with no add rights. Used for intermediate components and for
    /// operations that only inspect or open existing entries.
    /// </summary>
    private const uint RootAnchorDirectoryAccess = FileListDirectory | FileTraverse | FileReadAttributes | Synchronize;
    /// <summary>
    /// Adds add-file and add-subdirectory rights, so the directory handle can serve as the parent
    /// for creates and as a rename destination. Delete-child is not part of this mask.
    /// </summary>
    private const uint MutatingDirectoryAccess = FileListDirectory | FileAddFile | FileAddSubdirectory | FileTraverse | FileReadAttributes | Synchronize;
    /// <summary>
    /// Test-only views of the access masks, letting tests assert which rights each directory open
    /// requests.
    /// </summary>
    internal static uint RootAnchorDirectoryAccessForTesting => RootAnchorDirectoryAccess;
    internal static uint MutatingDirectoryAccessForTesting => MutatingDirectoryAccess;
    internal static uint FileAddFileAccessForTesting => FileAddFile;
    internal static uint FileDeleteChildAccessForTesting => FileDeleteChild;

    /// <summary>
    /// Used only for the drive root. Every deeper component is opened with NtCreateFile relative to
    /// its parent.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    /// <summary>
    /// NtCreateFile takes the parent handle in ObjectAttributes.RootDirectory and returns an
    /// NTSTATUS, where a negative value means failure.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtCreateFile(out IntPtr fileHandle, uint desiredAccess, ref ObjectAttributes objectAttributes, out IoStatusBlock ioStatusBlock, IntPtr allocationSize, uint fileAttributes, uint shareAccess, uint createDisposition, uint createOptions, IntPtr eaBuffer, uint eaLength);
    [DllImport("ntdll.dll")] private static extern uint RtlNtStatusToDosError(int status);
    /// <summary>
    /// Used both to set the delete disposition and to rename on a handle that is already open.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtSetInformationFile(SafeFileHandle fileHandle, out IoStatusBlock ioStatusBlock, IntPtr fileInformation, uint length, int fileInformationClass);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle fileHandle, out ByHandleFileInformation fileInformation);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle fileHandle, StringBuilder filePath, uint filePathLength, uint flags);
    /// <summary>
    /// Creates a second handle to the same file object. Disposing it leaves the original open.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool DuplicateHandle(IntPtr sourceProcessHandle, IntPtr sourceHandle, IntPtr targetProcessHandle, out SafeFileHandle targetHandle, uint desiredAccess, bool inheritHandle, uint options);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Opens the folder root with read-only access and returns its identity string. The relative
    /// path is used only in exception messages.
    /// </summary>
    public static string CaptureRootIdentity(string folderRoot, string relativePath) { using var root=OpenRoot(folderRoot,relativePath,null,RootAnchorDirectoryAccess); return GetIdentity(root.Handle); }
    /// <summary>
    /// Returns the root and parent identities for a path without creating anything. A missing
    /// parent throws. For a single-segment path no components are walked, so the parent is a
    /// duplicate of the root.
    /// </summary>
    public static RootedPathIdentity CapturePathIdentity(string folderRoot, RelativeInboundPath path, string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity, RootAnchorDirectoryAccess);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical, null, RootAnchorDirectoryAccess)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        return new(GetIdentity(root.Handle), GetIdentity(parent.Handle));
    }
    /// <summary>
    /// Exposes GetIdentity so callers holding an open handle can compare it with an identity
    /// captured by path.
    /// </summary>
    internal static string OpenFileIdentity(SafeFileHandle handle) => GetIdentity(handle);
    /// <summary>
    /// Returns the identity of the leaf file. The root must match expectedRootIdentity, and a
    /// missing parent or file throws because OpenRelative returns null in that case.
    /// </summary>
    internal static string CaptureFileIdentity(string folderRoot, RelativeInboundPath path, string expectedRootIdentity)
    {
        using var root=OpenRoot(folderRoot,path.Canonical,expectedRootIdentity,RootAnchorDirectoryAccess); using var parent=WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),false,path.Canonical,null,RootAnchorDirectoryAccess)??throw new UnsafeInboundMutationPathException(path.Canonical);
        var h=OpenRelative(parent,path.Leaf,FileReadAttributes|Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead|FileShareWrite|FileShareDelete,false,out var missing)??throw new UnsafeInboundMutationPathException(path.Canonical);
        // Only read-attributes access is held, and the handle is closed as soon as the identity
        // has been read.
        try{return GetIdentity(h);}finally{h.Dispose();}
    }
    /// <summary>
    /// Returns null when the parent directory or the file does not exist. Throws when a non-blank
    /// expectedParentIdentity differs from the parent actually reached.
    /// </summary>
    public static FileStream? OpenExistingFile(string folderRoot, RelativeInboundPath path, string expectedRootIdentity, string? expectedParentIdentity = null)
    {
        using var root=OpenRoot(folderRoot,path.Canonical,expectedRootIdentity,RootAnchorDirectoryAccess); using var parent=WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),false,path.Canonical,null,RootAnchorDirectoryAccess);if(parent==null)return null; if(!string.IsNullOrWhiteSpace(expectedParentIdentity)&&!string.Equals(GetIdentity(parent.Handle),expectedParentIdentity,StringComparison.Ordinal))throw new UnsafeInboundMutationPathException(path.Canonical);
        var h=OpenRelative(parent,path.Leaf,GenericRead|FileReadAttributes|Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead|FileShareWrite|FileShareDelete,false,out var missing);
        // When missing is false the handle is non-null, and the FileStream takes ownership of it,
        // so disposing the stream closes the file.
        return missing ? null : new FileStream(h!, FileAccess.Read, 81920, false);
    }
    /// <summary>
    /// Opens the leaf for read/write, creating it if absent, inside a parent that must already
    /// exist. A share mode of zero keeps every other open out while the stream is held.
    /// </summary>
    public static FileStream OpenPartialFile(string folderRoot, RelativeInboundPath path)
    {
        using var root=OpenRoot(folderRoot,path.Canonical); using var parent=WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),false,path.Canonical)??throw new UnsafeInboundMutationPathException(path.Canonical);
        var h=OpenRelative(parent,path.Leaf,GenericRead|GenericWrite|FileReadAttributes|Synchronize,FileOpenIf,FileNonDirectoryFile,0,false,out var missing)??throw new UnsafeInboundMutationPathException(path.Canonical);
        // Any rejection disposes the handle before rethrowing. On success ownership passes to the
        // returned FileStream.
        try{if(missing||h.IsInvalid||IsReparsePoint(h))throw new UnsafeInboundMutationPathException(path.Canonical);return new FileStream(h,FileAccess.ReadWrite,81920,false);}catch{h.Dispose();throw;}
    }
    /// <summary>
    /// Deletes a file through a handle. A missing parent or file is a no-op, and
    /// unlinkFinalFileReparsePoint lets a leaf that is itself a reparse point be opened and removed
    /// as a link instead of refused.
    /// </summary>
    public static void DeleteStagedFile(string folderRoot, RelativeInboundPath path, string? expectedRootIdentity = null)
    {
        using var root=OpenRoot(folderRoot,path.Canonical,expectedRootIdentity); using var parent=WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),false,path.Canonical);if(parent==null)return;
        SafeFileHandle? h=null;
        try
        {
            h=OpenRelative(parent,path.Leaf,FileReadAttributes|Delete|Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead|FileShareWrite|FileShareDelete,false,out var missing, unlinkFinalFileReparsePoint:true);if(missing||h==null)return;
            RootedInboundMutation.NotifyBeforeMutation("delete-staged-file");
            // Writes 1 (delete = true) into the one-byte disposition buffer. The file is removed
            // when the last handle closes, which here is h.Dispose in the finally block.
            var buffer=Marshal.AllocHGlobal(1);try{Marshal.WriteByte(buffer,1);var status=NtSetInformationFile(h,out _,buffer,1,FileDispositionInformation);if(status<0)throw new UnsafeInboundMutationPathException(path.Canonical,new Win32Exception((int)RtlNtStatusToDosError(status)));}finally{Marshal.FreeHGlobal(buffer);}
        }
        finally{h?.Dispose();}
    }
        /// <summary>
        /// Deletes a directory through a handle opened with FileDirectoryFile. A missing parent or
        /// leaf is a no-op. If the directory still has entries, setting the disposition returns an
        /// error status, which OpenRelativeFailure converts into an exception.
        /// </summary>
        public static void DeleteEmptyDirectory(string folderRoot, RelativeInboundPath path, string? expectedRootIdentity = null)
        {
            using var root = OpenRoot(folderRoot,path.Canonical,expectedRootIdentity);
            using var parent = WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),false,path.Canonical);if(parent==null)return;
            using var handle = OpenRelative(parent,path.Leaf,FileReadAttributes | Delete | Synchronize,FileOpen,FileDirectoryFile,FileShareRead | FileShareWrite | FileShareDelete,true,out var missing);
            if(missing||handle==null)return;
            RootedInboundMutation.NotifyBeforeMutation("delete-empty-directory");
            var buffer=Marshal.AllocHGlobal(1);
            try{Marshal.WriteByte(buffer,1);var status=NtSetInformationFile(handle,out _,buffer,1,FileDispositionInformation);if(status<0)throw OpenRelativeFailure(status,path.Canonical);}
            finally{Marshal.FreeHGlobal(buffer);}
        }
    /// <summary>
    /// Renames a file into another directory under the same root without replacing anything.
    /// Returns false when the source parent, the source file or a free target name is missing. A
    /// missing target parent throws.
    /// </summary>
    public static bool MoveFileNoReplace(string folderRoot, RelativeInboundPath source, RelativeInboundPath target, string? expectedRootIdentity = null, InboundProfileMutationPolicy? profilePolicy = null)
    {
        using var root=OpenRoot(folderRoot,source.Canonical,expectedRootIdentity,MutatingDirectoryAccess); using var sourceParent=WalkDirectories(root,source.Segments.Take(source.Segments.Count-1),false,source.Canonical,profilePolicy,MutatingDirectoryAccess);if(sourceParent==null)return false;
        using var targetParent=WalkDirectories(root,target.Segments.Take(target.Segments.Count-1),false,target.Canonical,profilePolicy,MutatingDirectoryAccess)??throw new UnsafeInboundMutationPathException(target.Canonical);
        var profileMode=profilePolicy!=null;
        // In profile mode GenericRead is added, so the policy can read the candidate's content
        // through the same handle that will later be renamed.
        var h=OpenRelative(
            sourceParent,
            source.Leaf,
            FileReadAttributes | Delete | Synchronize | (profileMode ? GenericRead : 0),
            FileOpen,
            FileNonDirectoryFile,
            FileShareRead | FileShareWrite | FileShareDelete,
            false,
            out var missing);
        try
        {
            if(missing||h==null)return false;
            RootedInboundMutation.NotifyBeforeMutation("quarantine-move");
            if (profilePolicy != null)
            {
                // Both the source and target parent directories are checked against the profile
                // policy before any content is read.
                profilePolicy.RequireDirectory(GetIdentity(root.Handle),GetIdentity(sourceParent.Handle),string.Join("/",source.Segments.Take(source.Segments.Count-1)),source.Canonical);profilePolicy.RequireDirectory(GetIdentity(root.Handle),GetIdentity(targetParent.Handle),string.Join("/",target.Segments.Take(target.Segments.Count-1)),target.Canonical);
                // The policy reads the bytes through the held handle, not through a path, so what
                // it inspects is the file that will be moved.
                using var profileInput=new PositionedHandleReadStream(h);
                profilePolicy.RequireCandidate(profileInput);
                RootedInboundMutation.NotifyBeforeMutation("after-profile-reader-authorization");
                // Reopens the source from scratch by path and compares it with the held handle. If
                // the name now maps to a different file, the move is refused.
                if(OpenFileIdentity(h)!=CaptureFileIdentity(folderRoot,source,GetIdentity(root.Handle)))throw new UnsafeInboundMutationPathException(source.Canonical);
                // Repeats the directory checks after the content read, so both parents are
                // validated on each side of that read.
                profilePolicy.RequireDirectory(GetIdentity(root.Handle),GetIdentity(sourceParent.Handle),string.Join("/",source.Segments.Take(source.Segments.Count-1)),source.Canonical);profilePolicy.RequireDirectory(GetIdentity(root.Handle),GetIdentity(targetParent.Handle),string.Join("/",target.Segments.Take(target.Segments.Count-1)),target.Canonical);
            }
            // False here means the target name was already taken, because RenameHandle is called
            // without replace.
            return RenameHandle(h,targetParent,target.Leaf);
        }
        finally{h?.Dispose();}
    }
        /// <summary>
        /// Creates each missing directory component, then reopens the whole route from a fresh root
        /// and requires it to reach the same directory identity.
        /// </summary>
        public static void EnsureDirectory(string folderRoot, RelativeInboundPath path, InboundProfileMutationPolicy? profilePolicy = null)
        {
            using var root=OpenRoot(folderRoot,path.Canonical,null,MutatingDirectoryAccess);
            using var directory = WalkDirectories(root,path.Segments,true,path.Canonical,profilePolicy,MutatingDirectoryAccess)??throw new UnsafeInboundMutationPathException(path.Canonical);
            VerifyDirectoryPathStillMaps(folderRoot,path,root.Handle,directory.Handle);
        }
    /// <summary>
    /// True only when every component opens as a non-reparse directory. The first missing component
    /// makes WalkDirectories return null, and therefore false.
    /// </summary>
    public static bool DirectoryExists(string folderRoot, RelativeInboundPath path)
    {
        using var root=OpenRoot(folderRoot,path.Canonical,null,MutatingDirectoryAccess); using var directory=WalkDirectories(root,path.Segments,false,path.Canonical); return directory!=null;
    }

    /// <summary>
    /// Installs a staged file at path. The root must match snapshot.RootIdentity. Callbacks report
    /// the temporary candidate path, the preservation pair and the moment the target is installed.
    /// Returns the content hash plus, when an existing file was replaced, its preserved path and
    /// the recovery owner identities.
    /// </summary>
    public static async Task<RootedCommitOutcome> CommitFileAsync(string folderRoot, RelativeInboundPath path, string stagedPath, DownloadTargetSnapshot snapshot, CancellationToken cancellationToken, string? expectedContentHash, Action<string>? nativeCandidateReady, Action<string, string>? nativePreservationReady, Action? nativeTargetInstalled)
    {
        using var root=OpenRoot(folderRoot,path.Canonical,snapshot.RootIdentity,MutatingDirectoryAccess);
        // Missing parent directories are created here, with each component checked by the profile
        // policy when one is set.
        using var parent=WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),true,path.Canonical,snapshot.ProfileMutationPolicy,MutatingDirectoryAccess)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        snapshot.RequireProfileTargetAuthorization?.Invoke(new(GetIdentity(root.Handle),GetIdentity(parent.Handle)));
        // Both levels of the recovery directory are opened or created under the root before any
        // file work, so a failure to create them stops the commit before anything changes.
        using var recoveryOwner = WalkDirectories(root,new[]{".vellator"},true,path.Canonical,snapshot.ProfileMutationPolicy,MutatingDirectoryAccess) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        using var recovery = WalkDirectories(root,new[]{".vellator","replaced"},true,path.Canonical,snapshot.ProfileMutationPolicy,MutatingDirectoryAccess) ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        // The candidate is created in the target's own parent, so installing it is a rename within
        // one directory.
        var tempName=$".vellator-inbound-{Guid.NewGuid():N}";
        // FileCreate fails if the name already exists. Sharing read and delete only keeps other
        // writers out while the copy runs.
        var temp=OpenRelative(parent,tempName,GenericRead|GenericWrite|Delete|FileReadAttributes|Synchronize,FileCreate,FileNonDirectoryFile,FileShareRead|FileShareDelete,false,out _)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        // The name of the preserved original in the recovery directory. The timestamp and a new
        // GUID keep repeated commits of the same leaf from colliding.
        var backupName=$"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{RootedInboundMutation.SanitizeRecoveryLeaf(path.Leaf)}";
        // The name used to quarantine a failed candidate into the recovery directory during
        // rollback.
        var failedName=$"failed-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{RootedInboundMutation.SanitizeRecoveryLeaf(path.Leaf)}";
        // Rollback state: candidateAtTemp stays true until the candidate is renamed onto the
        // target. backupMoved is true while the original sits in recovery. publicationCommitted is
        // set just before a successful return, so the catch block undoes nothing after that point.
        var candidateAtTemp=true;
        var candidateAtTarget=false;
        var backupMoved=false;
        var publicationCommitted=false;
        SafeFileHandle? preservedTarget=null;
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("copy-candidate-file");
            // Re-runs every profile check in a fixed order: target authorization, a content check
            // read through the candidate handle, the parent directory policy, then target
            // authorization again. It is called before each rename step.
            void AuthorizeProfileMutation()
            {
                snapshot.RequireProfileTargetAuthorization?.Invoke(new(GetIdentity(root.Handle),GetIdentity(parent.Handle)));
                if(snapshot.RequireProfileCandidateAuthorization!=null)
                {
                    using var profileInput=new PositionedHandleReadStream(temp);
                    snapshot.RequireProfileCandidateAuthorization(profileInput);
                }
                RootedInboundMutation.NotifyBeforeMutation("after-profile-reader-authorization");
                snapshot.ProfileMutationPolicy?.RequireDirectory(GetIdentity(root.Handle),GetIdentity(parent.Handle),string.Join("/",path.Segments.Take(path.Segments.Count-1)),path.Canonical);
                snapshot.RequireProfileTargetAuthorization?.Invoke(new(GetIdentity(root.Handle),GetIdentity(parent.Handle)));
            }
            snapshot.RequireProfileTargetAuthorization?.Invoke(new(GetIdentity(root.Handle),GetIdentity(parent.Handle)));
            // The SHA-256 is computed over the bytes as they are read from the staged file, before
            // they are written into the candidate.
            var candidateHash=await CopyIntoHandleAsync(stagedPath,temp,cancellationToken);
            var sealingWriter=temp;
            // temp is cleared first because SealCandidateHandleAsync disposes the writer. If
            // sealing throws, temp stays null and cleanup removes the candidate by name instead of
            // through a closed handle.
            temp=null;temp=await SealCandidateHandleAsync(parent,tempName,sealingWriter,candidateHash,path.Canonical,cancellationToken);
            var committedHash=await HashHandleAsync(temp,cancellationToken);
            // Both hashes are uppercase hex from Convert.ToHexString, but an expected hash
            // supplied in lowercase still matches because the comparison ignores case.
            if(!string.Equals(candidateHash,committedHash,StringComparison.OrdinalIgnoreCase)||(!string.IsNullOrWhiteSpace(expectedContentHash)&&!string.Equals(candidateHash,expectedContentHash,StringComparison.OrdinalIgnoreCase)))throw new IOException($"Inbound candidate hash mismatch for {path.Canonical}.");
            RootedInboundMutation.NotifyBeforeMutation("after-candidate-verified");
            AuthorizeProfileMutation();
            // New-file branch: no existing target is expected, so nothing is preserved.
            if(!snapshot.Exists)
            {
                nativeCandidateReady?.Invoke(RootedInboundMutation.CandidatePath(folderRoot,path,tempName));
                RootedInboundMutation.NotifyBeforeMutation("install-new-file");
                AuthorizeProfileMutation();
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.RequireRestoreAuthorization?.Invoke();
                // The rename never replaces. If a file appeared at the target since the snapshot,
                // it returns false and the commit fails as a concurrent local change.
                if(!RenameHandle(temp,parent,path.Leaf))throw new LocalFileChangedDuringDownloadException(path.Canonical);candidateAtTemp=false;candidateAtTarget=true;nativeTargetInstalled?.Invoke();
                RootedInboundMutation.NotifyBeforeMutation("after-provisional-install");
                AuthorizeProfileMutation();
                // temp still refers to the renamed file. The check reopens the target name and
                // requires that same identity and the copied hash.
                await VerifyInstalledCandidateAsync(parent,path.Leaf,temp,candidateHash,path.Canonical,cancellationToken);
                // Also reopens the whole route from a new root, so a root or parent that was
                // swapped during the install is detected before success is reported.
                VerifyPathStillMaps(folderRoot,path,root.Handle,parent.Handle);
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.RequireRestoreAuthorization?.Invoke();
                publicationCommitted=true;
                return new(candidateHash,null,null);
            }
            // Opens the existing target with a share mode that excludes writers, so its content
            // cannot change while it is hashed and moved.
            preservedTarget=OpenRelative(parent,path.Leaf,GenericRead|Delete|FileReadAttributes|Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead|FileShareDelete,false,out var missing)
                ?? throw new LocalFileChangedDuringDownloadException(path.Canonical);if(missing)throw new LocalFileChangedDuringDownloadException(path.Canonical);
            // The existing file must still hash to the snapshot's content hash. Otherwise it was
            // modified locally after the snapshot, and nothing is replaced.
            if(!string.Equals(await HashHandleAsync(preservedTarget,cancellationToken),snapshot.ContentHash,StringComparison.OrdinalIgnoreCase))throw new LocalFileChangedDuringDownloadException(path.Canonical);
            nativeCandidateReady?.Invoke(RootedInboundMutation.CandidatePath(folderRoot,path,tempName));
            nativePreservationReady?.Invoke(Path.Combine(folderRoot,path.Canonical.Replace('/',Path.DirectorySeparatorChar)),RootedInboundMutation.PreservedPath(folderRoot,backupName));
            RootedInboundMutation.NotifyBeforeMutation("preserve-existing-file");
            AuthorizeProfileMutation();
            // Moves the original into the recovery directory through its handle. An access-denied
            // result is reported as InboundFileLockedException, and an occupied backup name as a
            // local change.
            if(!RenameHandle(preservedTarget,recovery,backupName,accessDeniedMeansLocked:true,relativePath:path.Canonical))throw new LocalFileChangedDuringDownloadException(path.Canonical);
            backupMoved=true;
            // The preserved file is hashed again through the same handle after the move, to
            // confirm it still holds the snapshot content.
            if(!string.Equals(await HashHandleAsync(preservedTarget,cancellationToken),snapshot.ContentHash,StringComparison.OrdinalIgnoreCase))throw new LocalFileChangedDuringDownloadException(path.Canonical);
            nativeCandidateReady?.Invoke(RootedInboundMutation.CandidatePath(folderRoot,path,tempName));
            RootedInboundMutation.NotifyBeforeMutation("install-replacement-file");
            AuthorizeProfileMutation();
            // The target name should now be free. A false result means something else claimed it
            // between the backup move and this rename.
            if(!RenameHandle(temp,parent,path.Leaf))throw new LocalFileChangedDuringDownloadException(path.Canonical);candidateAtTemp=false;candidateAtTarget=true;nativeTargetInstalled?.Invoke();
            RootedInboundMutation.NotifyBeforeMutation("after-provisional-install");
            AuthorizeProfileMutation();
            await VerifyInstalledCandidateAsync(parent,path.Leaf,temp,candidateHash,path.Canonical,cancellationToken);
            // The preserved original is checked once more after the install, so the recovery copy
            // still matches the snapshot at success.
            if(!string.Equals(await HashHandleAsync(preservedTarget,cancellationToken),snapshot.ContentHash,StringComparison.OrdinalIgnoreCase))throw new LocalFileChangedDuringDownloadException(path.Canonical);
            VerifyPathStillMaps(folderRoot,path,root.Handle,parent.Handle);
            publicationCommitted=true;
            // Success result with the preserved path and the identities of the root and the
            // recovery owner directory.
            return new(candidateHash,RootedInboundMutation.PreservedPath(folderRoot,backupName),new(GetIdentity(root.Handle),GetIdentity(recoveryOwner.Handle)));
        }
        catch(Exception primary)
        {
            // Rollback when an unverified candidate is visible at the target. Each pass tries to
            // quarantine it into recovery under failedName, and if that fails, to delete it
            // through its handle.
            if(!publicationCommitted && candidateAtTarget)
            {
                var rollbackAttempt=0;
                while(!publicationCommitted&&candidateAtTarget)
                {
                    if(temp!=null && (TryRenameHandle(temp,recovery,failedName,primary,"provisional candidate quarantine") == 1 || TryDeleteHandle(temp,primary,"provisional candidate delete")))candidateAtTarget=false;
                    // From the eighth failed pass on, if the original was preserved, the candidate
                    // handle is closed and the original is renamed back over the target with
                    // replace. Success clears both flags and records a blocked state on the
                    // primary exception.
                    if(candidateAtTarget) { var attempt=++rollbackAttempt; if(attempt>=8 && backupMoved && preservedTarget != null) { temp?.Dispose(); temp=null; if(TryReplaceHandle(preservedTarget,parent,path.Leaf,primary,"preserved target replace-restore")==1) { backupMoved=false; candidateAtTarget=false; RootedInboundMutation.AttachBlockedState(primary,$"provisional candidate cleanup exhausted; preserved target restored path={Core.Sync.LogValue.Escape(path.Canonical)}"); break; } }
                        // A false result from WaitForRollbackRetryAsync ends the retries. The
                        // candidate is left in place and the blocked state records that a retry is
                        // needed.
                        if(!await RootedInboundMutation.WaitForRollbackRetryAsync(primary,"provisional candidate cleanup",attempt))
                        {
                            RootedInboundMutation.AttachBlockedState(primary,$"unverified non-authoritative candidate remains visible path={Core.Sync.LogValue.Escape(path.Canonical)} failedName={Core.Sync.LogValue.Escape(failedName)}; retry required");
                            break;
                        }
                    }
                }
            }
            // Restores the original only after the target name no longer holds the candidate. A
            // result of 1 succeeds, 0 means the name is occupied and stops, and -1 waits and
            // retries until the retry helper gives up.
            var restorationAttempt=0;
            while(!publicationCommitted&&backupMoved&&!candidateAtTarget&&preservedTarget!=null)
            {var restored=TryRenameHandle(preservedTarget,parent,path.Leaf,primary,"preserved target restore");if(restored==1){backupMoved=false;break;}if(restored==0)break;var attempt=++restorationAttempt;if(!await RootedInboundMutation.WaitForRollbackRetryAsync(primary,"preserved target restore",attempt)){RootedInboundMutation.AttachBlockedState(primary,$"preserved target remains in recovery path={Core.Sync.LogValue.Escape(path.Canonical)} backupName={Core.Sync.LogValue.Escape(backupName)}");break;}}
            // Removes a candidate that was never published: through its handle when one is held,
            // otherwise by reopening tempName. The flag stays true if that deletion fails.
            if(!publicationCommitted && candidateAtTemp) candidateAtTemp=temp==null?!TryDeleteByName(parent,tempName,primary,"candidate cleanup"):!TryDeleteHandle(temp,primary,"candidate cleanup");
            // Rethrows the original exception, with any cleanup failures and blocked states
            // attached to it.
            throw;
        }
        finally{preservedTarget?.Dispose();temp?.Dispose();}
    }

    /// <summary>
    /// Opens the folder root one component at a time from the drive root. rootAccess applies only
    /// to the last component. If the folder is itself a drive root, there are no components and the
    /// drive-root handle with read-only rights is returned.
    /// </summary>
    private static WindowsDirectoryHandle OpenRoot(string folderRoot, string relativePath, string? expectedIdentity = null, uint rootAccess = MutatingDirectoryAccess)
    {
        var fullRoot=Path.GetFullPath(folderRoot);
        var driveRoot=Path.GetPathRoot(fullRoot);
        // UNC paths and paths without a drive root are refused, because the walk must start from a
        // local drive root handle.
        if(string.IsNullOrWhiteSpace(driveRoot)||driveRoot.StartsWith(@"\\",StringComparison.Ordinal))throw new UnsafeInboundMutationPathException(relativePath);
        var rootHandle=CreateFile(driveRoot,RootAnchorDirectoryAccess,FileShareRead | FileShareWrite | FileShareDelete,IntPtr.Zero,OpenExisting,FileFlagBackupSemantics | FileFlagOpenReparsePoint,IntPtr.Zero);
        var result=new WindowsDirectoryHandle(rootHandle);
        try
        {
            if(rootHandle.IsInvalid || IsReparsePoint(rootHandle))throw new UnsafeInboundMutationPathException(relativePath,new Win32Exception(Marshal.GetLastWin32Error()));
            // For example, fullRoot C:\Sync\Data with driveRoot C:\ gives ["Sync","Data"]. Sync is
            // opened with read-only traversal rights and Data with rootAccess.
            var components=fullRoot[driveRoot.Length..].Split(['\\','/'],StringSplitOptions.RemoveEmptyEntries);
            for(var i=0;i<components.Length;i++)
            {
                var component=components[i];
                var terminal=i==components.Length-1;
                var access=(uint)(terminal ? rootAccess : RootAnchorDirectoryAccess);
                // A missing component yields a null child, which the next line turns into an
                // exception. No directories are created on the way to the root.
                var child=OpenRelative(result,component,access,FileOpen,FileDirectoryFile,FileShareRead | FileShareWrite | FileShareDelete, directoryExpected:true, out var missing);
                if(child==null)throw new UnsafeInboundMutationPathException(relativePath);
                // The previous handle is closed only after the child has opened, so result always
                // holds exactly one open directory handle.
                result.Dispose();
                result=new WindowsDirectoryHandle(child);
            }
            // The final path of the handle, with any \\?\ prefix and trailing backslash stripped,
            // must equal the requested root, ignoring case. When an expected identity is given, it
            // must also match exactly.
            if(!string.Equals(NormalizeWindowsPath(GetFinalPath(result.Handle)),NormalizeWindowsPath(fullRoot),StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(expectedIdentity) && !string.Equals(GetIdentity(result.Handle),expectedIdentity,StringComparison.Ordinal)))throw new UnsafeInboundMutationPathException(relativePath);
            return result;
        }
        catch{result.Dispose();throw;}
    }
    /// <summary>
    /// Descends from the root through components and returns a handle to the last one. It returns
    /// null when a component is missing and createMissing is false. Reparse points and
    /// non-directories throw.
    /// </summary>
    private static WindowsDirectoryHandle? WalkDirectories(WindowsDirectoryHandle root, IEnumerable<string> components, bool createMissing, string relativePath, InboundProfileMutationPolicy? profilePolicy = null, uint directoryAccess = MutatingDirectoryAccess)
    {
        var current=root.Duplicate();var openedRelative="";
        try
        {
            // The profile policy is consulted on the starting directory with an empty relative
            // path before any component is opened.
            profilePolicy?.RequireDirectory(GetIdentity(root.Handle),GetIdentity(current.Handle),openedRelative,relativePath);
            foreach(var component in components)
            {
                // The mutation hook runs before each component when creation is allowed, even if
                // that component already exists.
                if (createMissing) RootedInboundMutation.NotifyBeforeMutation("create-directory");
                // The policy is checked on the current directory before each step and on each
                // child after it opens.
                profilePolicy?.RequireDirectory(GetIdentity(root.Handle),GetIdentity(current.Handle),openedRelative,relativePath);
                var child=OpenRelative(current,component,directoryAccess,createMissing?FileOpenIf:FileOpen,FileDirectoryFile,FileShareRead | FileShareWrite | FileShareDelete, directoryExpected:true, out var missing);
                // Returning null here lets callers distinguish a missing directory from an unsafe
                // one, which throws.
                if(missing && !createMissing){current.Dispose();return null;}
                if(child==null)throw new UnsafeInboundMutationPathException(relativePath);
                current.Dispose();current=new WindowsDirectoryHandle(child);
                // Builds the slash-joined path opened so far, for example "a" then "a/b", for the
                // policy checks.
                openedRelative=openedRelative.Length==0?component:openedRelative+"/"+component;
                profilePolicy?.RequireDirectory(GetIdentity(root.Handle),GetIdentity(current.Handle),openedRelative,relativePath);
            }
            // Never returning the boundary/root handle prevents a caller dispose from
            // closing a capability owned by its caller/local transfer root.
            return current;
        }
        catch{current.Dispose();throw;}
    }
    /// <summary>
    /// Opens one name relative to parent through NtCreateFile and never follows a reparse point.
    /// missing is true only for the two not-found statuses. Every other failure throws, and a
    /// handle whose entry is a reparse point is rejected unless unlinkFinalFileReparsePoint is set.
    /// </summary>
    private static SafeFileHandle? OpenRelative(WindowsDirectoryHandle parent, string name, uint desiredAccess, uint disposition, uint typeOptions, uint shareAccess, bool directoryExpected, out bool missing, bool unlinkFinalFileReparsePoint = false)
    {
        missing=false;
        if(unlinkFinalFileReparsePoint)
        {
            // Unlink mode is accepted only for a delete-only, open-existing, non-directory
            // request, so it cannot be used to read, write or create through a link.
            if(directoryExpected||desiredAccess!=(FileReadAttributes|Delete|Synchronize)||disposition!=FileOpen||typeOptions!=FileNonDirectoryFile)throw new UnsafeInboundMutationPathException(name);
        }
        // Any open that may create an entry runs the mutation hook first.
        if(disposition is FileCreate or FileOpenIf) RootedInboundMutation.NotifyBeforeMutation(directoryExpected ? "create-directory" : "create-candidate-file");
        using var nativeName=new NativeUnicodeString(name);
        // The name is resolved relative to the parent handle. ObjDontReparse is left out only in
        // unlink mode.
        var attributes=new ObjectAttributes{Length=Marshal.SizeOf<ObjectAttributes>(),RootDirectory=parent.Handle.DangerousGetHandle(),ObjectName=nativeName.Pointer,Attributes=ObjCaseInsensitive | (unlinkFinalFileReparsePoint ? 0 : ObjDontReparse)};
        // FileOpenReparsePoint is always added, so even in unlink mode the handle refers to the
        // reparse point itself and not to its target.
        var status=NtCreateFile(out var nativeHandle,desiredAccess,ref attributes,out _,IntPtr.Zero,directoryExpected ? FileAttributeDirectory : FileAttributeNormal,shareAccess,disposition,typeOptions | FileSynchronousIoNonAlert | FileOpenReparsePoint,IntPtr.Zero,0);
        if(status is StatusObjectNameNotFound or StatusObjectPathNotFound){missing=true;return null;}
        // A negative status other than not-found becomes an exception through OpenRelativeFailure.
        if(status < 0)throw OpenRelativeFailure(status,name);
        // The SafeFileHandle owns the native handle from here, and the catch block below closes it
        // on any rejection.
        var handle=new SafeFileHandle(nativeHandle,true);
        try
        {
            if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());
            // A handle that opened successfully is still rejected when its attributes carry the
            // reparse-point bit.
            if (IsReparsePoint(handle) && !unlinkFinalFileReparsePoint) throw new UnsafeInboundMutationPathException(name);
            return handle;
        }catch{handle.Dispose();throw;}
    }
    /// <summary>
    /// Owns one directory handle. Duplicate returns an independent handle to the same directory,
    /// and Dispose closes only this one.
    /// </summary>
    private sealed class WindowsDirectoryHandle : IDisposable
    { public WindowsDirectoryHandle(SafeFileHandle handle)=>Handle=handle; public SafeFileHandle Handle { get; } public WindowsDirectoryHandle Duplicate()=>new(WindowsRootedMutation.Duplicate(Handle)); public void Dispose()=>Handle.Dispose(); }
        /// <summary>
        /// Maps the reparse status to UnsafeInboundMutationPathException. Every other status
        /// becomes a Win32Exception carrying the translated error code.
        /// </summary>
        internal static Exception OpenRelativeFailure(int status, string relativePath)
        => status == StatusReparsePointEncountered
            ? new UnsafeInboundMutationPathException(relativePath,new Win32Exception(4395))
            : new Win32Exception((int)RtlNtStatusToDosError(status));

        /// <summary>
        /// Writes through a duplicate, so disposing the FileStream leaves the caller's handle open.
        /// Returns uppercase hex SHA-256 of the bytes copied.
        /// </summary>
        private static async Task<string> CopyIntoHandleAsync(string stagedPath, SafeFileHandle target, CancellationToken cancellationToken)
    {
        using var duplicate=Duplicate(target);
        await using var output=new FileStream(duplicate,FileAccess.Write,81920,false);
        await using var input=new FileStream(stagedPath,FileMode.Open,FileAccess.Read,FileShare.Read,81920,FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer=new byte[81920];
        // Reads 80 KB chunks until a read returns zero, hashing each chunk before writing it.
        while(true){var read=await input.ReadAsync(buffer,cancellationToken);if(read==0)break;hash.AppendData(buffer.AsSpan(0,read));await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);}
        await output.FlushAsync(cancellationToken);
        // Flush(true) also flushes the data through the operating system to disk before the hash
        // is returned.
        output.Flush(true);
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    /// <summary>
    /// Hashes the whole file from offset zero through a duplicate handle, leaving the caller's
    /// handle open.
    /// </summary>
    private static async Task<string> HashHandleAsync(SafeFileHandle source, CancellationToken cancellationToken)
    {
        using var duplicate=Duplicate(source);
        await using var stream=new FileStream(duplicate,FileAccess.Read,81920,false);
        stream.Position=0;
        var digest=await SHA256.HashDataAsync(stream,cancellationToken);
        return Convert.ToHexString(digest);
    }
    /// <summary>
    /// Reopens leaf by name and requires it to be the same file as candidate, with the expected
    /// content hash.
    /// </summary>
    private static async Task VerifyInstalledCandidateAsync(WindowsDirectoryHandle parent,string leaf,SafeFileHandle candidate,string expectedHash,string relativePath,CancellationToken cancellationToken)
    {
        using var installed=OpenRelative(parent,leaf,GenericRead|FileReadAttributes|Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead|FileShareWrite|FileShareDelete,false,out var missing)
            ?? throw new UnsafeInboundMutationPathException(relativePath);
        var installedHash=await HashHandleAsync(installed,cancellationToken);
        if(!string.Equals(GetIdentity(candidate),GetIdentity(installed),StringComparison.Ordinal)||!string.Equals(installedHash,expectedHash,StringComparison.OrdinalIgnoreCase))throw new UnsafeInboundMutationPathException(relativePath);
    }
    /// <summary>
    /// Records the writer's identity, then closes the writer so no write access remains. The
    /// candidate is reopened by name with read and delete only, and a share mode without write
    /// keeps new writers out. The identity and hash must match what was written.
    /// </summary>
    private static async Task<SafeFileHandle> SealCandidateHandleAsync(WindowsDirectoryHandle parent,string tempName,SafeFileHandle writer,string expectedHash,string relativePath,CancellationToken cancellationToken)
    {
        var writerIdentity=GetIdentity(writer);writer.Dispose();
        var sealedCandidate=OpenRelative(parent,tempName,GenericRead|Delete|FileReadAttributes|Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead|FileShareDelete,false,out var missing)
            ?? throw new UnsafeInboundMutationPathException(relativePath);
        if(missing)throw new UnsafeInboundMutationPathException(relativePath);
        try
        {
            var sealedHash=await HashHandleAsync(sealedCandidate,cancellationToken);
            var sealedIdentity=GetIdentity(sealedCandidate);
            if(!string.Equals(writerIdentity,sealedIdentity,StringComparison.Ordinal)||!string.Equals(sealedHash,expectedHash,StringComparison.OrdinalIgnoreCase))throw new UnsafeInboundMutationPathException(relativePath);
            return sealedCandidate;
        }
        catch{sealedCandidate.Dispose();throw;}
    }
    private static void VerifyPathStillMaps(string folderRoot,RelativeInboundPath path,SafeFileHandle retainedRoot,SafeFileHandle retainedParent)
    {
        // Reopen the complete public route before committing cleanup or durable
        // state.
        using var root=OpenRoot(folderRoot,path.Canonical,null,MutatingDirectoryAccess);
        // The freshly opened root must have the same identity as the handle held for the whole
        // operation.
        if(!string.Equals(GetIdentity(root.Handle),GetIdentity(retainedRoot),StringComparison.Ordinal))throw new UnsafeInboundMutationPathException(path.Canonical);
        using var parent=WalkDirectories(root,path.Segments.Take(path.Segments.Count-1),false,path.Canonical,null,MutatingDirectoryAccess)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        if(!string.Equals(GetIdentity(parent.Handle),GetIdentity(retainedParent),StringComparison.Ordinal))throw new UnsafeInboundMutationPathException(path.Canonical);
    }
    /// <summary>
    /// Like VerifyPathStillMaps, but walks all segments to the directory itself. A missing
    /// directory fails as well as a mismatched identity.
    /// </summary>
    private static void VerifyDirectoryPathStillMaps(string folderRoot,RelativeInboundPath path,SafeFileHandle retainedRoot,SafeFileHandle retainedDirectory)
    {
        using var root=OpenRoot(folderRoot,path.Canonical,null,MutatingDirectoryAccess);
        using var directory=WalkDirectories(root,path.Segments,false,path.Canonical,null,MutatingDirectoryAccess);
        if(directory==null
            ||!string.Equals(GetIdentity(root.Handle),GetIdentity(retainedRoot),StringComparison.Ordinal)
            ||!string.Equals(GetIdentity(directory.Handle),GetIdentity(retainedDirectory),StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
    }
    /// <summary>
    /// Builds an identity string from the volume serial number and the 64-bit file index. For
    /// example, volume 1A2B3C4D with index high 0 and low 5 gives "1A2B3C4D:0000000000000005".
    /// </summary>
    private static string GetIdentity(SafeFileHandle handle)
    {
        if(!GetFileInformationByHandle(handle,out var information))throw new Win32Exception(Marshal.GetLastWin32Error());
        return $"{information.VolumeSerialNumber:X8}:{information.FileIndexHigh:X8}{information.FileIndexLow:X8}";
    }

    /// <summary>
    /// Marks the file behind handle for deletion, which takes effect when its last handle closes.
    /// Failures, including a failing mutation hook, are attached to primary and reported as false
    /// instead of thrown.
    /// </summary>
    private static bool TryDeleteHandle(SafeFileHandle handle, Exception primary, string operation)
    {
        // Cleanup failure detail is attached to the exception that actually broke
        // the transaction.
        try { RootedInboundMutation.NotifyBeforeMutation("cleanup-delete-handle"); }
        catch(Exception cleanupFailure) { RootedInboundMutation.AttachCleanupFailure(primary,$"{operation} injection failed: {cleanupFailure.Message}"); return false; }
        var buffer=Marshal.AllocHGlobal(1);
        try
        {
            Marshal.WriteByte(buffer,1);
            var status=NtSetInformationFile(handle,out _,buffer,1,FileDispositionInformation);
            if(status<0) { var win32=(int)RtlNtStatusToDosError(status); RootedInboundMutation.AttachCleanupFailure(primary,$"{operation} failed win32={win32}"); return false; }
            return true;
        }
        finally{ Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Reopens name for delete and marks it. A name that is already gone counts as deleted and
    /// returns true, and every exception is attached to primary.
    /// </summary>
    private static bool TryDeleteByName(WindowsDirectoryHandle parent, string name, Exception primary, string operation)
    {
        SafeFileHandle? staged=null;
        try
        {
            staged=OpenRelative(parent,name,FileReadAttributes | Delete | Synchronize,FileOpen,FileNonDirectoryFile,FileShareRead | FileShareDelete,false,out var missing);
            if(missing || staged==null)return true;
            return TryDeleteHandle(staged,primary,operation);
        }
        catch(Exception cleanupFailure) { RootedInboundMutation.AttachCleanupFailure(primary,$"{operation} failed name={name}: {cleanupFailure.Message}"); return false; }
        finally{staged?.Dispose();}
    }

    private static int TryRenameHandle(SafeFileHandle source, WindowsDirectoryHandle targetDirectory, string targetName, Exception primary, string operation)
    {
        // Three-state: 1=done, 0=target name is occupied, -1=failure.
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("cleanup-rename");
            // A false result from RenameHandle means the target name exists, which maps to 0.
            if(RenameHandle(source,targetDirectory,targetName)) return 1;
            RootedInboundMutation.AttachCleanupFailure(primary,operation+" found occupied target name="+targetName);
            return 0;
        }
        catch(Exception cleanupFailure) { RootedInboundMutation.AttachCleanupFailure(primary,$"{operation} failed name={targetName}: {cleanupFailure.Message}"); }
        return -1;
    }

    /// <summary>
    /// Like TryRenameHandle but replaces an existing target. Returns 1 when done, 0 if RenameHandle
    /// still reports an existing name, and -1 on an exception, which is attached to primary.
    /// </summary>
    private static int TryReplaceHandle(SafeFileHandle source,WindowsDirectoryHandle targetDirectory,string targetName,Exception primary,string operation)
    {
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("cleanup-restore-replace");
            return RenameHandle(source,targetDirectory,targetName,replaceIfExists:true)?1:0;
        }
        catch(Exception cleanupFailure)
        {
            RootedInboundMutation.AttachCleanupFailure(primary,$"{operation} failed name={targetName}: {cleanupFailure.Message}");
        }
        return -1;
    }

    /// <summary>
    /// Renames the file behind source into targetDirectory. Returns false when the name is taken
    /// and the replace flag is off. Access denied throws InboundFileLockedException only when
    /// accessDeniedMeansLocked is set, and every other error throws Win32Exception.
    /// </summary>
    private static bool RenameHandle(SafeFileHandle source,WindowsDirectoryHandle targetDirectory,string targetName,bool replaceIfExists=false,bool accessDeniedMeansLocked=false,string? relativePath=null)
    {
        var name=Encoding.Unicode.GetBytes(targetName);
        // Buffer layout: replace flag at offset 0, target directory handle at 8, name length in
        // bytes at 16, UTF-16 name at 20, with a 24-byte minimum. For example, "a.txt" is 10
        // bytes, giving a length of 30.
        var length=Math.Max(24,20+name.Length);
        var buffer=Marshal.AllocHGlobal(length);
        try
        {
            Marshal.WriteInt32(buffer,0,replaceIfExists?1:0);
            Marshal.WriteIntPtr(buffer,8,targetDirectory.Handle.DangerousGetHandle());
            Marshal.WriteInt32(buffer,16,name.Length);
            Marshal.Copy(name,0,IntPtr.Add(buffer,20),name.Length);
            var status=NtSetInformationFile(source,out _,buffer,(uint)length,FileRenameInformation);
            if(status<0)
            {
                var win32=(int)RtlNtStatusToDosError(status);
                if(win32 is ErrorFileExists or ErrorAlreadyExists)return false;
                // 5 is the Win32 access-denied code.
                if(accessDeniedMeansLocked && win32==5) throw new InboundFileLockedException(relativePath ?? targetName,new Win32Exception(win32));
                throw new Win32Exception(win32);
            }
            return true;
        }
        finally{Marshal.FreeHGlobal(buffer);}
    }
    /// <summary>
    /// Option 2 is DUPLICATE_SAME_ACCESS, so the zero desired access is ignored and the copy has
    /// the same rights as the source.
    /// </summary>
    private static SafeFileHandle Duplicate(SafeFileHandle source)
    {
        if(!DuplicateHandle(GetCurrentProcess(),source.DangerousGetHandle(),GetCurrentProcess(),out var duplicate,0,false,2))throw new Win32Exception(Marshal.GetLastWin32Error());
        return duplicate;
    }
    /// <summary>
    /// Reads the attributes through the handle, so the check applies to the opened object itself
    /// and not to a path.
    /// </summary>
    private static bool IsReparsePoint(SafeFileHandle handle)
    {
        if(!GetFileInformationByHandle(handle,out var information))throw new Win32Exception(Marshal.GetLastWin32Error());
        return (information.FileAttributes & FileAttributeReparsePoint)!=0;
    }
    /// <summary>
    /// A 1024-character buffer is used. A return of zero or a required size at least as large as
    /// the buffer is treated as failure.
    /// </summary>
    private static string GetFinalPath(SafeFileHandle handle)
    {
        var path=new StringBuilder(1024);
        var result=GetFinalPathNameByHandle(handle,path,(uint)path.Capacity,0);
        if(result==0 || result>=path.Capacity)throw new Win32Exception(Marshal.GetLastWin32Error());
        return path.ToString();
    }
    /// <summary>
    /// Makes final paths comparable with GetFullPath output: \\?\C:\Sync\ becomes C:\Sync, and C:\
    /// becomes C:.
    /// </summary>
    private static string NormalizeWindowsPath(string path)
        => path.StartsWith(@"\\?\",StringComparison.Ordinal) ? path[4..].TrimEnd('\\') : path.TrimEnd('\\');
    /// <summary>
    /// Allocates a zero-terminated UTF-16 copy of the name and a native UNICODE_STRING that points
    /// at it, with Length excluding the terminator. The checked casts throw OverflowException for
    /// names longer than 65533 bytes. Both blocks are freed on Dispose.
    /// </summary>
    private sealed class NativeUnicodeString : IDisposable { private readonly IntPtr _text; public IntPtr Pointer { get; } public NativeUnicodeString(string value) { var bytes=Encoding.Unicode.GetBytes(value); _text=Marshal.AllocHGlobal(bytes.Length+2); Marshal.Copy(bytes,0,_text,bytes.Length); Marshal.WriteInt16(_text,bytes.Length,0); var native=new UnicodeString{Length=checked((ushort)bytes.Length),MaximumLength=checked((ushort)(bytes.Length+2)),Buffer=_text}; Pointer=Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>()); Marshal.StructureToPtr(native,Pointer,false); } public void Dispose() { Marshal.FreeHGlobal(Pointer); Marshal.FreeHGlobal(_text); }}
    /// <summary>
    /// Sequential layouts matching the native structures passed to ntdll and kernel32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct IoStatusBlock { public IntPtr Status; public IntPtr Information; }
    [StructLayout(LayoutKind.Sequential)] private struct ObjectAttributes { public int Length; public IntPtr RootDirectory; public IntPtr ObjectName; public uint Attributes; public IntPtr SecurityDescriptor; public IntPtr SecurityQualityOfService; }
    [StructLayout(LayoutKind.Sequential)] private struct UnicodeString { public ushort Length; public ushort MaximumLength; public IntPtr Buffer; }
    /// <summary>
    /// Only the attributes, volume serial number and file index fields are read. The others are
    /// there to keep the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ByHandleFileInformation { public uint FileAttributes; public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime,LastAccessTime,LastWriteTime; public uint VolumeSerialNumber,FileSizeHigh,FileSizeLow,NumberOfLinks,FileIndexHigh,FileIndexLow; }
}
