/*
 * Coordinates custody of a user profile directory through an advisory flock on a persistent lock
 * file inside a private coordination subdirectory, and records rollback inhibitions bound to an
 * operation. Acquisition normalizes the root and checks the owner and mode of each directory. It
 * creates the coordination layout only when no identity is supplied, then polls a non-blocking
 * flock until a deadline. The returned lease remembers the device and inode of the root, the
 * coordination directory and the lock file, and rechecks them before it reads or writes. Rollback
 * preparation reads the custody fence under the lock, checks it against reader versions, and
 * persists a JSON inhibition whose SHA-256 goes into a binding that AcquireRollbackAsync later
 * verifies byte for byte.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.DesktopUpdate;

/// <summary>
/// Static entry points; every public acquire path ends in AcquireCoreAsync, and each returned lease
/// holds the lock file open until it is disposed.
/// </summary>
public static class ProfileEpochGuard
{
    /// <summary>
    /// Upper bound in bytes for any record read by ReadPrivate and for a serialized inhibition;
    /// OpenPrivateFile also uses it as the FileStream buffer size.
    /// </summary>
    internal const int MaximumRecordBytes = 4096;
    /// <summary>
    /// Version 0 is a reader that knows no fence; a present fence must demand more than this and at
    /// most CurrentReaderVersion, so with the current value a present fence can only require 1.
    /// </summary>
    public const int LegacyReaderVersion = 0;
    public const int CurrentReaderVersion = 1;
    /// <summary>
    /// Every inhibition serialization uses these options, so PrepareRollbackCoreAsync and
    /// ValidateInhibition produce identical bytes for equal records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// The fence path is relative to the profile root; ReadFence treats its absence as the legacy
    /// "missing" state.
    /// </summary>
    public const string CoordinationDirectory = ".custody-coordination-v1", FenceRelativePath = "mac-own-key-custody-v1/fed1f7d0ac377c6538440a9a36bf1212543b2d501970125e9b31e2c87fc5ade7.secret";
    /// <summary>
    /// Without launcher identities both reader versions are legacy, so only a missing fence passes
    /// ValidateRollbackFence.
    /// </summary>
    public static Task<ProfileEpochBinding> PrepareRollbackAsync(string profileRoot, Guid operationId, string installationRoot, CancellationToken cancellationToken) => PrepareRollbackCoreAsync(profileRoot, operationId, installationRoot, LegacyReaderVersion, LegacyReaderVersion, cancellationToken);
    /// <summary>
    /// Both launchers must report the same runtime identifier, one of the two macOS values listed;
    /// their profile reader versions then drive the fence check.
    /// </summary>
    public static Task<ProfileEpochBinding> PrepareRollbackAsync(string profileRoot, Guid operationId, string installationRoot, UpdateLauncherIdentity prior, UpdateLauncherIdentity target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prior); ArgumentNullException.ThrowIfNull(target);
        if (prior.PlatformRid is not ("osx-arm64" or "osx-x64") || prior.PlatformRid != target.PlatformRid) throw new InvalidDataException("The verified launchers do not describe the same macOS platform.");
        return PrepareRollbackCoreAsync(profileRoot, operationId, installationRoot, prior.ProfileReaderVersion, target.ProfileReaderVersion, cancellationToken);
    }
    /// <summary>
    /// Takes the exclusive lease, reads the fence under it and writes the inhibition before
    /// releasing, so the fence cannot change between the check and the persisted record. The
    /// binding carries the lock's device and inode and the inhibition hash, so AcquireRollbackAsync
    /// can later demand the same lock file and the same bytes.
    /// </summary>
    private static async Task<ProfileEpochBinding> PrepareRollbackCoreAsync(string profileRoot, Guid operationId, string installationRoot, int priorReaderVersion, int targetReaderVersion, CancellationToken cancellationToken)
    {
        // The installation root must be absolute; it is stored in GetFullPath form.
        if (operationId == Guid.Empty || !Path.IsPathFullyQualified(installationRoot)) throw new InvalidDataException("Profile rollback ownership is invalid.");
        // Identity-less acquire, so the coordination directory, the inhibition directory and the
        // lock file are created if absent.
        using var lease = await AcquireAsync(profileRoot, cancellationToken).ConfigureAwait(false);
        var fence = lease.ReadFence();
        ValidateRollbackFence(fence, priorReaderVersion, targetReaderVersion);
        // Schema version 1; lease.ProfileRoot is already normalized, and the lock identity
        // recorded here is what ValidateInhibition rebuilds from its own lease later.
        var inhibition = new LegacyInhibition(1, operationId, lease.ProfileRoot, Path.GetFullPath(installationRoot), lease.OwnerUid, lease.Identity.Device, lease.Identity.Inode, priorReaderVersion, targetReaderVersion, fence);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(inhibition, JsonOptions);
        if (bytes.Length > MaximumRecordBytes) throw new InvalidDataException("Profile rollback binding exceeds its supported length.");
        // Runs while the lease is still held. If a record for this operation id already exists
        // with identical bytes, PersistInhibition returns without rewriting, so a retry with the
        // same inputs succeeds.
        lease.PersistInhibition(operationId, bytes);
        // The hash is lowercase hex SHA-256 of exactly the bytes persisted, which matches the
        // 64-hex-digit check in ValidateBinding.
        return new ProfileEpochBinding(lease.ProfileRoot, lease.OwnerUid, lease.Identity.Device, lease.Identity.Inode, operationId, inhibition.InstallationRoot, priorReaderVersion, targetReaderVersion, fence, Hash(bytes));
    }
    /// <summary>
    /// Reacquires with the captured uid and lock identity, so a recreated lock file is refused. It
    /// then requires the fence now on disk to compare equal to the bound snapshot and the
    /// inhibition file to match the binding. Any failure disposes the lease, releasing the lock,
    /// before rethrowing.
    /// </summary>
    public static async Task<ProfileEpochLease> AcquireRollbackAsync(ProfileEpochBinding binding, CancellationToken cancellationToken)
    {
        ValidateBinding(binding);
        var lease = await AcquireCoreAsync(binding.ProfileRoot, cancellationToken, binding.OwnerUid, binding.LockDevice, binding.LockInode).ConfigureAwait(false);
        try { if (lease.ReadFence() != binding.Fence) throw new InvalidDataException("Profile custody changed; rollback is inhibited."); ValidateRollbackFence(binding.Fence, binding.PriorReaderVersion, binding.TargetReaderVersion); lease.ValidateInhibition(binding); return lease; } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Identity-less acquire, which may create the coordination layout.
    /// </summary>
    public static Task<ProfileEpochLease> AcquireAsync(string profileRoot, CancellationToken cancellationToken) => AcquireCoreAsync(profileRoot, cancellationToken);
    /// <summary>
    /// With an expected identity AcquireCoreAsync creates nothing and checks only the lock's device
    /// and inode; ValidateExpectedIdentity then also compares the root and coordination directory
    /// identities.
    /// </summary>
    public static async Task<ProfileEpochLease> AcquireAsync(ProfileEpochLeaseIdentity expected, CancellationToken cancellationToken)
    {
        ValidateLeaseIdentity(expected);
        var lease = await AcquireCoreAsync(expected.ProfileRoot, cancellationToken, expected.OwnerUid, expected.LockDevice, expected.LockInode).ConfigureAwait(false);
        try { lease.ValidateExpectedIdentity(expected); return lease; } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Synchronous variant: it blocks the caller and sleeps between lock attempts for at most the
    /// timeout, which must be positive and no more than 10 seconds.
    /// </summary>
    public static ProfileEpochLease Acquire(string profileRoot, TimeSpan timeout) => AcquireCoreAsync(profileRoot, CancellationToken.None, synchronousTimeout: timeout).GetAwaiter().GetResult();
    public static ProfileEpochLease Acquire(ProfileEpochLeaseIdentity expected, TimeSpan timeout)
    {
        ValidateLeaseIdentity(expected);
        var lease = AcquireCoreAsync(expected.ProfileRoot, CancellationToken.None, expected.OwnerUid, expected.LockDevice, expected.LockInode, timeout).GetAwaiter().GetResult();
        try { lease.ValidateExpectedIdentity(expected); return lease; } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Takes a shared flock instead of an exclusive one and requires a captured identity. The
    /// wrapper exposes only read and validation members, so its holder cannot persist inhibitions
    /// or commit a fence.
    /// </summary>
    public static IReadOnlyProfileEpochLease AcquireReadOnly(ProfileEpochLeaseIdentity expected, TimeSpan timeout)
    {
        ValidateLeaseIdentity(expected);
        var lease = AcquireCoreAsync(expected.ProfileRoot, CancellationToken.None, expected.OwnerUid, expected.LockDevice, expected.LockInode, timeout, readOnly: true).GetAwaiter().GetResult();
        try { lease.ValidateExpectedIdentity(expected); return new ReadOnlyProfileEpochLease(lease); } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Rejects identities whose root is not already in normalized form or whose inode fields are
    /// zero, so a default-valued identity cannot pass; device fields are not checked here.
    /// </summary>
    private static void ValidateLeaseIdentity(ProfileEpochLeaseIdentity expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        if (expected.ProfileRoot != Normalize(expected.ProfileRoot) || expected.ProfileInode == 0 || expected.CoordinationInode == 0 || expected.LockInode == 0) throw new InvalidDataException("The profile lease identity is invalid.");
    }
    public interface IReadOnlyProfileEpochLease : IDisposable { string ProfileRoot { get; } uint OwnerUid { get; } void ValidateIdentity(); ProfileEpochLeaseIdentity CaptureIdentity(); ProfileFenceSnapshot ReadFence(); }
    /// <summary>
    /// Forwarding wrapper; disposing it disposes the underlying lease and so closes the lock
    /// stream.
    /// </summary>
    private sealed class ReadOnlyProfileEpochLease(ProfileEpochLease lease) : IReadOnlyProfileEpochLease
    {
        public string ProfileRoot => lease.ProfileRoot;
        public uint OwnerUid => lease.OwnerUid;
        public void ValidateIdentity() => lease.ValidateIdentity();
        public ProfileEpochLeaseIdentity CaptureIdentity() => lease.CaptureIdentity();
        public ProfileFenceSnapshot ReadFence() => lease.ReadFence();
        public void Dispose() => lease.Dispose();
    }
    /// <summary>
    /// Order matters. The uid is checked against the effective uid before any directory is trusted,
    /// and the layout is validated (or created on a first acquire) before the lock file is opened.
    /// Directory identities are captured before waiting for the lock, so the ValidateIdentity after
    /// locking detects a swap made during the wait.
    /// </summary>
    private static async Task<ProfileEpochLease> AcquireCoreAsync(string profileRoot, CancellationToken cancellationToken, uint? expectedUid = null, ulong? expectedDevice = null, ulong? expectedInode = null, TimeSpan? synchronousTimeout = null, bool readOnly = false)
    {
        // A read-only observer must never create coordination entries, and only the path with a
        // captured identity skips creation.
        if (readOnly && expectedUid is null) throw new InvalidOperationException("A read-only epoch observer requires a captured identity.");
        // For example, a 15-second timeout is rejected; without a synchronous timeout the wait
        // loop uses a fixed 10-second budget.
        if (synchronousTimeout is { } timeout && (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(10))) throw new ArgumentOutOfRangeException(nameof(synchronousTimeout));
        // Taken before any filesystem work, so directory creation and validation count against the
        // wait budget.
        var started = Stopwatch.GetTimestamp();
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        var root = Normalize(profileRoot);
        // Configured with the normalized root before any Native.Identity call, which resolves
        // device numbers through MacProfileVolumeIdentity.
        MacProfileVolumeIdentity.Configure(root);
        var uid = expectedUid ?? Native.GetEffectiveUserId();
        // A captured uid must equal the current effective uid, so a lease identity captured by one
        // user cannot be reopened by another.
        if (uid != Native.GetEffectiveUserId()) throw new InvalidDataException("The profile belongs to another invoking user.");
        // The root needs only the right owner and no group or other write bit; the coordination
        // directories below must have exactly user read, write and execute and no other access
        // bits.
        ValidateDirectory(root, uid, false);
        var coordination = Path.Combine(root, CoordinationDirectory);
        // Only the identity-less path creates anything. Existing directories may have any owner or
        // mode, so each directory is validated after the create attempt.
        if (expectedUid is null)
        {
            if (!Directory.Exists(coordination)) Directory.CreateDirectory(coordination, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            ValidateDirectory(coordination, uid, true);
            var inhibitions = Path.Combine(coordination, "legacy-inhibitions");
            if (!Directory.Exists(inhibitions)) Directory.CreateDirectory(inhibitions, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            ValidateDirectory(inhibitions, uid, true);
            // Syncing the coordination directory and then the root makes the new entries durable.
            SyncDirectory(coordination);
            SyncDirectory(root);
        }
        else { ValidateDirectory(coordination, uid, true); ValidateDirectory(Path.Combine(coordination, "legacy-inhibitions"), uid, true); }
        var lockPath = Path.Combine(coordination, "epoch.lock");
        // CreateNew can lose a race with another process; the IOException is swallowed only when
        // the lock file now exists. A new file is empty with user read and write, flushed to disk,
        // and its directory is synced.
        if (expectedUid is null && !File.Exists(lockPath)) { try { using var create = new FileStream(lockPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite, Share = FileShare.ReadWrite, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }); create.Flush(flushToDisk: true); SyncDirectory(coordination); } catch (IOException) when (File.Exists(lockPath)) { } }
        // Root and coordination identities captured here are the baseline ValidateIdentity
        // compares against for the whole lease.
        using var rootHandle = Native.OpenPath(root, true);
        using var coordinationHandle = Native.OpenPath(coordination, true);
        var rootIdentity = Native.Identity(rootHandle);
        var coordinationIdentity = Native.Identity(coordinationHandle);
        // OpenPrivateFile requires a regular file owned by uid with one link and exactly user read
        // and write, so a hard-linked or loosened lock file is refused; a read-only stream is
        // enough for flock.
        var stream = OpenPrivateFile(lockPath, uid);
        try
        {
            var identity = Native.Identity(stream.SafeFileHandle);
            // A reacquire must find the captured lock inode and device; a deleted and recreated
            // lock file would have its own flock that does not exclude holders of the old file.
            if (expectedUid is not null && (identity.Device != expectedDevice || identity.Inode != expectedInode)) throw new InvalidDataException("The persistent profile lock identity changed.");
            var maximumWait = synchronousTimeout ?? TimeSpan.FromSeconds(10);
            // The non-blocking flock is polled instead of blocking so that cancellation and the
            // deadline are honoured; the lock is shared for read-only observers and exclusive
            // otherwise.
            while (Native.Flock(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), readOnly ? Native.SharedFlag | Native.NonBlockingFlag : Native.ExclusiveFlag | Native.NonBlockingFlag) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var error = Marshal.GetLastPInvokeError();
                // Only the two would-block codes and interruption are retried; any other error
                // fails at once.
                if (error != Native.WouldBlockError && error != Native.OperationWouldBlockError && error != Native.InterruptedError) throw new IOException("The profile epoch is owned by another operation.");
                var remaining = maximumWait - Stopwatch.GetElapsedTime(started);
                if (remaining <= TimeSpan.Zero) throw new IOException("The profile epoch is owned by another operation.");
                // Waits at most 50 ms. For example, with 30 ms left the delay is 30 ms and the
                // loop makes one more attempt at the deadline before throwing.
                var delay = remaining < TimeSpan.FromMilliseconds(50) ? remaining : TimeSpan.FromMilliseconds(50);
                // Synchronous callers sleep the thread; asynchronous callers await a cancellable
                // delay.
                if (synchronousTimeout is not null) Thread.Sleep(delay);
                else await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            var lease = new ProfileEpochLease(root, uid, stream, identity, rootIdentity, coordinationIdentity);
            // Revalidated after the lock is held, because directories or the lock file may have
            // been replaced while waiting.
            lease.ValidateIdentity();
            // Only writable leases pass their captured identity to
            // MacProfileVolumeIdentity.InitializeNewProfile.
            if (!readOnly) MacProfileVolumeIdentity.InitializeNewProfile(lease.CaptureIdentity());
            return lease;
        }
        catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// Structural checks only, with no disk access. The hash must be exactly 64 hex digits and the
    /// fence must satisfy ValidateRollbackFence for the bound reader versions.
    /// </summary>
    public static void ValidateBinding(ProfileEpochBinding binding)
    {
        if (binding.OperationId == Guid.Empty || binding.ProfileRoot != Normalize(binding.ProfileRoot) || string.IsNullOrWhiteSpace(binding.InstallationRoot) || !Path.IsPathFullyQualified(binding.InstallationRoot) || binding.LockInode == 0 || string.IsNullOrEmpty(binding.InhibitionSha256) || binding.InhibitionSha256.Length != 64 || !binding.InhibitionSha256.All(Uri.IsHexDigit) || binding.Fence is null) throw new InvalidDataException("The profile epoch binding is invalid or requires a newer custody reader.");
        ValidateRollbackFence(binding.Fence, binding.PriorReaderVersion, binding.TargetReaderVersion);
    }
    /// <summary>
    /// Accepts two shapes. A missing fence has no hash, no generation and minimum version 0. A
    /// present fence has a 64-hex hash and a non-empty GUID in canonical lowercase "D" form. Its
    /// minimum version must be between 1 and CurrentReaderVersion and no greater than either reader
    /// version. For example, a present fence requiring 1 with prior version 0 throws.
    /// </summary>
    private static void ValidateRollbackFence(ProfileFenceSnapshot fence, int priorReaderVersion, int targetReaderVersion)
    {
        if (priorReaderVersion is < LegacyReaderVersion or > CurrentReaderVersion || targetReaderVersion is < LegacyReaderVersion or > CurrentReaderVersion) throw new InvalidDataException("The rollback reader capability is unsupported.");
        if (fence is { State: "missing", Sha256: null, Generation: null, MinimumReaderVersion: LegacyReaderVersion }) return;
        if (fence is { State: "present" } present && present.Sha256 is { Length: 64 } && present.Sha256.All(char.IsAsciiHexDigit) && Guid.TryParseExact(present.Generation, "D", out var generation) && generation != Guid.Empty && generation.ToString("D") == present.Generation && present.MinimumReaderVersion is > LegacyReaderVersion and <= CurrentReaderVersion && present.MinimumReaderVersion <= priorReaderVersion && present.MinimumReaderVersion <= targetReaderVersion) return;
        throw new InvalidDataException("Profile custody requires a newer reader; rollback is inhibited.");
    }
    /// <summary>
    /// Requires an absolute path, applies GetFullPath and strips a trailing separator. On macOS,
    /// /var and /tmp paths get the /private prefix (/tmp/p becomes /private/tmp/p), so one
    /// directory yields one string. ValidateLeaseIdentity and ValidateBinding rely on stored roots
    /// already being in this form.
    /// </summary>
    internal static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidDataException("The explicit profile root is invalid.");
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (OperatingSystem.IsMacOS() && (path == "/var" || path.StartsWith("/var/", StringComparison.Ordinal) || path == "/tmp" || path.StartsWith("/tmp/", StringComparison.Ordinal))) path = "/private" + path;
        return path;
    }
    /// <summary>
    /// Checks the whole chain for links, then opens the directory and compares owner and type. A
    /// private directory must have exactly user read, write and execute access bits; any other
    /// directory must only lack the group and other write bits.
    /// </summary>
    internal static void ValidateDirectory(string path, uint uid, bool privateDirectory)
    {
        ValidateChain(path);
        using var handle = Native.OpenPath(path, true); var identity = Native.Identity(handle);
        if (identity.Uid != uid || (identity.Mode & Native.FileTypeMask) != Native.DirectoryType || (privateDirectory ? (identity.Mode & Native.AccessMask) != (Native.UserRead | Native.UserWrite | Native.UserExecute) : (identity.Mode & (Native.GroupWritable | Native.OtherWritable)) != 0)) throw new InvalidDataException("Profile directory custody is unavailable.");
    }
    /// <summary>
    /// Walks from the full path up to the filesystem root and rejects any component whose
    /// LinkTarget is set, or on Windows any reparse point. A missing component is inspected as a
    /// file and passes, so this check alone does not require the path to exist.
    /// </summary>
    internal static void ValidateChain(string path)
    {
        // GetDirectoryName returns null at the root, which ends the loop; the break below covers a
        // parent equal to itself.
        for (var part = Path.GetFullPath(path); !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part)!)
        {
            FileSystemInfo current = Directory.Exists(part) ? new DirectoryInfo(part) : new FileInfo(part);
            if (current.LinkTarget is not null || (OperatingSystem.IsWindows() && current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)) throw new InvalidDataException("The profile coordination path contains a link.");
            var parent = Path.GetDirectoryName(part);
            if (parent == part) break;
        }
    }
    /// <summary>
    /// Opens the path with OpenPath, then requires the uid as owner, a single hard link, and type
    /// plus access bits equal to a regular file with user read and write. The returned FileStream
    /// owns the handle; on failure the handle is closed here.
    /// </summary>
    internal static FileStream OpenPrivateFile(string path, uint uid)
    {
        ValidateChain(path);
        var handle = Native.OpenPath(path, false);
        try { var identity = Native.Identity(handle); if (identity.Uid != uid || identity.Links != 1 || (identity.Mode & (Native.AccessMask | Native.FileTypeMask)) != (Native.UserRead | Native.UserWrite | Native.RegularType)) throw new InvalidDataException("Profile file custody is unavailable."); return new FileStream(handle, FileAccess.Read, MaximumRecordBytes, isAsync: false); }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Reads a whole record of 1 to 4096 bytes. A further byte after ReadExactly means the file
    /// grew during the read, and is rejected.
    /// </summary>
    internal static byte[] ReadPrivate(string path, uint uid) { using var file = OpenPrivateFile(path, uid); if (file.Length is <= 0 or > MaximumRecordBytes) throw new InvalidDataException("The profile coordination record length is invalid."); var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes); if (file.ReadByte() != -1) throw new InvalidDataException("The profile coordination record changed."); return bytes; }
    /// <summary>
    /// Fsyncs a directory so that creations and renames inside it are durable.
    /// </summary>
    internal static void SyncDirectory(string path) { using var handle = Native.OpenPath(path, true); if (Native.Fsync(handle.DangerousGetHandle().ToInt32()) != 0) throw new IOException("Profile coordination could not be made durable."); }
    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// libc bindings and stat decoding; flag values and stat offsets differ between macOS and
    /// Linux, and on Linux between x86-family and other architectures.
    /// </summary>
    internal static class Native
    {
        internal const int ExclusiveFlag = 2, SharedFlag = 1, NonBlockingFlag = 4, WouldBlockError = 11, OperationWouldBlockError = 35, InterruptedError = 4;
        /// <summary>
        /// Mode masks and bits compared against decoded stat modes in ValidateDirectory and
        /// OpenPrivateFile.
        /// </summary>
        internal const int FileTypeMask = 0xF000, DirectoryType = 0x4000, RegularType = 0x8000, AccessMask = 0xFFF, UserRead = 0x100, UserWrite = 0x80, UserExecute = 0x40, GroupWritable = 0x10, OtherWritable = 0x2;
        [DllImport("libc", EntryPoint = "geteuid")] internal static extern uint GetEffectiveUserId();
        [DllImport("libc", EntryPoint = "flock", SetLastError = true)] internal static extern int Flock(int fd, int operation);
        [DllImport("libc", EntryPoint = "fsync", SetLastError = true)] internal static extern int Fsync(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags, int mode);
        [DllImport("libc", SetLastError = true)] private static extern int openat(int parent, string name, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int fstat(int fd, IntPtr buffer);
        [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)] private static extern int fstatDarwinInode64(int fd, IntPtr buffer);
        [DllImport("libc", SetLastError = true)] private static extern int lstat(string path, IntPtr buffer);
        [DllImport("libc", EntryPoint = "lstat$INODE64", SetLastError = true)] private static extern int lstatDarwinInode64(string path, IntPtr buffer);
        /// <summary>
        /// Only x64 macOS uses the $INODE64 stat entry points; every other platform uses plain
        /// fstat and lstat.
        /// </summary>
        private static bool UsesDarwinInode64 => OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.X64;
        /// <summary>
        /// lstat does not follow a final link. The buffer receives the stat data and is freed on
        /// every path. Only the one error code treated as not-found yields false; any other failure
        /// throws instead of reporting absence.
        /// </summary>
        internal static bool PathExists(string path) { var buffer = Marshal.AllocHGlobal(512); try { if ((UsesDarwinInode64 ? lstatDarwinInode64(path, buffer) : lstat(path, buffer)) == 0) return true; if (Marshal.GetLastPInvokeError() == 2) return false; throw new IOException("The profile custody path cannot be inspected."); } finally { Marshal.FreeHGlobal(buffer); } }
        internal sealed record FileIdentity(ulong Device, ulong Inode, uint Uid, ulong Links, int Mode);
        /// <summary>
        /// Composes flags by OS and architecture, adding a directory flag when requested. A
        /// negative descriptor throws, and the returned SafeFileHandle owns the descriptor.
        /// </summary>
        internal static SafeFileHandle OpenPath(string path, bool directory)
        {
            var x86Family = RuntimeInformation.ProcessArchitecture is Architecture.X86 or Architecture.X64;
            var flags = (OperatingSystem.IsMacOS() ? 0x0100 : x86Family ? 0x20000 : 0x8000) | (OperatingSystem.IsMacOS() ? 4 : 0x0800) | (OperatingSystem.IsMacOS() ? 0x1000000 : 0x80000) | (directory ? (OperatingSystem.IsMacOS() ? 0x100000 : x86Family ? 0x10000 : 0x4000) : 0);
            var file = open(path, flags, 0);
            if (file < 0) throw new IOException("The profile coordination path cannot be opened safely.");
            return new(file, true);
        }
        /// <summary>
        /// The same flag composition as OpenPath, used for openat and for the whole-path macOS
        /// attempt.
        /// </summary>
        private static int ReadOnlyFlags(bool directory)
        {
            var x86Family = RuntimeInformation.ProcessArchitecture is Architecture.X86 or Architecture.X64;
            return (OperatingSystem.IsMacOS() ? 0x0100 : x86Family ? 0x0002_0000 : 0x8000) | (OperatingSystem.IsMacOS() ? 4 : 0x0800) | (OperatingSystem.IsMacOS() ? 0x1000000 : 0x80000) | (directory ? OperatingSystem.IsMacOS() ? 0x100000 : x86Family ? 0x10000 : 0x4000 : 0);
        }
        /// <summary>
        /// Opens one component relative to an open parent. Names that could escape or span
        /// components (empty, dot, dot-dot, or containing a slash or NUL) are refused before the
        /// call. searchOnly adds a further platform flag for intermediate directories.
        /// </summary>
        internal static SafeFileHandle OpenRelativeWithoutLinks(SafeFileHandle parent, string name, bool directory, bool searchOnly = false)
        {
            if (name is "" or "." or ".." || name.Contains('/') || name.Contains('\0')) throw new IOException("The profile component is invalid.");
            var flags = ReadOnlyFlags(directory) | (searchOnly ? OperatingSystem.IsMacOS() ? 0x40000000 : 0x200000 : 0);
            var descriptor = openat(parent.DangerousGetHandle().ToInt32(), name, flags);
            if (descriptor < 0) throw new IOException("The profile component cannot be opened safely.");
            return new SafeFileHandle(descriptor, true);
        }
        /// <summary>
        /// Requires a canonical absolute path. On macOS it first tries one open with
        /// DarwinNoFollowAny and falls back only when that fails with EINVAL or ENOTSUP. Otherwise,
        /// and on other systems, it opens "/" and walks each component with openat, closing each
        /// parent once its child is open.
        /// </summary>
        internal static SafeFileHandle OpenPathWithoutLinks(string path, bool directory)
        {
            if (!Path.IsPathFullyQualified(path) || Path.GetFullPath(path) != path || path.Contains('\0')) throw new IOException("The profile path is not canonical.");
            const int DarwinNoFollowAny = 0x2000_0000, EINVAL = 22, ENOTSUP = 45;
            if (OperatingSystem.IsMacOS())
            {
                var directoryEnd = open(path, ReadOnlyFlags(directory) | DarwinNoFollowAny, 0);
                if (directoryEnd >= 0) return new(directoryEnd, true);
                var error = Marshal.GetLastPInvokeError();
                if (error is not EINVAL and not ENOTSUP) throw new IOException("The profile path cannot be opened safely.");
            }
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            SafeFileHandle current = OpenPath("/", true);
            try
            {
                for (var index = 0; index < parts.Length; index++)
                {
                    // Every component but the last is opened as a searchable directory; the last
                    // is opened as a directory only if requested.
                    var next = OpenRelativeWithoutLinks(current, parts[index], index < parts.Length - 1 || directory, index < parts.Length - 1);
                    current.Dispose();
                    current = next;
                }
                var result = current;
                // Clearing current hands ownership to the caller so the finally does not close the
                // returned handle.
                current = null!;
                return result;
            }
            finally { current?.Dispose(); }
        }
        /// <summary>
        /// Devices go through MacProfileVolumeIdentity.Resolve, so every identity comparison in a
        /// lease uses the resolved device, not the raw stat value.
        /// </summary>
        internal static FileIdentity Identity(SafeFileHandle handle)
        {
            var identity = RawIdentity(handle);
            return identity with { Device = MacProfileVolumeIdentity.Resolve(handle, identity.Device) };
        }
        /// <summary>
        /// Decodes fstat output at fixed offsets. macOS uses one layout on every architecture,
        /// while Linux uses one for arm64 and another otherwise; link count and mode are read at
        /// each layout's width and widened.
        /// </summary>
        internal static FileIdentity RawIdentity(SafeFileHandle handle)
        {
            var buffer = Marshal.AllocHGlobal(512);
            try
            {
                var status = UsesDarwinInode64 ? fstatDarwinInode64(handle.DangerousGetHandle().ToInt32(), buffer) : fstat(handle.DangerousGetHandle().ToInt32(), buffer);
                if (status != 0) throw new IOException("The profile file identity is unavailable.");
                if (OperatingSystem.IsMacOS()) return new((uint)Marshal.ReadInt32(buffer), (ulong)Marshal.ReadInt64(buffer, 8), (uint)Marshal.ReadInt32(buffer, 16), (ushort)Marshal.ReadInt16(buffer, 6), (ushort)Marshal.ReadInt16(buffer, 4));
                var arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
                var uid = (uint)Marshal.ReadInt32(buffer, arm64 ? 24 : 28);
                var links = arm64 ? (uint)Marshal.ReadInt32(buffer, 20) : (ulong)Marshal.ReadInt64(buffer, 16);
                var mode = Marshal.ReadInt32(buffer, arm64 ? 16 : 24);
                return new((ulong)Marshal.ReadInt64(buffer), (ulong)Marshal.ReadInt64(buffer, 8), uid, links, mode);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
    /// <summary>
    /// Holds the flock while the lock stream stays open. Members that touch the disk first
    /// revalidate the directories and the lock file against the identities captured at acquisition,
    /// and fail once the lease is disposed.
    /// </summary>
    public sealed class ProfileEpochLease : IReadOnlyProfileEpochLease
    {
        private readonly FileStream _stream;
        private readonly Native.FileIdentity _rootIdentity;
        private readonly Native.FileIdentity _coordinationIdentity;
        /// <summary>
        /// Set once by Dispose; ValidateIdentity then throws ObjectDisposedException, and a second
        /// Dispose does nothing.
        /// </summary>
        private bool _disposed;
        internal Native.FileIdentity Identity { get; }
        public string ProfileRoot { get; }
        public uint OwnerUid { get; }
        private string Coordination => Path.Combine(ProfileRoot, CoordinationDirectory);
        internal ProfileEpochLease(string root, uint uid, FileStream stream, Native.FileIdentity identity, Native.FileIdentity rootIdentity, Native.FileIdentity coordinationIdentity)
        { ProfileRoot = root; OwnerUid = uid; _stream = stream; Identity = identity; _rootIdentity = rootIdentity; _coordinationIdentity = coordinationIdentity; }
        /// <summary>
        /// Rechecks directory ownership and modes, then the device and inode of the root and
        /// coordination directory against the baseline. It then requires a fresh open of epoch.lock
        /// and the held stream to both report the original lock identity. The whole FileIdentity
        /// record is compared, so a change in owner, link count or mode on the lock also fails.
        /// </summary>
        public void ValidateIdentity()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ValidateDirectory(ProfileRoot, OwnerUid, false);
            ValidateDirectory(Coordination, OwnerUid, true);
            using var currentRoot = Native.OpenPath(ProfileRoot, true);
            using var currentCoordination = Native.OpenPath(Coordination, true);
            var rootIdentity = Native.Identity(currentRoot);
            var coordinationIdentity = Native.Identity(currentCoordination);
            if (rootIdentity.Device != _rootIdentity.Device || rootIdentity.Inode != _rootIdentity.Inode || coordinationIdentity.Device != _coordinationIdentity.Device || coordinationIdentity.Inode != _coordinationIdentity.Inode) throw new InvalidDataException("The profile lease directories were replaced.");
            using var current = OpenPrivateFile(Path.Combine(Coordination, "epoch.lock"), OwnerUid);
            if (Native.Identity(current.SafeFileHandle) != Identity || Native.Identity(_stream.SafeFileHandle) != Identity) throw new InvalidDataException("The persistent profile lock was replaced.");
        }
        /// <summary>
        /// Validates first, so a captured identity reflects directories that were just confirmed
        /// unchanged.
        /// </summary>
        public ProfileEpochLeaseIdentity CaptureIdentity()
        {
            ValidateIdentity();
            return new(ProfileRoot, OwnerUid, _rootIdentity.Device, _rootIdentity.Inode, _coordinationIdentity.Device, _coordinationIdentity.Inode, Identity.Device, Identity.Inode);
        }
        /// <summary>
        /// Requires the freshly captured identity to compare equal to expected; any replaced
        /// directory or lock file fails.
        /// </summary>
        public void ValidateExpectedIdentity(ProfileEpochLeaseIdentity expected)
        {
            ValidateLeaseIdentity(expected);
            if (CaptureIdentity() != expected) throw new InvalidDataException("The profile lease custody changed.");
        }
        /// <summary>
        /// A missing fence file yields the legacy snapshot: "missing", no hash, no generation,
        /// version 0. The parent is validated as private only if it exists, so a profile without
        /// that directory reads as missing.
        /// </summary>
        public ProfileFenceSnapshot ReadFence()
        {
            ValidateIdentity();
            var path = Path.Combine(ProfileRoot, FenceRelativePath);
            ValidateChain(path);
            var parent = Path.GetDirectoryName(path)!;
            if (Native.PathExists(parent)) ValidateDirectory(parent, OwnerUid, true);
            if (!Native.PathExists(path)) return new("missing", null, null, 0);
            return ParseFence(ReadPrivate(path, OwnerUid));
        }
        /// <summary>
        /// Accepts exactly three distinct properties: schemaVersion 1, minimumReaderVersion above
        /// 0, and a non-empty GUID generation in canonical lowercase "D" form. The snapshot hash
        /// covers the raw bytes, so any reformatting changes it. Parse and property-access errors
        /// are rewrapped as InvalidDataException.
        /// </summary>
        internal static ProfileFenceSnapshot ParseFence(byte[] bytes)
        {
            try
            {
                using var document = JsonDocument.Parse(bytes);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The custody fence is invalid.");
                var fields = document.RootElement.EnumerateObject().ToArray();
                // The distinct-name count rejects a document that repeats a key, even when each
                // name is allowed.
                if (fields.Length != 3 || fields.Select(static field => field.Name).Distinct(StringComparer.Ordinal).Count() != 3 || fields.Any(static field => field.Name is not ("schemaVersion" or "minimumReaderVersion" or "generation")) || document.RootElement.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion) is false || schemaVersion != 1 || !document.RootElement.GetProperty("minimumReaderVersion").TryGetInt32(out var minimumReaderVersion) || minimumReaderVersion <= LegacyReaderVersion) throw new InvalidDataException("The custody fence schema is invalid.");
                var generationText = document.RootElement.GetProperty("generation").GetString();
                if (!Guid.TryParseExact(generationText, "D", out var generation) || generation == Guid.Empty || generation.ToString("D") != generationText) throw new InvalidDataException("The custody fence generation is invalid.");
                return new("present", Hash(bytes), generationText, minimumReaderVersion);
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException) { throw new InvalidDataException("The custody fence could not be parsed.", exception); }
        }
        /// <summary>
        /// Passes only when the current fence equals expected and expected is the legacy missing
        /// shape.
        /// </summary>
        public void ValidateLegacyFence(ProfileFenceSnapshot expected) { if (ReadFence() != expected || expected is not { State: "missing", MinimumReaderVersion: LegacyReaderVersion }) throw new InvalidDataException("Profile custody changed or requires a newer reader; rollback is inhibited."); }
        /// <summary>
        /// Negative versions are rejected. A missing fence is returned for any reader, but a
        /// present fence requiring more than readerVersion throws; for example, reader 0 against a
        /// fence requiring 1 throws.
        /// </summary>
        public ProfileFenceSnapshot ValidateReaderFence(int readerVersion = CurrentReaderVersion)
        {
            if (readerVersion < LegacyReaderVersion) throw new InvalidDataException("The custody reader version is invalid.");
            var fence = ReadFence();
            if (fence is { State: "present" } present && present.MinimumReaderVersion > readerVersion) throw new InvalidDataException("This profile requires a newer custody reader.");
            return fence;
        }
        /// <summary>
        /// The root sync is bracketed by identity checks, so both sides confirm the leased root was
        /// not replaced.
        /// </summary>
        public void FlushProfileDirectory() { ValidateIdentity(); SyncDirectory(ProfileRoot); ValidateIdentity(); }
        /// <summary>
        /// Compare-and-publish: the fence must still equal expected, no inhibition entry may exist,
        /// and generation must be a canonical lowercase non-empty GUID. The caller's delegate
        /// writes the JSON built here. The readback must show the same generation and version and a
        /// hash equal to that text's UTF-8 bytes, so the delegate must write the text unchanged.
        /// </summary>
        public ProfileFenceSnapshot CommitCustodyFence(ProfileFenceSnapshot expected, string generation, Func<string, bool> publishPrivateFence)
        {
            ArgumentNullException.ThrowIfNull(publishPrivateFence);
            ValidateIdentity();
            // Any entry in legacy-inhibitions, whatever its name, blocks the commit.
            if (ReadFence() != expected || HasLegacyInhibitions() || (expected.State != "missing" && expected.MinimumReaderVersion > CurrentReaderVersion) || !Guid.TryParseExact(generation, "D", out var parsedGeneration) || parsedGeneration == Guid.Empty || parsedGeneration.ToString("D") != generation) throw new InvalidDataException("The custody transition is stale or inhibited.");
            // Property names match the three ParseFence demands; minimumReaderVersion is always
            // CurrentReaderVersion.
            var text = JsonSerializer.Serialize(new { schemaVersion = 1, minimumReaderVersion = CurrentReaderVersion, generation });
            if (!publishPrivateFence(text)) throw new IOException("Custody fence could not be made durable.");
            ValidateIdentity();
            var readback = ReadFence();
            if (readback is not { State: "present", Generation: not null, MinimumReaderVersion: CurrentReaderVersion } output || output.Generation != parsedGeneration.ToString("D") || output.Sha256 != Hash(Encoding.UTF8.GetBytes(text))) throw new IOException("Custody fence readback did not match the committed generation.");
            return readback;
        }
        /// <summary>
        /// Idempotent per operation id: an existing record must match byte for byte. Otherwise the
        /// bytes go to a uniquely named .pending file that is created exclusively with user read
        /// and write and flushed. After a fresh identity check it is moved to the id's .json name
        /// without overwrite, the directory is synced, and the result is reread and compared.
        /// </summary>
        internal void PersistInhibition(Guid operation, byte[] bytes)
        {
            if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            ValidateIdentity();
            var directory = Path.Combine(Coordination, "legacy-inhibitions");
            ValidateDirectory(directory, OwnerUid, true);
            var path = Path.Combine(directory, operation.ToString("N") + ".json");
            if (File.Exists(path)) { if (!ReadPrivate(path, OwnerUid).AsSpan().SequenceEqual(bytes)) throw new InvalidDataException("The rollback inhibition changed."); return; }
            ValidateChain(path);
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pending");
            // The finally deletes the temporary file when it still exists, which covers a failure
            // before or during the move.
            try { using (var write = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) { write.Write(bytes); write.Flush(flushToDisk: true); } ValidateIdentity(); File.Move(temporary, path, false); SyncDirectory(directory); if (!ReadPrivate(path, OwnerUid).AsSpan().SequenceEqual(bytes)) throw new IOException("The rollback inhibition could not be verified."); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Rebuilds the expected record from the binding and this lease's own lock identity, so a
        /// binding presented under a different lock file fails. The file must match both the bound
        /// hash and a fresh serialization.
        /// </summary>
        public void ValidateInhibition(ProfileEpochBinding binding)
        {
            ValidateIdentity();
            var bytes = ReadPrivate(Path.Combine(Coordination, "legacy-inhibitions", binding.OperationId.ToString("N") + ".json"), OwnerUid);
            var expected = new LegacyInhibition(1, binding.OperationId, ProfileRoot, binding.InstallationRoot, OwnerUid, Identity.Device, Identity.Inode, binding.PriorReaderVersion, binding.TargetReaderVersion, binding.Fence);
            if (Hash(bytes) != binding.InhibitionSha256 || !bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected, JsonOptions))) throw new InvalidDataException("The operation-bound rollback inhibition cannot be verified.");
        }
        /// <summary>
        /// Counts any file or directory entry, including leftover .pending files.
        /// </summary>
        public bool HasLegacyInhibitions() { ValidateIdentity(); var directory = Path.Combine(Coordination, "legacy-inhibitions"); ValidateDirectory(directory, OwnerUid, true); return Directory.EnumerateFileSystemEntries(directory).Any(); }
        /// <summary>
        /// Closing the stream releases the flock taken on it.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; _stream.Dispose(); }
    }
    /// <summary>
    /// Property order here sets the serialized byte layout that ValidateInhibition reproduces and
    /// compares.
    /// </summary>
    internal sealed record LegacyInhibition(int SchemaVersion, Guid OperationId, string ProfileRoot, string InstallationRoot, uint OwnerUid, ulong LockDevice, ulong LockInode, int PriorReaderVersion, int TargetReaderVersion, ProfileFenceSnapshot Fence);
}
