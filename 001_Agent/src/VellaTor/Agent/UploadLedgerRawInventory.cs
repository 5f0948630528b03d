/*
 * Captures a listing of one Linux ledger directory, anchored to open descriptors, and prints it as
 * one JSON line. Run checks the arguments and maps each outcome to an exit code. Capture builds an
 * OwnedScope that holds descriptors for procfs and for every directory from / down to the ledger.
 * It then takes nonblocking exclusive flocks on the identity companion and on ledger.lock, and
 * opens each listed entry through OpenPlainFile. ReadAll stats and hashes every open stream twice,
 * and Enumerate re-lists the directory between and after the passes, so any difference in roster,
 * identity, length or hash aborts with IOException. Identity checks all go through ReadObject,
 * whose FileObject equality covers device, inode, mode, link count and owner.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Agent;

/// <summary>
/// Linux-only raw upload-ledger inventory.
///
/// The caller supplies the absolute ledger directory path and this process
/// retains a descriptor for each directory from root to leaf. Each ledger
/// file is opened metadata-only and then reopened for data through the
/// procfs descriptor links, with SafeFileHandle owning every descriptor.
/// Entries are enumerated and file metadata/hashes are compared across two
/// full passes. Group/other-writable directories are refused unless they are
/// root-owned, sticky ancestors; symlinks, special files and hardlinked files
/// are hard refusals.
///
/// A successful report remains deliberately partial: it lists unreleased
/// lease descriptors and released/pending cleanup residue as present rather
/// than promising zero outstanding producers or physical cleanup.
/// </summary>
internal static class UploadLedgerRawInventory
{
    /// <summary>
    /// Enumerate checks this bound before adding a name, so exactly 4096 names are accepted and a
    /// further entry aborts the capture instead of truncating it.
    /// </summary>
    private const int MaxEntries = 4096;
    /// <summary>
    /// Per-file and running-total byte caps enforced by ReadAll before any bytes are hashed.
    /// </summary>
    private const long MaxFileBytes = 1024L * 1024;
    private const long MaxTotalBytes = 8L * 1024 * 1024;
    private const int AtFdcwd = -100, AtSymlinkNoFollow = 0x100, AtEmptyPath = 0x1000;
    /// <summary>
    /// Set of statx fields requested; ReadObject rejects any result whose returned Mask lacks one
    /// of these bits, so every FileObject field is backed by the kernel's answer.
    /// </summary>
    private const uint StatxRequired = 1u | 2u | 4u | 8u | 16u | 256u;
    /// <summary>
    /// Type bits are isolated with TypeMask and compared with these values in RequireRegular and
    /// RequireAncestor.
    /// </summary>
    private const ushort TypeMask = 0xf000, RegularFile = 0x8000, DirectoryFile = 0x4000;
    /// <summary>
    /// These open flags are used as constants on every architecture, whereas DirectoryFlag and
    /// NoFollowFlag below are chosen per ABI.
    /// </summary>
    private const int PathFlag = unchecked((int)0x00200000), CloseOnExecFlag = 0x80000, NonBlockFlag = 0x800;

    /// <summary>
    /// Fixed 256-byte buffer that statx writes into; only the fields at the listed offsets are read
    /// and the rest of the record is ignored.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct StatxInfo
    {
        [FieldOffset(0)] public uint Mask;
        [FieldOffset(16)] public uint Links;
        [FieldOffset(20)] public uint Uid;
        [FieldOffset(24)] public uint Gid;
        [FieldOffset(28)] public ushort Mode;
        [FieldOffset(32)] public ulong Inode;
        [FieldOffset(136)] public uint DeviceMajor;
        [FieldOffset(140)] public uint DeviceMinor;
    }

    /// <summary>
    /// Each import binds to libc by name; a missing library or symbol surfaces as
    /// DllNotFoundException or EntryPointNotFoundException, which Run reports as
    /// InventoryUnavailable.
    /// </summary>
    [DllImport("libc", SetLastError = true)] private static extern int statx(int directory,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, out StatxInfo info);
    [DllImport("libc", SetLastError = true)] private static extern int openat(int directory,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int flock(int fd, int operation);
    [DllImport("libc", SetLastError = true)] private static extern uint geteuid();
    [DllImport("libc", SetLastError = true)] private static extern uint getegid();
    [DllImport("libc", SetLastError = true)] private static extern int getpid();
    [DllImport("libc", SetLastError = true)] private static extern int fstatfs(SafeFileHandle handle, byte[] buffer);
    [DllImport("libc", SetLastError = true)] private static extern nint readlinkat(int directory,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, byte[] buffer, nuint size);

    internal static int Run(string[] args, TextWriter output)
    {
        // Requires exactly two arguments, the fixed verb and a fully qualified path; anything else
        // prints the usage text as InvalidRequest and returns 64 without touching the file system.
        if (args.Length != 2 || args[0] != "inventory-upload-budget" ||
            !Path.IsPathFullyQualified(args[1]))
        {
            Write(output, new
            {
                Status = "InvalidRequest",
                Detail = "VellaTor.Agent inventory-upload-budget <absolute-ledger-directory>",
                ProducerCoverageProven = false, RetirementAuthorized = false,
                RestartAdoptionAuthorized = false
            });
            return 64;
        }
        try
        {
            // Passing CancellationToken.None means Capture's cancellation checks never fire from
            // this entry point.
            Snapshot snapshot = Capture(args[1], CancellationToken.None);
            Write(output, new
            {
                Status = "RawInventoryOnly", Snapshot = snapshot,
                ProducerCoverageProven = false, RetirementAuthorized = false,
                RestartAdoptionAuthorized = false
            });
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or DllNotFoundException or EntryPointNotFoundException
            or ArgumentException)
        {
            Write(output, new
            {
                Status = "InventoryUnavailable", exception.Message,
                ProducerCoverageProven = false, RetirementAuthorized = false,
                RestartAdoptionAuthorized = false
            });
            return 74;
        }
    }

    /// <summary>
    /// Each report, including the anonymous-type ones, becomes a single JSON line, and every status
    /// carries the same three false authorization flags.
    /// </summary>
    private static void Write<T>(TextWriter output, T report) =>
        output.WriteLine(System.Text.Json.JsonSerializer.Serialize(report));

    /// <summary>
    /// Holds descriptors for procfs, its self/fd directory and each directory from / down to the
    /// ledger. It records each directory's FileObject at open time, so later checks can detect a
    /// swapped or renamed component. The effective uid and gid are fixed at construction and
    /// rechecked by AssertStillNamed.
    /// </summary>
    private sealed class OwnedScope : IDisposable
    {
        /// <summary>
        /// Index 0 is the root directory and the last entry is the ledger. Parent is the descriptor
        /// the leaf was opened relative to (AtFdcwd for root), and Path is the cumulative display
        /// path.
        /// </summary>
        private readonly List<(int Parent, string Leaf, SafeFileHandle Handle, FileObject Object, string Path)> _chain = [];
        private SafeFileHandle? _proc, _procFd;
        internal uint Uid { get; } = geteuid();
        internal uint Gid { get; } = getegid();
        internal int LedgerFd => Fd(_chain[^1].Handle);
        /// <summary>
        /// Always valid after construction, because the constructor refuses a path with no names
        /// below root, so the chain has at least two entries.
        /// </summary>
        internal int ParentFd => Fd(_chain[^2].Handle);
        internal string Leaf => _chain[^1].Leaf;
        internal FileObject DirectoryObject => _chain[^1].Object;
        /// <summary>
        /// Builds a fresh read-only array on each access, listing the root and every directory down
        /// to and including the ledger.
        /// </summary>
        internal IReadOnlyList<Ancestor> Ancestors =>
            Array.AsReadOnly(_chain.Select(item => new Ancestor(item.Path, item.Object)).ToArray());
        /// <summary>
        /// Listing goes through this procfs link, so Enumerate reads the retained ledger descriptor
        /// rather than re-resolving the original path.
        /// </summary>
        internal string EnumerationPath => "/proc/self/fd/" + LedgerFd;

        internal OwnedScope(string path)
        {
            try
            {
                // Controlled startup inversion: trust procfs before using
                // any other descriptor. Every /proc open below is checked
                // against this retained procfs directory object.
                _proc = OpenAt(AtFdcwd, "/proc", DirectoryFlag | NoFollowFlag | CloseOnExecFlag);
                AssertProcCurrent();
                _procFd = OpenAt(Fd(_proc), "self/fd",
                    DirectoryFlag | NoFollowFlag | CloseOnExecFlag);
                AssertProcFilesystem(_procFd);
                Retain(AtFdcwd, "/", "/");
                RequireAncestor(_chain[0].Object, Uid, false);
                // For "/srv/ledger" the names are srv and ledger; the loop retains "/srv" and then
                // "/srv/ledger", each opened relative to the previous descriptor. An input of "/"
                // yields no names and is refused, as is a depth above 128.
                string[] names = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (names.Length is 0 or > 128)
                    throw new IOException("Raw inventory scope is invalid or exceeds ancestor bound.");
                string displayed = "";
                for (int index = 0; index < names.Length; index++)
                {
                    int parent = Fd(_chain[^1].Handle);
                    displayed += "/" + names[index];
                    Retain(parent, names[index], displayed);
                    // Only the last, ledger directory must be owned by the effective user;
                    // intermediate directories may instead be root-owned.
                    RequireAncestor(_chain[^1].Object, Uid, index == names.Length - 1);
                }
                AssertStillNamed();
            }
            catch
            {
                // The chain may be partial and the procfs handles may be null at this point;
                // Dispose handles both cases, so descriptors opened before the failure are closed.
                Dispose();
                throw;
            }
        }

        private void Retain(int parent, string leaf, string path)
        {
            // Opened path-only, as a directory and without following a final symlink, so a
            // symlinked or non-directory component makes the open fail instead of being traversed.
            SafeFileHandle handle = OpenAt(parent, leaf, PathFlag | DirectoryFlag | NoFollowFlag | CloseOnExecFlag);
            // If statx fails, the handle is not yet in _chain, so it is closed here before
            // rethrowing.
            try { _chain.Add((parent, leaf, handle, ReadObject(Fd(handle), "", AtEmptyPath), path)); }
            catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Turns a path-only metadata descriptor into a data descriptor by opening its number as a
        /// name inside the retained self/fd directory, so no file-system path is resolved again.
        /// The write argument selects the access value used for gate files, which FileStream later
        /// wraps as ReadWrite.
        /// </summary>
        internal SafeFileHandle OpenData(SafeFileHandle metadata, bool write)
        {
            AssertProcCurrent();
            return OpenAt(Fd(_procFd!), Fd(metadata).ToString(CultureInfo.InvariantCulture),
                (write ? 2 : 0) | NonBlockFlag | CloseOnExecFlag);
        }

        internal void AssertStillNamed()
        {
            // A change of effective uid or gid since construction would invalidate every ownership
            // check made against Uid, so it aborts.
            if (geteuid() != Uid || getegid() != Gid)
                throw new IOException("Raw inventory effective user/group changed.");
            // Each retained directory must still match its recorded FileObject both through its
            // own descriptor and through a no-follow lookup of its leaf in the parent. A rename,
            // replacement, chmod or chown of any component therefore fails.
            foreach (var item in _chain)
            {
                // One descriptor-relative leaf name, never a path containing ../ etc.
                if (item.Object != ReadObject(Fd(item.Handle), "", AtEmptyPath) ||
                    item.Object != ReadObject(item.Parent, item.Leaf, AtSymlinkNoFollow))
                {
                    throw new IOException("Raw inventory retained ancestor/directory identity changed.");
                }
            }
            AssertProcCurrent();
        }

        private void AssertProcCurrent()
        {
            AssertProcFilesystem(_proc!);
            // The retained /proc and self/fd descriptors must still be the objects that the
            // absolute and relative names currently reach.
            if (ReadObject(Fd(_proc!), "", AtEmptyPath) != ReadObject(AtFdcwd, "/proc", AtSymlinkNoFollow) ||
                (_procFd is not null && ReadObject(Fd(_procFd), "", AtEmptyPath) !=
                    ReadObject(Fd(_proc!), "self/fd", AtSymlinkNoFollow)))
            {
                throw new IOException("Raw inventory current procfs directory identity changed.");
            }
            // Require descriptor-relative procfs links to reflect this process
            // while procfs is current: the retained procfs "self" link must
            // name this PID.
            byte[] target = new byte[64];
            // readlinkat does not terminate the buffer, so only the returned count is decoded. An
            // error, an empty result, or 64 or more bytes (possibly truncated) is refused.
            long bytes = readlinkat(Fd(_proc!), "self", target, (nuint)target.Length).ToInt64();
            if (bytes <= 0 || bytes >= target.Length ||
                System.Text.Encoding.ASCII.GetString(target, 0, (int)bytes) !=
                    getpid().ToString(CultureInfo.InvariantCulture))
            {
                throw new IOException("Raw inventory requires verified current-process procfs descriptor links.");
            }
        }

        private static void AssertProcFilesystem(SafeFileHandle handle)
        {
            // fstatfs fills the buffer, and its first eight bytes are read as the filesystem type
            // and compared with the procfs magic value.
            var buffer = new byte[256]; const long ProcSuperMagic = 0x9fa0;
            if (fstatfs(handle, buffer) != 0 || BitConverter.ToInt64(buffer, 0) != ProcSuperMagic)
                throw new IOException("Raw inventory fd reopening requires actual procfs.");
        }

        public void Dispose()
        {
            // Handles close in reverse chain order, ledger first and root last, then self/fd and
            // /proc; procfs fields left null by a failed constructor are skipped.
            for (int index = _chain.Count - 1; index >= 0; index--) _chain[index].Handle.Dispose();
            _procFd?.Dispose(); _proc?.Dispose();
        }
    }

    /// <summary>
    /// Record value equality makes any change in device, inode, mode bits, link count, uid or gid
    /// count as a different object in every comparison.
    /// </summary>
    internal sealed record FileObject(uint DeviceMajor, uint DeviceMinor,
        ulong Inode, ushort Mode, uint Links, uint Uid, uint Gid);
    internal sealed record Ancestor(string Path, FileObject Object);
    internal sealed record Entry(string Name, FileObject Object, long Bytes,
        string Sha256, string Kind);
    internal sealed record Snapshot(string LedgerDirectory, FileObject DirectoryObject,
        uint EffectiveUid, uint EffectiveGid, IReadOnlyList<Ancestor> Ancestors,
        IReadOnlyList<Entry> Entries, string Digest, IReadOnlyList<string> Diagnostics)
    {
        /// <summary>
        /// Fixed values: a Snapshot is only built after both passes matched, and it never claims
        /// producer coverage or authorization.
        /// </summary>
        public bool StableRawObservation => true;
        public bool ProducerCoverageProven => false;
        public bool RetirementAuthorized => false;
        public bool RestartAdoptionAuthorized => false;
    }

    internal static Snapshot Capture(
        string ledgerDirectory,
        CancellationToken token,
        Action<string>? checkpoint = null)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Raw upload inventory requires Linux statx.");
        if (!Path.IsPathFullyQualified(ledgerDirectory))
            throw new IOException("An exact absolute ledger directory is required.");
        // GetFullPath collapses . and .. segments and trailing separators are trimmed, so
        // "/srv/ledger/" and "/srv/x/../ledger" both become "/srv/ledger" before any descriptor is
        // opened.
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ledgerDirectory));
        token.ThrowIfCancellationRequested();
        using var scope = new OwnedScope(path);
        uint uid = scope.Uid;
        // The identity companion's exclusive lock is taken before the
        // ledger's own exclusive lock.
        using var identityGate = OpenPlainFile(scope, scope.ParentFd, scope.Leaf + ".identity.lock",
            uid, exclusiveGate: true, checkpoint);
        // ledger.lock is opened relative to the ledger descriptor and the identity companion
        // relative to its parent. Both use nonblocking exclusive flock, so a contended gate aborts
        // at once.
        using var ledgerGate = OpenPlainFile(scope, scope.LedgerFd, "ledger.lock", uid,
            exclusiveGate: true, checkpoint);
        // The roster may include subdirectories or other non-regular names; OpenPlainFile refuses
        // them, which aborts the whole capture.
        string[] expected = Enumerate(scope, checkpoint);
        var opened = new List<(string Name, int Parent, string Leaf, FileStream Stream)>();
        try
        {
            // The identity companion sits beside the ledger, so its entry is named identity-lock
            // and its parent is the ledger's parent directory.
            opened.Add(("identity-lock", scope.ParentFd, scope.Leaf + ".identity.lock", identityGate));
            foreach (string name in expected)
            {
                token.ThrowIfCancellationRequested();
                // ledger.lock reuses the gate stream that already holds the flock instead of being
                // opened a second time.
                FileStream stream = name == "ledger.lock" ? ledgerGate :
                    OpenPlainFile(scope, scope.LedgerFd, name, uid, exclusiveGate: false, checkpoint);
                opened.Add(("ledger/" + name, scope.LedgerFd, name, stream));
            }
            var first = ReadAll(opened, uid, token);
            checkpoint?.Invoke("after-first-pass");
            token.ThrowIfCancellationRequested();
            string[] items = Enumerate(scope); // roster pass independent of hashing
            // Compares sorted arrays ordinally, so any name added, removed or renamed since the
            // first listing aborts.
            if (!expected.SequenceEqual(items, StringComparer.Ordinal))
                throw new IOException("Raw inventory entry roster changed under the ledger gates.");
            var second = ReadAll(opened, uid, token);
            // Entry equality covers name, FileObject, length, hash and kind, so a rewrite that
            // keeps the same length still differs by its hash.
            if (!first.SequenceEqual(second))
                throw new IOException("Raw inventory file identity, bytes or mode changed.");
            checkpoint?.Invoke("after-second-pass");
            token.ThrowIfCancellationRequested();
            if (!expected.SequenceEqual(Enumerate(scope), StringComparer.Ordinal))
                throw new IOException("Raw inventory entry roster changed during final hashing.");
            scope.AssertStillNamed();
            // Entries come from the first pass, which has just been shown identical to the second.
            var entries = new ReadOnlyCollection<Entry>(first.ToArray());
            var diagnostics = new List<string>
            {
                "CanonicalLaunchInhibitionNotEstablished",
                "CompleteCurrentProducerCustodyNotEstablished",
                "UncoveredOrUninspectableManualProducersCannotBeRetired",
                "ScopeAliasesAndNamespacesNotCertified",
                "PhysicalCleanupAndChargeReleaseNotCertified",
                "ProductionRestartAdoptionControllerNotWired"
            };
            // SingleOrDefault allows ledger.id to be absent, while identity-lock is always present
            // because Capture adds it first. Identity counts as consistent only when both are
            // exactly 33 bytes with equal SHA-256; otherwise only a diagnostic is added and the
            // raw entries stay unchanged.
            var identity = entries.SingleOrDefault(entry => entry.Name == "ledger/ledger.id");
            var identityLock = entries.Single(entry => entry.Name == "identity-lock");
            // Raw identity bytes are never promoted to durable identity evidence:
            // missing or inconsistent content remains raw evidence only.
            if (identity is null || identity.Bytes != 33 || identityLock.Bytes != 33 ||
                identity.Sha256 != identityLock.Sha256)
            {
                diagnostics.Add("LedgerIdentityMissingOrInconsistentRawBytesPreserved");
            }
            if (entries.Any(entry => entry.Kind == "LeaseFenceOwnershipUnclassified"))
            {
                diagnostics.Add("LeaseOwnerRecordsRemainUnclassifiedUnknownForRetirement");
            }
            // Hashes the JSON of path, directory object, effective ids, ancestors and entries, so
            // diagnostics are excluded from the digest while any change in those fields changes
            // the lowercase hex value.
            string digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
                {
                    LedgerDirectory = path, scope.DirectoryObject, uid, scope.Gid,
                    scope.Ancestors, entries
                }))).ToLowerInvariant();
            return new Snapshot(path, scope.DirectoryObject, uid, scope.Gid, scope.Ancestors,
                entries, digest, diagnostics.AsReadOnly());
        }
        finally
        {
            // Only the per-entry streams close here. The two gate streams are disposed afterwards
            // by their using declarations, which release the flocks before the OwnedScope closes
            // the directory descriptors.
            foreach (var item in opened)
                if (!ReferenceEquals(item.Stream, identityGate) && !ReferenceEquals(item.Stream, ledgerGate))
                    item.Stream.Dispose();
        }
    }

    private static string[] Enumerate(OwnedScope scope, Action<string>? checkpoint = null)
    {
        // Directory identity is asserted before and after listing, so the names are tied to the
        // still-named ledger directory.
        scope.AssertStillNamed();
        var items = new List<string>();
        foreach (string full in Directory.EnumerateFileSystemEntries(scope.EnumerationPath))
        {
            checkpoint?.Invoke("enumerating-entry");
            if (items.Count == MaxEntries)
                throw new IOException("Raw inventory exceeds its complete-entry bound; no truncated snapshot is issued.");
            items.Add(Path.GetFileName(full));
        }
        scope.AssertStillNamed();
        // An ordinal sort makes rosters from separate calls comparable whatever order the
        // enumeration returned.
        items.Sort(StringComparer.Ordinal);
        return items.ToArray();
    }

    private static List<Entry> ReadAll(
        List<(string Name, int Parent, string Leaf, FileStream Stream)> opened,
        uint uid, CancellationToken token)
    {
        var entries = new List<Entry>();
        long total = 0;
        foreach (var item in opened)
        {
            token.ThrowIfCancellationRequested();
            // Each stream is stat'ed through its own descriptor and then compared with a no-follow
            // lookup of its leaf in the recorded parent, so a renamed or replaced name is
            // detected.
            FileObject file = ReadObject(item.Stream.SafeFileHandle.DangerousGetHandle().ToInt32(), "", AtEmptyPath);
            RequireRegular(file, uid);
            if (file != ReadObject(item.Parent, item.Leaf, AtSymlinkNoFollow))
                throw new IOException("Raw inventory path no longer names the exact opened file object.");
            long length = item.Stream.Length;
            // The total test is written as a subtraction so the sum cannot overflow. With 7.5 MiB
            // already counted, a 0.75 MiB file fails because only 0.5 MiB remains.
            if (length > MaxFileBytes || length > MaxTotalBytes - total)
                throw new IOException("Raw inventory exceeds its file/total byte bound; no truncated digest is issued.");
            total += length;
            // The position is reset because the second pass reads the same streams the first pass
            // already consumed.
            item.Stream.Position = 0;
            using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            byte[] buffer = new byte[8192];
            long remaining = length;
            while (remaining > 0)
            {
                token.ThrowIfCancellationRequested();
                // Reads never go past the recorded length: a 20000-byte file is read as 8192, 8192
                // and 3616 bytes. A zero-byte read before then means the file shrank.
                int bytes = item.Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (bytes == 0) throw new IOException("Raw inventory file shortened during capture.");
                hasher.AppendData(buffer, 0, bytes);
                remaining -= bytes;
            }
            // Trailing extra bytes, a changed length, or a changed identity by descriptor or by
            // name after hashing all count as modification.
            if (item.Stream.ReadByte() != -1 || item.Stream.Length != length ||
                file != ReadObject(item.Parent, item.Leaf, AtSymlinkNoFollow) ||
                file != ReadObject(item.Stream.SafeFileHandle.DangerousGetHandle().ToInt32(), "",
                    AtEmptyPath))
            {
                throw new IOException("Raw inventory file changed while hashing.");
            }
            // Kind comes only from the name: ledger/a.lease becomes
            // LeaseFenceOwnershipUnclassified, ledger/b.released becomes ReleasedCleanupResidue,
            // and anything unmatched becomes RawLedgerEntry.
            string kind = item.Name == "identity-lock" ? "IdentityLock" :
                item.Name.EndsWith(".lease", StringComparison.Ordinal) ? "LeaseFenceOwnershipUnclassified" :
                item.Name.EndsWith(".released", StringComparison.Ordinal) ? "ReleasedCleanupResidue" :
                item.Name.EndsWith(".pending", StringComparison.Ordinal) ? "AtomicPublicationResidue" :
                "RawLedgerEntry";
            entries.Add(new Entry(item.Name, file, length,
                Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant(), kind));
        }
        return entries;
    }

    private static FileStream OpenPlainFile(
        OwnedScope scope, int parentFd, string leaf, uint uid, bool exclusiveGate,
        Action<string>? checkpoint)
    {
        // The name is stat'ed without following symlinks, opened path-only, and the descriptor is
        // stat'ed again. All three must agree before any data access, so a swap between lookup and
        // open is refused.
        FileObject before = ReadObject(parentFd, leaf, AtSymlinkNoFollow);
        RequireRegular(before, uid);
        checkpoint?.Invoke("before-open:" + leaf);
        using var metadata = OpenAt(parentFd, leaf, PathFlag | NoFollowFlag | CloseOnExecFlag);
        FileObject opened = ReadObject(Fd(metadata), "", AtEmptyPath);
        RequireRegular(opened, uid);
        if (opened != before || opened != ReadObject(parentFd, leaf, AtSymlinkNoFollow))
            throw new IOException("Raw inventory opened a different file object.");
        // The data descriptor comes from reopening the metadata descriptor through procfs, and is
        // checked once more against both the name and the earlier object.
        var handle = scope.OpenData(metadata, exclusiveGate);
        try
        {
            if (opened != ReadObject(Fd(handle), "", AtEmptyPath) ||
                opened != ReadObject(parentFd, leaf, AtSymlinkNoFollow))
                throw new IOException("Raw inventory data descriptor changed identity.");
            // Only gate files are locked, with an exclusive nonblocking flock; failure throws
            // instead of waiting.
            const int Exclusive = 2, NonBlock = 4;
            if (exclusiveGate && flock(Fd(handle), Exclusive | NonBlock) != 0)
                throw new IOException("Raw inventory existing ledger gate is contended or locking is unavailable.");
            // The FileStream takes ownership of the handle; the catch disposes the handle only
            // when a check or the construction fails.
            return new FileStream(handle, exclusiveGate ? FileAccess.ReadWrite : FileAccess.Read, 8192, isAsync: false);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static void RequireRegular(FileObject file, uint uid)
    {
        // Mode & 0x12 tests the group-write and other-write bits. A file passes only if it is
        // regular, has one link, belongs to uid and has neither bit set.
        if ((file.Mode & TypeMask) != RegularFile || file.Links != 1)
            throw new IOException("Raw inventory refuses symlink, directory, special file or multiple hardlinks.");
        if (file.Uid != uid || (file.Mode & 0x12) != 0)
            throw new IOException("Raw inventory file is unowned or writable by group/others.");
    }

    private static void RequireAncestor(FileObject file, uint uid, bool ledger)
    {
        // A root-owned sticky directory, for example mode 1777 with uid 0, may be
        // group/other-writable when it is not the ledger. The same mode owned by the user, or on
        // the ledger itself, is refused.
        const ushort Sticky = 1 << 9;
        if ((file.Mode & TypeMask) != DirectoryFile ||
            (ledger ? file.Uid != uid : file.Uid != uid && file.Uid != 0))
        {
            throw new IOException("Raw inventory directory is unsupported or unowned.");
        }
        bool stickyRoot = !ledger && file.Uid == 0 && (file.Mode & Sticky) != 0;
        if ((file.Mode & 0x12) != 0 && !stickyRoot)
        {
            throw new IOException("Raw inventory directory has unsafe group/other write permissions.");
        }
    }

    /// <summary>
    /// The openat flag values differ between x64 and ARM64, so they are chosen by process
    /// architecture. Any other architecture throws, and Run reports it through its
    /// NotSupportedException catch.
    /// </summary>
    private static int DirectoryFlag => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => 0x00010000,
        Architecture.Arm64 => 0x00004000,
        _ => throw new PlatformNotSupportedException("Raw inventory requires a verified x64/ARM64 process ABI.")
    };
    private static int NoFollowFlag => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => 0x00020000,
        Architecture.Arm64 => 0x00008000,
        _ => throw new PlatformNotSupportedException("Raw inventory requires a verified x64/ARM64 process ABI.")
    };
    /// <summary>
    /// The raw descriptor number is only valid while the owning SafeFileHandle stays open.
    /// </summary>
    private static int Fd(SafeFileHandle handle) => handle.DangerousGetHandle().ToInt32();

    private static SafeFileHandle OpenAt(int parent, string name, int flags)
    {
        // A negative return means the open failed; errno is not consulted, so every refusal yields
        // the same message.
        int descriptor = openat(parent, name, flags);
        if (descriptor < 0) throw new IOException("Raw inventory descriptor-relative open refused or unavailable.");
        return new SafeFileHandle(descriptor, ownsHandle: true);
    }

    private static FileObject ReadObject(int directory, string path, int flags)
    {
        // Fails when statx returns an error, when any required field is missing from the returned
        // mask, or when the inode is zero.
        if (statx(directory, path, flags, StatxRequired, out var info) != 0 ||
            (info.Mask & StatxRequired) != StatxRequired || info.Inode == 0)
        {
            throw new IOException("Raw inventory exact file-object identity is unavailable.");
        }
        return new FileObject(info.DeviceMajor, info.DeviceMinor, info.Inode,
            info.Mode, info.Links, info.Uid, info.Gid);
    }
}
