/*
 * Coordinates custody of a profile directory on macOS and Linux through a persistent lock file in
 * a private coordination directory, held with flock. AcquireCoreAsync checks ownership and
 * permissions along the directory chain and creates the coordination layout on first use. It then
 * locks the file and returns a ProfileEpochLease, which rechecks its device and inode identities
 * before each later operation. The lease reads and commits a JSON custody fence that names a
 * minimum reader version, and it stores durable rollback inhibitions keyed by operation id.
 * PrepareRollbackAsync writes such an inhibition and returns a binding; AcquireRollbackAsync later
 * re-locks and verifies that the fence and the inhibition still match that binding.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.DesktopUpdate;

public static class ProfileEpochGuard
{
    /// <summary>
    /// Lower bound of the reader versions accepted by ValidateRollbackFence; a reader at this
    /// version only tolerates a missing fence.
    /// </summary>
    public const int LegacyReaderVersion = 0;
    /// <summary>
    /// Upper bound of the accepted reader versions, and the version written as both schemaVersion
    /// and minimumReaderVersion by CommitCustodyFence.
    /// </summary>
    public const int CurrentReaderVersion = 1;
    /// <summary>
    /// Created with owner-only permissions under the profile root; it holds epoch.lock and the
    /// legacy-inhibitions directory.
    /// </summary>
    public const string CoordinationDirectory = ".custody-coordination-v1";
    /// <summary>
    /// Resolved against the profile root by ReadFence; its parent directory must be private to the
    /// owner if it exists.
    /// </summary>
    public const string FenceRelativePath = "mac-own-key-custody-v1/fed1f7d0ac377c6538440a9a36bf1212543b2d501970125e9b31e2c87fc5ade7.secret";
    /// <summary>
    /// Caps the size of every coordination record read through ReadPrivate and of a serialized
    /// inhibition, and doubles as the FileStream buffer size in OpenPrivateFile.
    /// </summary>
    internal const int MaximumRecordBytes = 4096;
    /// <summary>
    /// The same options are used when an inhibition is written and when ValidateInhibition
    /// re-serializes the expected record, so both calls produce comparable bytes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Read-only view of a lease, handed out by AcquireReadOnly, which takes a shared lock instead
    /// of an exclusive one.
    /// </summary>
    public interface IReadOnlyProfileEpochLease : IDisposable
    {
        string ProfileRoot { get; }
        uint OwnerUid { get; }
        void ValidateIdentity();
        ProfileEpochLeaseIdentity CaptureIdentity();
        ProfileFenceSnapshot ReadFence();
    }

    /// <summary>
    /// Wraps a shared-lock lease and caches the first fence it reads, so repeated ReadFence calls
    /// do not touch the file system until the identity is revalidated or the wrapper is disposed.
    /// </summary>
    private sealed class ReadOnlyProfileEpochLease : IReadOnlyProfileEpochLease
    {
        private ProfileEpochLease lease;
        private ProfileFenceSnapshot? _cachedFence;

        public ReadOnlyProfileEpochLease(ProfileEpochLease lease) { this.lease = lease; }
        public string ProfileRoot => lease.ProfileRoot;
        public uint OwnerUid => lease.OwnerUid;
        public void ValidateIdentity()
        {
            // Dropping the cache before validating forces the next ReadFence to re-read the fence
            // after a fresh identity check.
            _cachedFence = null;
            lease.ValidateIdentity();
        }
        public ProfileEpochLeaseIdentity CaptureIdentity() { return lease.CaptureIdentity(); }
        /// <summary>
        /// The underlying ReadFence validates identity itself, so only the first call, or the first
        /// after ValidateIdentity, pays for that check.
        /// </summary>
        public ProfileFenceSnapshot ReadFence() { return _cachedFence ??= lease.ReadFence(); }
        public void Dispose()
        {
            _cachedFence = null;
            lease.Dispose();
        }
    }

    /// <summary>Captures custody identity while owner access still exists.</summary>
    public static async Task<ProfileEpochBinding> PrepareRollbackAsync(
        string profileRoot, Guid operationId, string installationRoot,
        CancellationToken cancellationToken)
    {
        // Both reader versions are 0, so ValidateRollbackFence accepts only a missing fence on
        // this path.
        return await PrepareRollbackCoreAsync(profileRoot, operationId, installationRoot,
            ProfileEpochGuard.LegacyReaderVersion, ProfileEpochGuard.LegacyReaderVersion,
            cancellationToken).ConfigureAwait(false);
    }

    public static Task<ProfileEpochBinding> PrepareRollbackAsync(
        string profileRoot, Guid operationId, string installationRoot,
        UpdateLauncherIdentity prior, UpdateLauncherIdentity target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prior);
        ArgumentNullException.ThrowIfNull(target);
        // Only the two macOS runtime identifiers are accepted, and both launchers must name the
        // same one; the reader versions passed on come from the launchers.
        if ((prior.PlatformRid is not ("osx-arm64" or "osx-x64")) || prior.PlatformRid != target.PlatformRid)
            throw new InvalidDataException("The verified launchers do not describe the same macOS platform.");
        return PrepareRollbackCoreAsync(profileRoot, operationId, installationRoot,
            prior.ProfileReaderVersion, target.ProfileReaderVersion, cancellationToken);
    }

    private static async Task<ProfileEpochBinding> PrepareRollbackCoreAsync(
        string profileRoot, Guid operationId, string installationRoot,
        int priorReaderVersion, int targetReaderVersion, CancellationToken cancellationToken)
    {
        // An empty operation id would collide with other operations in the inhibition file name,
        // and a relative installation root could not be compared later.
        if (operationId == Guid.Empty || !Path.IsPathFullyQualified(installationRoot))
            throw new InvalidDataException("Profile rollback ownership is invalid.");
        // The lease is exclusive and is released when this method returns; the binding returned
        // below is what lets AcquireRollbackAsync find the same lock file again by device and
        // inode.
        using var lease = await AcquireAsync(profileRoot, cancellationToken).ConfigureAwait(false);
        // The fence is read under the lock, so it is checked and recorded as one consistent
        // snapshot.
        var fence = lease.ReadFence();
        ValidateRollbackFence(fence, priorReaderVersion, targetReaderVersion);
        // The record pins the operation, the normalized root, the owner uid, the lock file
        // identity, both reader versions and the fence, so any later change to them makes
        // ValidateInhibition fail.
        var inhibition = new LegacyInhibition(1, operationId, lease.ProfileRoot,
            Path.GetFullPath(installationRoot), lease.OwnerUid, lease.Identity.Device,
            lease.Identity.Inode, priorReaderVersion, targetReaderVersion, fence);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(inhibition, JsonOptions);
        if (bytes.Length > MaximumRecordBytes)
            throw new InvalidDataException("Profile rollback binding exceeds its supported length.");
        // Idempotent for the same bytes: a second call with an identical record returns without
        // writing, and a differing record under the same operation id throws.
        lease.PersistInhibition(operationId, bytes);
        // The binding carries the SHA-256 of the exact persisted bytes, which ValidateInhibition
        // compares before the byte-for-byte check.
        return new ProfileEpochBinding(
            lease.ProfileRoot, lease.OwnerUid, lease.Identity.Device, lease.Identity.Inode,
            operationId, inhibition.InstallationRoot, priorReaderVersion, targetReaderVersion, fence, Hash(bytes));
    }

    /// <summary>Acquires the pre-native-rollback lock and verifies durable abort inhibition.</summary>
    public static async Task<ProfileEpochLease> AcquireRollbackAsync(
        ProfileEpochBinding binding, CancellationToken cancellationToken)
    {
        // Rejects malformed bindings before any file-system work, including fences whose reader
        // requirement the recorded versions cannot meet.
        ValidateBinding(binding);
        // Passing the recorded uid and lock identity turns acquisition into validation only: no
        // directories or lock file are created, and a replaced lock file fails before locking.
        var lease = await AcquireCoreAsync(binding.ProfileRoot, cancellationToken,
            binding.OwnerUid, binding.LockDevice, binding.LockInode).ConfigureAwait(false);
        try
        {
            // Record equality compares state, hash, generation and minimum reader version, so any
            // fence publication since PrepareRollbackAsync blocks the rollback.
            if (lease.ReadFence() != binding.Fence)
                throw new InvalidDataException("Profile custody changed; rollback is inhibited.");
            ValidateRollbackFence(binding.Fence, binding.PriorReaderVersion, binding.TargetReaderVersion);
            lease.ValidateInhibition(binding);
            return lease;
        }
        catch
        {
            // The lock is released on every failure so a rejected rollback never leaves the epoch
            // held.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Without an expected identity the call may create the coordination directory, the inhibitions
    /// directory and the lock file, and it uses the fixed ten-second wait.
    /// </summary>
    public static Task<ProfileEpochLease> AcquireAsync(string profileRoot, CancellationToken cancellationToken) =>
        AcquireCoreAsync(profileRoot, cancellationToken);

    public static async Task<ProfileEpochLease> AcquireAsync(ProfileEpochLeaseIdentity expected, CancellationToken cancellationToken)
    {
        ValidateLeaseIdentity(expected);
        var lease = await AcquireCoreAsync(expected.ProfileRoot, cancellationToken,
            expected.OwnerUid, expected.LockDevice, expected.LockInode).ConfigureAwait(false);
        try
        {
            // Compares the full captured tuple (root, uid, root, coordination and lock device and
            // inode), which is stricter than the lock-file check inside AcquireCoreAsync.
            if (lease.CapturedIdentity != expected)
                throw new InvalidDataException("The profile lease custody changed.");
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Blocks the caller; the timeout must lie in (0, 10] seconds or AcquireCoreAsync throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static ProfileEpochLease Acquire(string profileRoot, TimeSpan timeout) =>
        AcquireCoreAsync(profileRoot, CancellationToken.None, synchronousTimeout: timeout).GetAwaiter().GetResult();

    public static ProfileEpochLease Acquire(ProfileEpochLeaseIdentity expected, TimeSpan timeout)
    {
        ValidateLeaseIdentity(expected);
        var lease = AcquireCoreAsync(expected.ProfileRoot, CancellationToken.None,
            expected.OwnerUid, expected.LockDevice, expected.LockInode, timeout).GetAwaiter().GetResult();
        try
        {
            if (lease.CapturedIdentity != expected)
                throw new InvalidDataException("The profile lease custody changed.");
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes a shared lock, so several read-only observers can coexist, but none can coexist with
    /// an exclusive lease.
    /// </summary>
    public static IReadOnlyProfileEpochLease AcquireReadOnly(ProfileEpochLeaseIdentity expected, TimeSpan timeout)
    {
        ValidateLeaseIdentity(expected);
        var lease = AcquireCoreAsync(expected.ProfileRoot, CancellationToken.None,
            expected.OwnerUid, expected.LockDevice, expected.LockInode, timeout, readOnly: true).GetAwaiter().GetResult();
        try
        {
            if (lease.CapturedIdentity != expected)
                throw new InvalidDataException("The profile lease custody changed.");
            // The wrapper keeps the lease and disposes it in turn; on failure here the raw lease
            // is disposed instead.
            return new ReadOnlyProfileEpochLease(lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shared precondition of the identity-based acquisitions and of ValidateExpectedIdentity.
    /// </summary>
    private static void ValidateLeaseIdentity(ProfileEpochLeaseIdentity expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // The root must already be in Normalize form, for example "/private/tmp/p" rather than
        // "/tmp/p/", and a zero inode marks an identity that was never captured.
        if (expected.ProfileRoot != Normalize(expected.ProfileRoot) || expected.ProfileInode == 0 || expected.CoordinationInode == 0 || expected.LockInode == 0)
            throw new InvalidDataException("The profile lease identity is invalid.");
    }

    /// <summary>
    /// Single path behind every acquisition: a null expectedUid means first-use setup, a non-null
    /// one means validation against captured identities, and a non-null synchronousTimeout selects
    /// thread sleeps over async delays.
    /// </summary>
    private static async Task<ProfileEpochLease> AcquireCoreAsync(
        string profileRoot, CancellationToken cancellationToken,
        uint? expectedUid = null, ulong? expectedDevice = null, ulong? expectedInode = null,
        TimeSpan? synchronousTimeout = null, bool readOnly = false)
    {
        // A shared observer never creates coordination files, so it needs a captured identity to
        // check against.
        if (readOnly && expectedUid is null) throw new InvalidOperationException("A read-only epoch observer requires a captured identity.");
        if (synchronousTimeout is { } requested &&
            (requested <= TimeSpan.Zero || requested > TimeSpan.FromSeconds(10)))
            throw new ArgumentOutOfRangeException(nameof(synchronousTimeout));
        // The timestamp is taken before directory validation, so setup time counts against the
        // wait budget too.
        var started = Stopwatch.GetTimestamp();
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        // Normalizing first means every path built below, and the ProfileRoot stored on the lease,
        // uses the same canonical form.
        var root = Normalize(profileRoot);
        // Held in a local that is exchanged to null when released, so it is disposed exactly once,
        // whether before an async delay or in the finally block.
        IDisposable? validationScope = MacProfileVolumeIdentity.BeginValidationScope();
        try
        {
            MacProfileVolumeIdentity.EnsureConfigured(root);
            var uid = expectedUid ?? Native.GetEffectiveUserId();
            // The caller's effective uid must match the uid the profile is checked against, so a
            // captured identity from another user is rejected.
            if (uid != Native.GetEffectiveUserId()) throw new InvalidDataException("The profile belongs to another invoking user.");
            // The profile root may be readable by others but must be owned by the uid and have no
            // group or other write permission.
            ValidateDirectory(root, uid, privateDirectory: false);
            var coordination = Path.Combine(root, CoordinationDirectory);
            if (expectedUid is null)
            {
                // Created with mode 0700; ValidateDirectory then requires exactly that mode, so a
                // pre-existing directory with looser permissions fails instead of being accepted.
                if (!Directory.Exists(coordination))
                    Directory.CreateDirectory(coordination, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                ValidateDirectory(coordination, uid, privateDirectory: true);
                var inhibitions = Path.Combine(coordination, "legacy-inhibitions");
                if (!Directory.Exists(inhibitions))
                    Directory.CreateDirectory(inhibitions, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                ValidateDirectory(inhibitions, uid, privateDirectory: true);
                // The new directory entries are synced to disk, inner directory first, so they
                // survive a crash before the lock file is created.
                SyncDirectory(coordination);
                SyncDirectory(root);
            }
            else
            {
                // Validation-only callers require the layout to exist already; a missing directory
                // makes the open fail rather than be recreated.
                ValidateDirectory(coordination, uid, privateDirectory: true);
                ValidateDirectory(Path.Combine(coordination, "legacy-inhibitions"), uid, privateDirectory: true);
            }
            var lockPath = Path.Combine(coordination, "epoch.lock");
            // A validation-only connection must not create the persistent flock identity.
            if (expectedUid is null && !File.Exists(lockPath))
                try
                {
                    // CreateNew with mode 0600 produces exactly the regular file shape that
                    // OpenPrivateFile demands.
                    using var created = new FileStream(lockPath, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.ReadWrite,
                        Share = FileShare.ReadWrite,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    });
                    created.Flush(flushToDisk: true);
                    SyncDirectory(coordination);
                }
                catch (IOException) when (File.Exists(lockPath))
                {
                }
            // Root and coordination identities are captured by descriptor, not by path, and stored
            // on the lease for later replacement checks.
            using var rootHandle = Native.OpenPath(root, directory: true);
            using var coordinationHandle = Native.OpenPath(coordination, directory: true);
            var rootIdentity = Native.Identity(rootHandle);
            var coordinationIdentity = Native.Identity(coordinationHandle);
            // The lock file must be owned by uid, have exactly one link and mode 0600, so a
            // hard-linked or loosened file is refused before locking.
            var stream = OpenPrivateFile(lockPath, uid);
            try
            {
                var identity = Native.Identity(stream.SafeFileHandle);
                // Checked before locking, so a caller holding an old identity cannot lock a
                // replacement file.
                if (expectedUid is not null &&
                    (identity.Device != expectedDevice || identity.Inode != expectedInode))
                    throw new InvalidDataException("The persistent profile lock identity changed.");
                // The sync path uses the caller's timeout, while the async path always allows ten
                // seconds measured from started.
                var maximumWait = synchronousTimeout ?? TimeSpan.FromSeconds(10);
                // Non-blocking flock: operation 4|1 asks for a shared lock and 4|2 for an
                // exclusive one, and the loop retries until it succeeds or the budget runs out.
                while (Native.Flock(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), readOnly ? 4 | 1 : 4 | 2) != 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var error = Marshal.GetLastPInvokeError();
                    // 35 and 11 are the would-block codes on macOS and Linux and 4 is an
                    // interrupted call; any other error is treated as a hard failure without
                    // retrying.
                    if (error is not (35 or 4 or 11))
                        throw new IOException("The profile epoch is owned by another operation.");
                    // For example, with a 120 ms timeout and 100 ms already spent, remaining is 20
                    // ms, so the next sleep is 20 ms; on the following pass remaining is at most
                    // zero and the call throws.
                    var remaining = maximumWait - Stopwatch.GetElapsedTime(started);
                    if (remaining <= TimeSpan.Zero) throw new IOException("The profile epoch is owned by another operation.");
                    var wait = remaining < TimeSpan.FromMilliseconds(50) ? remaining : TimeSpan.FromMilliseconds(50);
                    if (synchronousTimeout is not null)
                    {
                        Thread.Sleep(wait);
                        continue;
                    }
                    // The validation scope is released before the first await so it is not held
                    // across a suspension; later iterations run without it.
                    Interlocked.Exchange(ref validationScope, null)?.Dispose();
                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                }
                // From here the lease owns the stream, and disposing the lease closes the
                // descriptor, which releases the flock.
                var result = new ProfileEpochLease(root, uid, stream, identity, rootIdentity, coordinationIdentity);
                // Re-resolves epoch.lock by path after locking, which detects a lock file that was
                // replaced between the open and the flock.
                result.ValidateIdentity();
                // Only writable leases initialize profile volume data; shared observers leave it
                // untouched.
                if (!readOnly) MacProfileVolumeIdentity.InitializeNewProfile(result.CaptureIdentity());
                return result;
            }
            catch { stream.Dispose(); throw; }
        }
        finally
        {
            Interlocked.Exchange(ref validationScope, null)?.Dispose();
        }
    }

    /// <summary>
    /// Structural checks only: operation id, canonical root, fully qualified installation root,
    /// non-zero lock inode and a 64-character hex hash.
    /// </summary>
    public static void ValidateBinding(ProfileEpochBinding binding)
    {
        if (binding.OperationId == Guid.Empty ||
            binding.ProfileRoot != Normalize(binding.ProfileRoot) ||
            string.IsNullOrWhiteSpace(binding.InstallationRoot) ||
            !Path.IsPathFullyQualified(binding.InstallationRoot) ||
            binding.LockInode == 0 ||
            string.IsNullOrEmpty(binding.InhibitionSha256) ||
            binding.InhibitionSha256.Length != 64 ||
            !binding.InhibitionSha256.All(Uri.IsHexDigit) || binding.Fence is null)
            throw new InvalidDataException("The profile epoch binding is invalid or requires a newer custody reader.");
        // The fence must still satisfy both recorded reader versions, so a binding whose fence a
        // legacy reader could not read is rejected.
        ValidateRollbackFence(binding.Fence, binding.PriorReaderVersion, binding.TargetReaderVersion);
    }

    private static void ValidateRollbackFence(ProfileFenceSnapshot fence, int priorReaderVersion, int targetReaderVersion)
    {
        // Both versions must lie between LegacyReaderVersion and CurrentReaderVersion, currently 0
        // to 1.
        if (priorReaderVersion is < ProfileEpochGuard.LegacyReaderVersion or > ProfileEpochGuard.CurrentReaderVersion ||
            targetReaderVersion is < ProfileEpochGuard.LegacyReaderVersion or > ProfileEpochGuard.CurrentReaderVersion)
            throw new InvalidDataException("The rollback reader capability is unsupported.");
        // A missing fence has exactly the shape ReadFence returns for an absent file, so any
        // reader version accepts it.
        if (fence.State == "missing" && fence.Sha256 is null && fence.Generation is null && fence.MinimumReaderVersion == 0) return;
        // A present fence needs a 64-digit hex hash, a canonical non-empty lowercase GUID
        // generation, and a minimum reader no higher than either version; for example minimum 1
        // with prior 0 and target 1 is rejected.
        if (fence.State == "present" && fence.Sha256 is { Length: 64 } &&
            fence.Sha256.All(char.IsAsciiHexDigit) &&
            Guid.TryParseExact(fence.Generation, "D", out var generation) &&
            generation != Guid.Empty &&
            generation.ToString("D") == fence.Generation &&
            fence.MinimumReaderVersion > 0 &&
            fence.MinimumReaderVersion <= priorReaderVersion &&
            fence.MinimumReaderVersion <= targetReaderVersion) return;
        throw new InvalidDataException("Profile custody requires a newer reader; rollback is inhibited.");
    }

    /// <summary>
    /// Yields a fully qualified, dot-free path without a trailing separator; on macOS, /tmp and
    /// /var are prefixed with /private, so "/tmp/p/" becomes "/private/tmp/p".
    /// </summary>
    internal static string Normalize(string path)
    {
        // A null, blank or relative path is rejected instead of being resolved against the current
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("The explicit profile root is invalid.");
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (OperatingSystem.IsMacOS() &&
            (path == "/var" || path.StartsWith("/var/", StringComparison.Ordinal) ||
             path == "/tmp" || path.StartsWith("/tmp/", StringComparison.Ordinal)))
            path = "/private" + path;
        return path;
    }

    /// <summary>
    /// Opens the directory without following a final link and checks owner, directory type and
    /// permissions through the open descriptor rather than by path.
    /// </summary>
    internal static void ValidateDirectory(string path, uint uid, bool privateDirectory)
    {
        ValidateChain(path);
        using var handle = Native.OpenPath(path, directory: true);
        var identity = Native.Identity(handle);
        // Type bits must be 0x4000 (directory); a private directory needs permission bits exactly
        // 0700 (448), while a public one only needs the group and other write bits (0x12) clear,
        // so 0755 passes and 0775 fails.
        if (identity.Uid != uid || (identity.Mode & 0xF000) != 0x4000 ||
            (privateDirectory
                ? (identity.Mode & 4095) != 448
                : (identity.Mode & 0x12) != 0))
            throw new InvalidDataException("Profile directory custody is unavailable.");
    }

    /// <summary>
    /// Walks from the path up to the file-system root and fails if any existing component is a
    /// symbolic link; components that do not exist yet are accepted.
    /// </summary>
    internal static void ValidateChain(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current))
        {
            // Components that are not directories are inspected as files, so the final component
            // of a file path is checked as well.
            var item = (FileSystemInfo)(Directory.Exists(current)
                ? new DirectoryInfo(current) : new FileInfo(current));
            if (item.LinkTarget is not null ||
                (OperatingSystem.IsWindows() && item.Exists &&
                 (item.Attributes & FileAttributes.ReparsePoint) != 0))
                throw new InvalidDataException("The profile coordination path contains a link.");
            var parent = Path.GetDirectoryName(current);
            // The loop condition already ends at the root, where GetDirectoryName returns null.
            if (parent == current) break;
        }
    }

    /// <summary>
    /// The returned stream owns the descriptor; on any rejection the descriptor is closed here
    /// before the exception propagates.
    /// </summary>
    internal static FileStream OpenPrivateFile(string path, uint uid)
    {
        ValidateChain(path);
        var handle = Native.OpenPath(path, directory: false);
        try
        {
            var identity = Native.Identity(handle);
            // Requires a regular file with mode exactly 0600 (0x8180), owned by uid and with a
            // single link, so a hard link that aliases the file elsewhere is refused.
            if (identity.Uid != uid || identity.Links != 1 ||
                (identity.Mode & 0xFFFF) != 0x8180)
                throw new InvalidDataException("Profile file custody is unavailable.");
            // Read access is enough for flock, which is why the same opener serves both record
            // reads and the lock file.
            return new FileStream(handle, FileAccess.Read, MaximumRecordBytes, isAsync: false);
        }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the whole record in one read, bounded to 1 through MaximumRecordBytes bytes.
    /// </summary>
    internal static byte[] ReadPrivate(string path, uint uid)
    {
        using var stream = OpenPrivateFile(path, uid);
        // An empty record is as invalid as an oversized one, so a truncated write is never parsed.
        if (stream.Length <= 0 || stream.Length > MaximumRecordBytes)
            throw new InvalidDataException("The profile coordination record length is invalid.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // A byte after the expected length means the file grew between the length query and the
        // read.
        if (stream.ReadByte() != -1)
            throw new InvalidDataException("The profile coordination record changed.");
        return bytes;
    }

    /// <summary>
    /// fsync on a directory descriptor makes newly created or renamed entries in it durable.
    /// </summary>
    internal static void SyncDirectory(string path)
    {
        using var handle = Native.OpenPath(path, directory: true);
        if (Native.Fsync(handle.DangerousGetHandle().ToInt32()) != 0)
            throw new IOException("Profile coordination could not be made durable.");
    }

    /// <summary>
    /// Lowercase hex, 64 characters, matching the form ValidateBinding and ValidateRollbackFence
    /// expect.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Serialized record stored per operation in legacy-inhibitions; ValidateInhibition rebuilds it
    /// from a binding and compares the serialized bytes.
    /// </summary>
    internal sealed record LegacyInhibition(
        int SchemaVersion, Guid OperationId, string ProfileRoot, string InstallationRoot,
        uint OwnerUid, ulong LockDevice, ulong LockInode,
        int PriorReaderVersion, int TargetReaderVersion, ProfileFenceSnapshot Fence);

    /// <summary>
    /// An acquired epoch: it holds the locked lock-file stream and the identities of the root, the
    /// coordination directory and the lock file captured at acquisition.
    /// </summary>
    public sealed class ProfileEpochLease : IReadOnlyProfileEpochLease
    {
        /// <summary>
        /// The open lock descriptor; keeping it open keeps the flock held.
        /// </summary>
        private readonly FileStream _stream;
        private bool _disposed;
        private readonly Native.FileIdentity _rootIdentity;
        private readonly Native.FileIdentity _coordinationIdentity;
        internal Native.FileIdentity Identity { get; }
        public string ProfileRoot { get; }
        public uint OwnerUid { get; }
        private string Coordination => Path.Combine(ProfileRoot, CoordinationDirectory);
        internal ProfileEpochLease(string root, uint uid, FileStream stream, Native.FileIdentity identity, Native.FileIdentity rootIdentity, Native.FileIdentity coordinationIdentity)
        {
            ProfileRoot = root;
            OwnerUid = uid;
            _stream = stream;
            Identity = identity;
            _rootIdentity = rootIdentity;
            _coordinationIdentity = coordinationIdentity;
        }
        internal bool IsDisposed => _disposed;
        /// <summary>
        /// Built from the stored identities without touching the disk; CaptureIdentity revalidates
        /// first.
        /// </summary>
        internal ProfileEpochLeaseIdentity CapturedIdentity =>
            new ProfileEpochLeaseIdentity(ProfileRoot, OwnerUid, _rootIdentity.Device, _rootIdentity.Inode,
                _coordinationIdentity.Device, _coordinationIdentity.Inode, Identity.Device, Identity.Inode);
        /// <summary>
        /// Re-checks the directory permissions, confirms both directories still have their captured
        /// device and inode, and confirms both the path and the held descriptor still resolve to
        /// the locked file.
        /// </summary>
        public void ValidateIdentity()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var scope = MacProfileVolumeIdentity.BeginValidationScope();
            ValidateDirectory(ProfileRoot, OwnerUid, privateDirectory: false);
            ValidateDirectory(Coordination, OwnerUid, privateDirectory: true);
            using var rootHandle = Native.OpenPath(ProfileRoot, directory: true);
            using var coordinationHandle = Native.OpenPath(Coordination, directory: true);
            var rootIdentity = Native.Identity(rootHandle);
            var coordinationIdentity = Native.Identity(coordinationHandle);
            if (rootIdentity.Device != _rootIdentity.Device || rootIdentity.Inode != _rootIdentity.Inode ||
                coordinationIdentity.Device != _coordinationIdentity.Device || coordinationIdentity.Inode != _coordinationIdentity.Inode)
                throw new InvalidDataException("The profile lease directories were replaced.");
            using var current = OpenPrivateFile(Path.Combine(Coordination, "epoch.lock"), OwnerUid);
            // Comparing the held stream too catches a change in the descriptor's own identity, not
            // just in the file at the path.
            if (Native.Identity(current.SafeFileHandle) != Identity || Native.Identity(_stream.SafeFileHandle) != Identity)
                throw new InvalidDataException("The persistent profile lock was replaced.");
        }
        public ProfileEpochLeaseIdentity CaptureIdentity()
        {
            ValidateIdentity();
            return CapturedIdentity;
        }
        /// <summary>
        /// Fails if the argument is malformed or if the freshly validated identity differs in any
        /// field.
        /// </summary>
        public void ValidateExpectedIdentity(ProfileEpochLeaseIdentity expected)
        {
            ValidateLeaseIdentity(expected);
            if (CaptureIdentity() != expected) throw new InvalidDataException("The profile lease custody changed.");
        }
        public ProfileFenceSnapshot ReadFence()
        {
            // Validation scope covers both the identity check and the fence read.
            using var scope = MacProfileVolumeIdentity.BeginValidationScope();
            ValidateIdentity();
            var path = Path.Combine(ProfileRoot, FenceRelativePath);
            ValidateChain(path);
            var directory = Path.GetDirectoryName(path)!;
            // A missing fence directory is allowed, but if it exists it must be private to the
            // owner.
            if (Native.PathExists(directory)) ValidateDirectory(directory, OwnerUid, privateDirectory: true);
            // This shape is the only missing form that ValidateRollbackFence and
            // ValidateLegacyFence accept.
            if (!Native.PathExists(path)) return new("missing", null, null, 0);
            return ParseFence(ReadPrivate(path, OwnerUid));
        }
        /// <summary>
        /// Accepts only an object with exactly schemaVersion 1, a positive minimumReaderVersion and
        /// a canonical generation; the returned hash covers the raw bytes, not a re-serialization.
        /// </summary>
        internal static ProfileFenceSnapshot ParseFence(byte[] bytes)
        {
            try
            {
                using var document = JsonDocument.Parse(bytes);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("The custody fence is invalid.");
                var fields = document.RootElement.EnumerateObject().ToArray();
                // JsonDocument keeps duplicate property names, so the distinct-name count rejects
                // a document that repeats a field while still having three entries.
                if (fields.Length != 3 ||
                    fields.Select(field => field.Name).Distinct(StringComparer.Ordinal).Count() != 3 ||
                    fields.Any(field => field.Name is not ("schemaVersion" or "minimumReaderVersion" or "generation")) ||
                    !document.RootElement.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1 ||
                    !document.RootElement.GetProperty("minimumReaderVersion").TryGetInt32(out var minimumReader) || minimumReader <= 0)
                    throw new InvalidDataException("The custody fence schema is invalid.");
                var generation = document.RootElement.GetProperty("generation").GetString();
                // The round-trip through ToString("D") rejects uppercase or otherwise
                // non-canonical spellings of the same GUID.
                if (!Guid.TryParseExact(generation, "D", out var parsedGeneration) ||
                    parsedGeneration == Guid.Empty ||
                    parsedGeneration.ToString("D") != generation)
                    throw new InvalidDataException("The custody fence generation is invalid.");
                return new("present", Hash(bytes), generation, minimumReader);
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                throw new InvalidDataException("The custody fence could not be parsed.", exception);
            }
        }
        /// <summary>
        /// Passes only when the current fence equals the expected snapshot and that snapshot is the
        /// missing fence.
        /// </summary>
        public void ValidateLegacyFence(ProfileFenceSnapshot expected)
        {
            if (ReadFence() != expected || expected.State != "missing" || expected.MinimumReaderVersion != 0)
                throw new InvalidDataException("Profile custody changed or requires a newer reader; rollback is inhibited.");
        }

        public ProfileFenceSnapshot ValidateReaderFence(int readerVersion = CurrentReaderVersion)
        {
            // A missing fence passes any non-negative version; a present one needs a minimum no
            // higher than readerVersion.
            if (readerVersion < 0) throw new InvalidDataException("The custody reader version is invalid.");
            var fence = ReadFence();
            if (fence.State == "present" && fence.MinimumReaderVersion > readerVersion)
                throw new InvalidDataException("This profile requires a newer custody reader.");
            return fence;
        }

        /// <summary>
        /// Makes the installer's common custody-directory entry durable and verifies the same
        /// identity tuple before publication.
        /// </summary>
        public void FlushProfileDirectory()
        {
            // Validating before and after the sync ensures the synced root is the same directory
            // the lease was acquired on.
            ValidateIdentity();
            SyncDirectory(ProfileRoot);
            ValidateIdentity();
        }

        /// <summary>
        /// Holds the owning lease through takeover inhibition re-read, durable publication,
        /// and result verification. Publishing outside this method would allow a legacy
        /// rollback claim to pass between the final fence comparison and the new fence write.
        /// </summary>
        public ProfileFenceSnapshot CommitCustodyFence(ProfileFenceSnapshot expected, string generation,
            Func<string, bool> publishPrivateFence)
        {
            // Must be called on an exclusive lease; the checks below refuse to publish when the
            // fence differs from expected or when any inhibition entry exists.
            ArgumentNullException.ThrowIfNull(publishPrivateFence);
            ValidateIdentity();
            // The && binds tighter than the ||, so the version check applies only to a present
            // expected fence whose minimum exceeds CurrentReaderVersion.
            if (ReadFence() != expected || HasLegacyInhibitions() ||
                expected.State != "missing" && expected.MinimumReaderVersion > CurrentReaderVersion ||
                !Guid.TryParseExact(generation, "D", out var parsed) || parsed == Guid.Empty ||
                parsed.ToString("D") != generation)
                throw new InvalidDataException("The custody transition is stale or inhibited.");
            // Produces {"schemaVersion":1,"minimumReaderVersion":1,"generation":...}; ParseFence
            // accepts it because it has exactly the three required fields.
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                schemaVersion = CurrentReaderVersion, minimumReaderVersion = CurrentReaderVersion,
                generation,
            });
            // The callback receives the JSON text and must store it at the fence path itself,
            // returning false if it cannot make it durable.
            if (!publishPrivateFence(json)) throw new IOException("Custody fence could not be made durable.");
            ValidateIdentity();
            var result = ReadFence();
            // The readback hash is compared with the UTF-8 bytes of json, so the callback must
            // write exactly those bytes with no added whitespace or newline.
            if (result.State != "present" || result.Generation != generation ||
                result.MinimumReaderVersion != CurrentReaderVersion ||
                result.Sha256 != Hash(Encoding.UTF8.GetBytes(json)))
                throw new IOException("Custody fence readback did not match the committed generation.");
            return result;
        }

        /// <summary>
        /// Writes to a .pending file with CreateNew and mode 0600, flushes it to disk, renames it
        /// into place without overwrite, syncs the directory and reads it back.
        /// </summary>
        internal void PersistInhibition(Guid operation, byte[] bytes)
        {
            if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            ValidateIdentity();
            var directory = Path.Combine(Coordination, "legacy-inhibitions");
            ValidateDirectory(directory, OwnerUid, privateDirectory: true);
            var path = Path.Combine(directory, operation.ToString("N") + ".json");
            // An existing record makes the call idempotent only when it holds identical bytes.
            if (File.Exists(path))
            {
                if (!ReadPrivate(path, OwnerUid).AsSpan().SequenceEqual(bytes))
                    throw new InvalidDataException("The rollback inhibition changed.");
                return;
            }
            ValidateChain(path);
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pending");
            try
            {
                using (var stream = new FileStream(temporary, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                }))
                {
                    stream.Write(bytes); stream.Flush(flushToDisk: true);
                }
                // The identity is checked again just before the rename so the record lands in the
                // coordination directory the lease still owns.
                ValidateIdentity(); File.Move(temporary, path, overwrite: false); SyncDirectory(directory);
                if (!ReadPrivate(path, OwnerUid).AsSpan().SequenceEqual(bytes))
                    throw new IOException("The rollback inhibition could not be verified.");
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Rebuilds the record the binding implies from this lease's own root, uid and lock
        /// identity, so a binding replayed against a different lock file fails.
        /// </summary>
        public void ValidateInhibition(ProfileEpochBinding binding)
        {
            ValidateIdentity();
            var path = Path.Combine(Coordination, "legacy-inhibitions", binding.OperationId.ToString("N") + ".json");
            var bytes = ReadPrivate(path, OwnerUid);
            var expected = new LegacyInhibition(1, binding.OperationId, ProfileRoot,
                binding.InstallationRoot, OwnerUid, Identity.Device, Identity.Inode,
                binding.PriorReaderVersion, binding.TargetReaderVersion, binding.Fence);
            // The hash check ties the file to the binding, and the byte comparison ties it to the
            // lease's current values.
            if (Hash(bytes) != binding.InhibitionSha256 || !bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected, JsonOptions)))
                throw new InvalidDataException("The operation-bound rollback inhibition cannot be verified.");
        }

        /// <summary>
        /// Any entry in the directory counts, including a leftover .pending file, and any one
        /// blocks CommitCustodyFence.
        /// </summary>
        public bool HasLegacyInhibitions()
        {
            ValidateIdentity();
            var directory = Path.Combine(Coordination, "legacy-inhibitions");
            ValidateDirectory(directory, OwnerUid, privateDirectory: true);
            return Directory.EnumerateFileSystemEntries(directory).Any();
        }

        public void Dispose()
        {
            // Idempotent; closing the stream releases the flock.
            if (_disposed) return; _disposed = true; _stream.Dispose();
        }
    }

    internal static class Native
    {
        /// <summary>
        /// These libc entry points resolve by name on both macOS and Linux; SetLastError lets
        /// callers read errno afterwards.
        /// </summary>
        [DllImport("libc", EntryPoint = "geteuid")] internal static extern uint GetEffectiveUserId();
        [DllImport("libc", EntryPoint = "flock", SetLastError = true)] internal static extern int Flock(int fd, int operation);
        [DllImport("libc", EntryPoint = "fsync", SetLastError = true)] internal static extern int Fsync(int fd);
        [DllImport("libc", EntryPoint = "open", SetLastError = true)] private static extern int Open(string path, int flags, int mode);
        [DllImport("libc", EntryPoint = "openat", SetLastError = true)] private static extern int OpenAt(int parent, string name, int flags);
        [DllImport("libc", EntryPoint = "fstat", SetLastError = true)] private static extern int Fstat(int fd, nint buffer);
        [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)] private static extern int DarwinInode64Fstat(int fd, nint buffer);
        [DllImport("libc", EntryPoint = "lstat", SetLastError = true)] private static extern int Lstat(string path, nint buffer);
        [DllImport("libc", EntryPoint = "lstat$INODE64", SetLastError = true)] private static extern int DarwinInode64Lstat(string path, nint buffer);
        /// <summary>
        /// On x64 macOS the 64-bit inode stat layout is exported under the $INODE64 symbol
        /// variants; other targets use the plain names.
        /// </summary>
        private static bool UsesDarwinInode64 => OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.X64;
        internal static bool PathExists(string path) => TryStatLink(path, out _);
        /// <summary>
        /// lstat does not follow a link at the last component, so PathExists is true for a dangling
        /// link too.
        /// </summary>
        internal static bool TryStatLink(string path, out LinkStat stat)
        {
            // 512 bytes exceeds the stat structure size on each supported target, and the fields
            // are read at fixed offsets of each layout.
            var buffer = Marshal.AllocHGlobal(512);
            try
            {
                if ((UsesDarwinInode64 ? DarwinInode64Lstat(path, buffer) : Lstat(path, buffer)) == 0)
                {
                    if (OperatingSystem.IsMacOS())
                        stat = new(
                            unchecked((uint)Marshal.ReadInt32(buffer)),
                            unchecked((ulong)Marshal.ReadInt64(buffer, 8)),
                            unchecked((uint)Marshal.ReadInt32(buffer, 16)),
                            unchecked((ushort)Marshal.ReadInt16(buffer, 6)),
                            unchecked((ushort)Marshal.ReadInt16(buffer, 4)),
                            Marshal.ReadInt64(buffer, 48), Marshal.ReadInt64(buffer, 56),
                            Marshal.ReadInt64(buffer, 96), Marshal.ReadInt64(buffer, 64), Marshal.ReadInt64(buffer, 72));
                    else
                    {
                        var arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
                        stat = new(
                            unchecked((ulong)Marshal.ReadInt64(buffer)), unchecked((ulong)Marshal.ReadInt64(buffer, 8)),
                            unchecked((uint)Marshal.ReadInt32(buffer, arm64 ? 24 : 28)),
                            unchecked((ulong)(arm64 ? (uint)Marshal.ReadInt32(buffer, 20) : Marshal.ReadInt64(buffer, 16))),
                            Marshal.ReadInt32(buffer, arm64 ? 16 : 24), 0, 0, 0, 0, 0);
                    }
                    return true;
                }
                // Only "no such file" (2) means absent; any other lstat failure throws instead of
                // reporting a missing path.
                if (Marshal.GetLastPInvokeError() == 2)
                {
                    stat = default;
                    return false;
                }
                throw new IOException("The profile custody path cannot be inspected.");
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Opens with no-follow, close-on-exec and, for directories, directory flags; values differ
        /// between macOS, x86 Linux and other Linux architectures, so each is picked per platform.
        /// </summary>
        internal static SafeFileHandle OpenPath(string path, bool directory)
        {
            var x86 = RuntimeInformation.ProcessArchitecture is Architecture.X86 or Architecture.X64;
            var nofollow = OperatingSystem.IsMacOS() ? 0x100 : x86 ? 0x2_0000 : 0x8000;
            var dir = OperatingSystem.IsMacOS() ? 0x10_0000 : x86 ? 0x1_0000 : 0x4000;
            var rdonly = OperatingSystem.IsMacOS() ? 0x4 : 0x800;
            var close = OperatingSystem.IsMacOS() ? 0x100_0000 : 0x8_0000;
            // No-follow affects only the final component; intermediate links are rejected
            // separately by ValidateChain.
            var fd = Open(path, nofollow | rdonly | close | (directory ? dir : 0), 0);
            if (fd < 0) throw new IOException("The profile coordination path cannot be opened safely.");
            return new SafeFileHandle(fd, ownsHandle: true);
        }
        private static int ReadOnlyFlags(bool directory)
        {
            var x86 = RuntimeInformation.ProcessArchitecture is Architecture.X86 or Architecture.X64;
            var nofollow = OperatingSystem.IsMacOS() ? 0x100 : x86 ? 0x2_0000 : 0x8000;
            var dir = OperatingSystem.IsMacOS() ? 0x10_0000 : x86 ? 0x1_0000 : 0x4000;
            var rdonly = OperatingSystem.IsMacOS() ? 0x4 : 0x800;
            var close = OperatingSystem.IsMacOS() ? 0x100_0000 : 0x8_0000;
            return nofollow | rdonly | close | (directory ? dir : 0);
        }

        /// <summary>
        /// Opens a single name relative to an open directory; names that could escape or span
        /// components are refused.
        /// </summary>
        internal static SafeFileHandle OpenRelativeWithoutLinks(SafeFileHandle parent, string name, bool directory, bool searchOnly = false)
        {
            if (name is "" or "." or ".." || name.Contains('/') || name.Contains('\0'))
                throw new IOException("The profile component is invalid.");
            // Components other than the last get an extra platform-specific flag.
            var flags = ReadOnlyFlags(directory) |
                (searchOnly ? OperatingSystem.IsMacOS() ? 0x4000_0000 : 0x20_0000 : 0);
            var descriptor = OpenAt(parent.DangerousGetHandle().ToInt32(), name, flags);
            if (descriptor < 0) throw new IOException("The profile component cannot be opened safely.");
            return new SafeFileHandle(descriptor, true);
        }

        internal static SafeFileHandle OpenPathWithoutLinks(string path, bool directory)
        {
            if (!Path.IsPathFullyQualified(path) || Path.GetFullPath(path) != path || path.Contains('\0'))
                throw new IOException("The profile path is not canonical.");
            if (OperatingSystem.IsMacOS())
            {
                // One open that rejects a link at any component; only the two errors checked below
                // fall back to the component walk, all others fail.
                var descriptor = Open(path, ReadOnlyFlags(directory) & ~/*O_NOFOLLOW*/0x100 | /*O_NOFOLLOW_ANY*/0x2000_0000, 0);
                if (descriptor >= 0) return new SafeFileHandle(descriptor, true);
                var error = Marshal.GetLastPInvokeError();
                if (error is not (22 or 45)) throw new IOException("The profile path cannot be opened safely.");
            }
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The walk starts at "/" and opens each segment relative to the previous descriptor
            // without following links, so no component can be a link.
            var current = OpenPath("/", directory: true);
            try
            {
                for (var index = 0; index < segments.Length; index++)
                {
                    // Every segment except the last opens as a directory; the last opens as a
                    // directory only when directory is true.
                    var next = OpenRelativeWithoutLinks(current, segments[index], index < segments.Length - 1 || directory, index < segments.Length - 1);
                    current.Dispose(); current = next;
                }
                // Setting current to null hands ownership to the caller so the finally block does
                // not close the returned handle.
                var result = current; current = null; return result;
            }
            finally { current?.Dispose(); }
        }
        /// <summary>
        /// The raw device number is passed to MacProfileVolumeIdentity.Resolve together with the
        /// handle, and its result replaces Device in every identity compared in this file.
        /// </summary>
        internal static FileIdentity Identity(SafeFileHandle handle)
        {
            var raw = RawIdentity(handle);
            return raw with { Device = MacProfileVolumeIdentity.Resolve(handle, raw.Device) };
        }
        internal static FileIdentity RawIdentity(SafeFileHandle handle)
        {
            var buffer = Marshal.AllocHGlobal(512);
            try
            {
                var fd = handle.DangerousGetHandle().ToInt32();
                // fstat on the descriptor reads the identity of the opened object, not of whatever
                // the path names now.
                if ((UsesDarwinInode64 ? DarwinInode64Fstat(fd, buffer) : Fstat(fd, buffer)) != 0) throw new IOException("The profile file identity is unavailable.");
                if (OperatingSystem.IsMacOS())
                    return new(unchecked((uint)Marshal.ReadInt32(buffer)), unchecked((ulong)Marshal.ReadInt64(buffer, 8)),
                        unchecked((uint)Marshal.ReadInt32(buffer, 16)), unchecked((ushort)Marshal.ReadInt16(buffer, 6)),
                        unchecked((ushort)Marshal.ReadInt16(buffer, 4)));
                var arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
                return new(unchecked((ulong)Marshal.ReadInt64(buffer)), unchecked((ulong)Marshal.ReadInt64(buffer, 8)),
                    unchecked((uint)Marshal.ReadInt32(buffer, arm64 ? 24 : 28)),
                    unchecked((ulong)(arm64 ? (uint)Marshal.ReadInt32(buffer, 20) : Marshal.ReadInt64(buffer, 16))),
                    Marshal.ReadInt32(buffer, arm64 ? 16 : 24));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Record value equality is what the != comparisons in ProfileEpochLease rely on.
        /// </summary>
        internal sealed record FileIdentity(ulong Device, ulong Inode, uint Uid, ulong Links, int Mode);
        /// <summary>
        /// The Linux branch of TryStatLink fills only the first five fields and leaves the times
        /// and size zero.
        /// </summary>
        internal readonly record struct LinkStat(ulong Device, ulong Inode, uint Uid, ulong Links, int Mode,
            long MtimeSec, long MtimeNsec, long Size, long CtimeSec = 0, long CtimeNsec = 0);
    }
}
