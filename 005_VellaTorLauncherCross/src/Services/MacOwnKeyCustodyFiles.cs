/*
 * Keeps small secret text assets in one directory pinned by device, inode and owner, and rechecks
 * that pinning around every list, read, write and delete. A store comes from Open or
 * PrepareProfileRoot. These check the path for links, open the directory through libc, require the
 * current user as owner and suitable mode bits, and record the identity. Store operations reopen
 * the directory through OpenPinned and call Validate before and after acting, so a swapped or
 * renamed directory makes the call fail. Files are reached relative to the held directory
 * descriptor with openat, renameat and unlinkat, and writes land in a ".pending" temporary that is
 * flushed and renamed into place. Static helpers read one owned file outside a store and take
 * flock-based exclusive locks whose path and inode can be rechecked later. Only macOS or Linux on
 * X64 or Arm64 is handled, and failures mostly surface as null, false or a non-Found read.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A pinned private directory whose assets cannot be split by replacement or migration.</summary>
internal sealed class MacOwnKeyCustodyFiles
{
    /// <summary>
    /// Strict UTF-8: no byte-order mark is emitted, and invalid bytes throw
    /// DecoderFallbackException, which ReadAsset reports as Corrupt.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Size cap of 1,048,576 bytes for store assets, applied to the encoded value on write and to
    /// the file length on read.
    /// </summary>
    internal const int MaximumBytes = 1024 * 1024;
    /// <summary>
    /// Upper bound, 8,388,608 bytes, on the maximumBytes a caller may pass to ReadOwnedSnapshot.
    /// </summary>
    internal const int MaximumSnapshotBytes = 8 * 1024 * 1024;
    private readonly string _directory;
    /// <summary>
    /// Device, inode and owner captured when the store was opened; Validate compares each reopened
    /// handle against it.
    /// </summary>
    private readonly MacCustodyDirectoryIdentity _identity;
    /// <summary>
    /// Selects RequireDirectory's check: true demands permission bits of exactly owner read, write
    /// and execute, false only forbids group and other write.
    /// </summary>
    private readonly bool _privateDirectory;
    private MacOwnKeyCustodyFiles(string directory, MacCustodyDirectoryIdentity identity, bool privateDirectory)
        => (_directory, _identity, _privateDirectory) = (directory, identity, privateDirectory);
    internal MacCustodyDirectoryIdentity Identity => _identity;
    internal string DirectoryPath => _directory;
    /// <summary>
    /// Any exception from reopening or validating, including an identity change, yields false.
    /// </summary>
    internal bool IsCurrent()
    {
        try { using (OpenPinned()) return true; }
        catch { return false; }
    }
    /// <summary>
    /// The callback runs inside Validate after the held handle is compared and before the path is
    /// reopened, so the gap between those two checks can be exercised.
    /// </summary>
    internal bool IsCurrent(Action afterRetainedMetadata)
    {
        try { using (OpenPinned(afterRetainedMetadata)) return true; }
        catch { return false; }
    }
    /// <summary>Creates the missing owner-only components of, or reopens an existing owned, profile ancestry; every component has a pinned-parent identity.</summary>
    internal static MacOwnKeyCustodyFiles? PrepareProfileRoot(
        string profile,
        Action? afterParentPinned = null,
        Action? afterRootPinned = null)
    {
        try
        {
            // Unsupported platforms and relative paths give null rather than an exception.
            if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()
                || RuntimeInformation.ProcessArchitecture is not Architecture.X64 and not Architecture.Arm64
                || !Path.IsPathFullyQualified(profile)) return null;
            profile = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profile));
            MacProfileVolumeIdentity.Configure(profile);
            // Rejects a linked ancestor, or a file where a directory is expected, before anything
            // is created.
            ValidateChain(profile);
            // Collects the absent trailing components so they can be created top-down; for /a/b/c
            // with only /a present, the stack holds c then b, and b is popped first.
            var missing = new Stack<string>();
            var existing = profile;
            while (!Directory.Exists(existing))
            {
                // A file in the way, or a seventeenth missing level, stops preparation.
                if (File.Exists(existing) || missing.Count >= 16) return null;
                missing.Push(Path.GetFileName(existing));
                existing = Path.GetDirectoryName(existing) ?? throw new IOException(
                    "The profile parent is unavailable.");
            }
            // The deepest existing directory becomes the pinned parent, and every later creation
            // happens relative to this descriptor rather than by path.
            var parent = Native.OpenDirectory(existing);
            try
            {
                // The existing ancestor need only be an owned directory without group or other
                // write.
                RequireDirectory(Native.Identity(parent), false);
                var parentIdentity = new MacCustodyDirectoryIdentity(
                    Native.Identity(parent).Device,
                    Native.Identity(parent).Inode,
                    Native.Identity(parent).Owner);
                afterParentPinned?.Invoke();
                // Opening a non-private store at the same path with the pinned identity proves the
                // path still names the directory just opened.
                if (Open(existing, expected: parentIdentity, privateDirectory: false) is null) return null;
                while (missing.TryPop(out var name))
                {
                    // Each popped component must be one plain name with no separators.
                    if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name)) return null;
                    var current = Native.Identity(parent);
                    var currentIdentity = new MacCustodyDirectoryIdentity(
                        current.Device,
                        current.Inode,
                        current.Owner);
                    // Rechecked before every creation so the accumulated path and the held parent
                    // still agree.
                    if (Open(existing, expected: currentIdentity, privateDirectory: false) is null) return null;
                    // The name must still be absent under the pinned parent. mkdirat then creates
                    // it with mode 448, which equals OwnerRead | OwnerWrite | OwnerExecute (0x100
                    // + 0x80 + 0x40), and the parent is fsynced so the new entry persists.
                    using var preexisting = Native.OpenAsset(parent, name, out var absent);
                    if (!absent || Native.MakeDirectoryAt(parent.DangerousGetHandle().ToInt32(), name, 448)
                        is not 0 || Native.Sync(parent.DangerousGetHandle().ToInt32()) is not 0) return null;
                    // The new directory is opened relative to the parent and must pass the strict
                    // private check; on failure its handle is released and the exception reaches
                    // the catch below.
                    var opened = Native.OpenAsset(parent, name, out var missingAfterMake);
                    if (missingAfterMake || opened is null)
                    {
                        return null;
                    }
                    try { RequireDirectory(Native.Identity(opened)); }
                    catch { opened.Dispose(); throw; }
                    // The child handle replaces the parent, so the next popped name is created
                    // inside it.
                    parent.Dispose();
                    parent = opened;
                    existing = Path.Combine(existing, name);
                    var relationship = Native.Identity(parent);
                    // After each step the accumulated path must open to the same device, inode and
                    // owner as the handle.
                    if (Open(existing, expected: new MacCustodyDirectoryIdentity(
                        relationship.Device,
                        relationship.Inode,
                        relationship.Owner), privateDirectory: false) is null) return null;
                }
                // The rebuilt path must equal the normalized profile exactly, or no store is
                // returned.
                if (existing != profile) return null;
                var finalIdentity = Native.Identity(parent);
                RequireDirectory(finalIdentity, false);
                var identity = new MacCustodyDirectoryIdentity(
                    finalIdentity.Device,
                    finalIdentity.Inode,
                    finalIdentity.Owner);
                afterRootPinned?.Invoke();
                // The root is opened non-private, so later validation only forbids group and other
                // write on it.
                return Open(profile, expected: identity, privateDirectory: false);
            }
            catch { return null; }
            finally { parent?.Dispose(); }
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns null for a limit outside 1..4096, for more entries than the limit, for an empty
    /// name, or when the directory changed. It takes maximum + 1 entries so overflow is visible:
    /// with the default 256, a 257th entry makes the result null.
    /// </summary>
    internal string[]? ListEntries(int maximum = 256)
    {
        try
        {
            if (maximum <= 0 || maximum > 4096) return null;
            using var retained = OpenPinned();
            var names = Directory.EnumerateFileSystemEntries(_directory).Take(maximum + 1)
                .Select(path => Path.GetFileName(path) ?? "").ToArray();
            // Enumeration goes by path, so the held handle is revalidated afterward to tie the
            // listing to the pinned directory.
            Validate(retained);
            return names.Length <= maximum && names.All(name => name.Length is > 0) ? names : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Carrier operations use raw on-disk names instead of hashing a logical name, so only the
    /// shapes SafeCarrierName admits are accepted.
    /// </summary>
    internal SecureStoreRead<string> ReadCarrier(string name)
    {
        if (!SafeCarrierName(name)) return SecureStoreRead<string>.Unavailable();
        return ReadAsset(name);
    }
    internal bool WriteCarrier(string name, string value)
        => SafeCarrierName(name) && WriteAsset(name, value);
    /// <summary>
    /// Removes a carrier only when its content's MacOwnKeyActivation.Digest equals expectedSha256;
    /// an already absent name counts as success once the directory validates.
    /// </summary>
    internal bool DeleteCarrier(string name, string expectedSha256)
    {
        if (!SafeCarrierName(name)) return false;
        try
        {
            using var retained = OpenPinned();
            using var first = Native.OpenAsset(retained, name, out var preexistingMissing);
            if (preexistingMissing) { Validate(retained); return true; }
            // The identity captured before the content check must match a second open after it, so
            // the checked content and the unlinked inode are the same file.
            var identity = Native.Identity(first);
            RequireAsset(identity);
            var current = ReadAsset(name);
            if (current.State is not SecureStoreState.Found || MacOwnKeyActivation.Digest(current.Value) != expectedSha256) return false;
            using var second = Native.OpenAsset(retained, name, out var missing);
            if (missing || Native.Identity(second) != identity) return false;
            Validate(retained);
            var handle = retained.DangerousGetHandle().ToInt32();
            // Both the unlink and the directory fsync must succeed, and a NotFound read-back
            // confirms removal.
            if (Native.UnlinkAt(handle, name, 0) is not 0 || Native.Sync(handle) is not 0) return false;
            Validate(retained);
            return ReadAsset(name).State is SecureStoreState.NotFound;
        }
        catch { return false; }
    }
    /// <summary>
    /// Exposes the hashed on-disk name a logical name maps to.
    /// </summary>
    internal static string LogicalAssetName(string name) => FileName(name);
    /// <summary>
    /// Accepted shapes: 64 hex digits plus ".secret" (71 characters) or ".key" (68), an
    /// interrupted-write name, or a 32-digit no-dash GUID plus ".pending" (40), the temporary name
    /// WriteAsset generates.
    /// </summary>
    private static bool SafeCarrierName(string name)
        => name == Path.GetFileName(name) &&
            ((name.Length is 71 && name.EndsWith(".secret", StringComparison.Ordinal) &&
                name[..64].All(Uri.IsHexDigit)) ||
                (name.Length is 68 && name.EndsWith(".key", StringComparison.Ordinal) &&
                name[..64].All(Uri.IsHexDigit)) ||
                IsInterruptedWriteName(name) ||
                (name.Length is 40 && name.EndsWith(".pending", StringComparison.Ordinal) &&
                Guid.TryParseExact(name[..32], "N", out _)));
    /// <summary>
    /// Matches "." + a secret or key name + ".tmp-" + a no-dash GUID, splitting at the last
    /// ".tmp-"; marker &lt;= 1 rejects names with nothing between the dot and the marker.
    /// </summary>
    internal static bool IsInterruptedWriteName(string name)
    {
        var marker = name.LastIndexOf(".tmp-", StringComparison.Ordinal);
        if (!name.StartsWith(".", StringComparison.Ordinal) || marker <= 1
            || !Guid.TryParseExact(name[(marker + 5)..], "N", out _)) return false;
        var inner = name[1..marker];
        return inner.Length is 71 && inner.EndsWith(".secret", StringComparison.Ordinal) &&
            inner[..64].All(Uri.IsHexDigit) ||
            inner.Length is 68 && inner.EndsWith(".key", StringComparison.Ordinal) &&
            inner[..64].All(Uri.IsHexDigit);
    }
    /// <summary>Reads one exact, single-link file owned by the current user from its validated parent,
    /// rechecking both the file and the parent directory identities after the read.</summary>
    internal static SecureStoreRead<byte[]> ReadOwnedSnapshot(
        string path,
        int maximumBytes,
        CancellationToken cancellationToken,
        Action? afterPinnedRead = null,
        Action? afterLengthCaptured = null)
    {
        // Set only just before returning Found, so the finally zeroes the buffer on every other
        // exit, including cancellation.
        var successful = false;
        byte[]? bytes = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()
                || RuntimeInformation.ProcessArchitecture is not Architecture.X64 and not Architecture.Arm64
                || !Path.IsPathFullyQualified(path)
                || maximumBytes <= 0 || maximumBytes > MaximumSnapshotBytes)
            {
                return SecureStoreRead<byte[]>.Unavailable();
            }
            path = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(path));
            var directory = Path.GetDirectoryName(path)!;
            ValidateChain(directory);
            using var parent = Native.OpenDirectory(directory);
            var parentMetadata = Native.Identity(parent);
            // The parent must be an owned directory; its permission bits are not checked here.
            if (parentMetadata.Owner != Native.EffectiveUser()
                || (parentMetadata.Mode & Native.FileTypeMask) != Native.DirectoryType)
            {
                return SecureStoreRead<byte[]>.Unavailable();
            }
            using var first = Native.OpenAsset(parent, Path.GetFileName(path), out var missing);
            // A missing file is NotFound, distinct from Unavailable.
            if (missing) return SecureStoreRead<byte[]>.NotFound();
            var metadata = Native.Identity(first);
            // Only an owned regular file with exactly one link is read.
            if (metadata.Owner != Native.EffectiveUser() || metadata.Links is not 1
                || (metadata.Mode & Native.FileTypeMask) != Native.RegularType)
            {
                return SecureStoreRead<byte[]>.Unavailable();
            }
            using var stream = new FileStream(first, FileAccess.Read, 64 * 1024, false);
            var length = stream.Length;
            // Empty files and files over maximumBytes are Unavailable, not Corrupt.
            if (length <= 0 || length > maximumBytes) return SecureStoreRead<byte[]>.Unavailable();
            afterLengthCaptured?.Invoke();
            // The checked cast cannot overflow because length is at most maximumBytes, itself at
            // most 8 MiB.
            bytes = new byte[checked((int)length)];
            var offset = 0;
            // Reads in chunks of at most 64 KiB with a cancellation check before each; a zero read
            // before the captured length is reached means the file shrank.
            while (offset < bytes.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = stream.Read(bytes, offset, Math.Min(64 * 1024, bytes.Length - offset));
                if (read is 0) return SecureStoreRead<byte[]>.Unavailable();
                offset += read;
            }
            // Any further byte means the file grew after its length was taken, and fstat on the
            // held handle must still equal the first snapshot.
            if (stream.ReadByte() is not -1 || Native.Identity(first) != metadata) return SecureStoreRead<byte[]>.Unavailable();
            afterPinnedRead?.Invoke();
            // Reopening by name must find a file with the same metadata, so a name rebound during
            // the read is refused.
            using var second = Native.OpenAsset(parent, Path.GetFileName(path), out var reappeared);
            if (reappeared || Native.Identity(second) != metadata) return SecureStoreRead<byte[]>.Unavailable();
            // Require the directory path itself to still denote the originally pinned parent.
            ValidateChain(directory);
            // The directory path must still open to the parent's device, inode and owner.
            using (var current = Native.OpenDirectory(directory))
            {
                var currentMetadata = Native.Identity(current);
                if (new MacCustodyDirectoryIdentity(
                        currentMetadata.Device,
                        currentMetadata.Inode,
                        currentMetadata.Owner)
                    != new MacCustodyDirectoryIdentity(
                        parentMetadata.Device,
                        parentMetadata.Inode,
                        parentMetadata.Owner)) return SecureStoreRead<byte[]>.Unavailable();
            }
            // A final cancellation check means a cancelled call never returns data.
            cancellationToken.ThrowIfCancellationRequested();
            successful = true;
            return SecureStoreRead<byte[]>.Found(bytes);
        }
        catch (OperationCanceledException) { throw; }
        catch { return SecureStoreRead<byte[]>.Unavailable(); }
        finally
        {
            if (!successful && bytes is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }
    /// <summary>
    /// Returns null on any failure; with logDiagnostics the exception type is logged with the
    /// directory's last component.
    /// </summary>
    internal static MacOwnKeyCustodyFiles? Open(
        string directory,
        bool prepare = false,
        MacCustodyDirectoryIdentity? expected = null,
        bool privateDirectory = true,
        bool repairPendingTemporaries = false,
        bool allowMissing = false,
        MacCustodyDirectoryIdentity? accept = null,
        bool logDiagnostics = false)
    {
        // allowMissing creates an absent directory (as prepare does); accept names the identity
        // the caller expects, as expected does.
        prepare |= allowMissing;
        // A null expected is replaced by accept, so either parameter pins the identity.
        expected ??= accept;
        try
        {
            if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()
                || RuntimeInformation.ProcessArchitecture is not Architecture.X64 and not Architecture.Arm64
                || !Path.IsPathFullyQualified(directory)) return null;
            directory = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(directory));
            // Creation is delegated to TryPrepareDirectory, and the result is then checked here
            // like any existing directory.
            if (prepare && !ContactSecurity.OwnerOnlyFileContactSecretStore.TryPrepareDirectory(directory))
                return null;
            ValidateChain(directory);
            using var retained = Native.OpenDirectory(directory);
            var metadata = Native.Identity(retained);
            // Uses the strict owner-only check unless privateDirectory is false.
            RequireDirectory(metadata, privateDirectory);
            var identity = new MacCustodyDirectoryIdentity(metadata.Device, metadata.Inode, metadata.Owner);
            // A supplied identity that differs yields null, which is how PrepareProfileRoot ties a
            // path to a handle it holds.
            if (expected is not null && expected != identity) return null;
            var store = new MacOwnKeyCustodyFiles(directory, identity, privateDirectory);
            // A second open by path must match the held handle before the store is returned.
            store.Validate(retained);
            // Temporary cleanup runs only on request and only after the store validates.
            if (repairPendingTemporaries) store.RemovePendingTemporaries(retained);
            return store;
        }
        catch (Exception ex)
        {
            if (logDiagnostics) Diagnostics.DiagLog.Fail("custody", "open " + Path.GetFileName(directory), ex.GetType().Name, ex);
            return null;
        }
    }
    /// <summary>
    /// Unlinks the ".pending" and interrupted ".tmp-" temporaries an interrupted WriteAsset left
    /// behind; finished assets are never touched.
    /// </summary>
    private void RemovePendingTemporaries(SafeFileHandle retained)
    {
        // ListEntries caps at 256 names; with more entries it returns null and nothing is removed.
        var names = ListEntries();
        if (names is null) return;
        var handle = retained.DangerousGetHandle().ToInt32();
        var removed = false;
        foreach (var name in names)
        {
            // Temporaries are recognized by name shape alone; ".secret" and ".key" assets never
            // match.
            var temporary = IsInterruptedWriteName(name)
                || (name.Length is 40 && name.EndsWith(".pending", StringComparison.Ordinal)
                    && Guid.TryParseExact(name[..32], "N", out _));
            // Failed unlinks are ignored. The directory is fsynced only if something was removed,
            // then revalidated, which throws into Open's catch on any change.
            if (temporary && Native.UnlinkAt(handle, name, 0) is 0) removed = true;
        }
        if (removed) Native.Sync(handle);
        Validate(retained);
    }
    /// <summary>
    /// The logical name is hashed through FileName, so an invalid name becomes Unavailable.
    /// </summary>
    internal SecureStoreRead<string> Read(string name)
    {
        try { return ReadAsset(FileName(name)); }
        catch { return SecureStoreRead<string>.Unavailable(); }
    }
    /// <summary>
    /// Outcomes: NotFound when absent, Corrupt for empty, oversize or invalid UTF-8 content,
    /// Unavailable for metadata mismatch, growth or any other exception, otherwise Found. The raw
    /// bytes are zeroed in finally on every path.
    /// </summary>
    private SecureStoreRead<string> ReadAsset(string fileName, bool readableMetadata = false)
    {
        byte[]? bytes = null;
        try
        {
            using var retained = OpenPinned();
            using var pathRetained = Native.OpenAsset(retained, fileName, out var missing);
            if (missing) { Validate(retained); return SecureStoreRead<string>.NotFound(); }
            var metadata = Native.Identity(pathRetained);
            // readableMetadata relaxes the mode check as RequireAsset describes.
            RequireAsset(metadata, readableMetadata);
            using var stream = new FileStream(pathRetained, FileAccess.Read, 4096, false);
            var length = stream.Length;
            if (length <= 0 || length > MaximumBytes) return SecureStoreRead<string>.Corrupt();
            bytes = new byte[checked((int)length)];
            stream.ReadExactly(bytes);
            if (stream.ReadByte() is not -1) return SecureStoreRead<string>.Unavailable();
            var text = Utf8.GetString(bytes);
            // After the read, the held file is rechecked and the name reopened; both must match
            // the first snapshot, so content from a file replaced mid-read is not returned.
            RequireAsset(Native.Identity(pathRetained), readableMetadata);
            using var reappeared = Native.OpenAsset(retained, fileName, out var reopened);
            if (reopened || Native.Identity(reappeared) != metadata
                || Native.Identity(pathRetained) != metadata)
                return SecureStoreRead<string>.Unavailable();
            Validate(retained);
            return SecureStoreRead<string>.Found(text);
        }
        catch (DecoderFallbackException) { return SecureStoreRead<string>.Corrupt(); }
        catch { return SecureStoreRead<string>.Unavailable(); }
        finally { if (bytes is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// The logical name is hashed; an invalid name yields false.
    /// </summary>
    internal bool Write(string name, string value)
    {
        try { return WriteAsset(FileName(name), value); }
        catch { return false; }
    }
    /// <summary>
    /// Path.GetFileName drops the directory prefix, leaving a fixed name of the same 64-hex
    /// ".secret" shape FileName produces.
    /// </summary>
    internal bool WriteFence(string value)
        => WriteAsset(Path.GetFileName("mac-own-key-custody-v1/fed1f7d0ac377c6538440a9a36bf1212543b2d501970125e9b31e2c87fc5ade7.secret"), value);
    /// <summary>
    /// The session file uses readableMetadata, so it need only be an owned single-link regular file
    /// without group or other write.
    /// </summary>
    internal SecureStoreRead<string> ReadReplacementSession()
        => ReadAsset("account-session.json", true);
    internal bool WriteReplacementSession(string value)
        => WriteAsset("account-session.json", value, true);
    /// <summary>
    /// Writes the value to a fresh ".pending" file under the pinned directory, flushes it to disk,
    /// renames it over the destination with renameat, fsyncs the directory, then reads back and
    /// compares. Blank or oversize values and any failure give false.
    /// </summary>
    private bool WriteAsset(string fileName, string value, bool readableMetadata = false)
    {
        byte[]? bytes = null; SafeFileHandle? directory = null; string? temporary = null;
        try
        {
            // The cap applies to encoded bytes: 400,000 three-byte characters encode to 1,200,000
            // bytes and are refused though the string is shorter than the cap.
            if (string.IsNullOrWhiteSpace(value) || Utf8.GetByteCount(value) > MaximumBytes) return false;
            directory = OpenPinned();
            // Replace only when the destination was already missing or was already an exact
            // custody artifact. Never fabricate mode/owner/link metadata at a preexisting path.
            using (var preexisting = Native.OpenAsset(directory, fileName, out var destinationMissing))
                if (!destinationMissing) RequireAsset(Native.Identity(preexisting), readableMetadata);
            // A failed read of the current destination blocks replacing it.
            if (ReadAsset(fileName, readableMetadata).IsFailure)
                return false;
            // The name matches the ".pending" shape RemovePendingTemporaries deletes, so an
            // interrupted write leaves only removable debris.
            temporary = $"{Guid.NewGuid():N}.pending";
            bytes = Utf8.GetBytes(value);
            using var stream = Native.CreateAsset(directory, temporary);
            // Mode 0x180 is OwnerRead | OwnerWrite, exactly what RequireAsset's strict check then
            // demands of the temporary, even when readableMetadata is set.
            if (Native.SetMode(stream.DangerousGetHandle().ToInt32(), 0x180) is not 0)
                throw new IOException("Custody temporary permissions could not be established.");
            RequireAsset(Native.Identity(stream));
            using var writer = new FileStream(stream, FileAccess.Write, 4096, false);
            // Flush(true) pushes the bytes to storage before the rename makes them visible.
            writer.Write(bytes); writer.Flush(true);
            Validate(directory);
            var handle = directory.DangerousGetHandle().ToInt32();
            // On a failed rename or directory fsync, temporary is still set, so the finally
            // unlinks it.
            if (Native.RenameAt(handle, temporary, handle, fileName) is not 0 || Native.Sync(handle) is not 0) return false;
            // Cleared once renamed so the finally does not unlink the now-live asset.
            temporary = null; Validate(directory);
            // The read-back uses the strict check, which the new file meets because of its 0x180
            // mode.
            var read = ReadAsset(fileName);
            return read.State is SecureStoreState.Found && read.Value == value;
        }
        catch { return false; }
        finally
        {
            if (bytes is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            if (directory is not null)
            {
                if (temporary is not null) Native.UnlinkAt(directory.DangerousGetHandle().ToInt32(), temporary, 0);
                directory.Dispose();
            }
        }
    }
    /// <summary>
    /// An existing file must pass the strict check before unlinking. An absent one still gets a
    /// directory fsync, and success always requires a NotFound read-back.
    /// </summary>
    internal bool Delete(string name)
    {
        try
        {
            var fileName = FileName(name);
            using var retained = OpenPinned();
            using var first = Native.OpenAsset(retained, fileName, out var preexistingMissing);
            if (!preexistingMissing) RequireAsset(Native.Identity(first));
            Validate(retained);
            if (!preexistingMissing && Native.UnlinkAt(retained.DangerousGetHandle().ToInt32(), fileName, 0) is not 0)
                return false;
            if (Native.Sync(retained.DangerousGetHandle().ToInt32()) is not 0) return false;
            Validate(retained);
            return Read(name).State is SecureStoreState.NotFound;
        }
        catch { return false; }
    }
    /// <summary>
    /// Locks the hashed name inside this store's directory, which must pass the strict private
    /// check.
    /// </summary>
    internal IDisposable RetainExclusive(string name)
        => RetainNamedExclusive(_directory, FileName(name), true);
    /// <summary>
    /// Agent and refresh locks accept a non-private directory that is owned and lacks group and
    /// other write.
    /// </summary>
    internal static IDisposable RetainAgentLock(string directory)
        => RetainNamedExclusive(directory, "agent.lock", false);
    internal static IDisposable RetainReplacementAuthLock(string profile)
        => RetainNamedExclusive(profile, "auth-refresh.lock", false);
    /// <summary>Reserve and lock a no-link single-file inode held by the exact pinned parent.</summary>
    private static IDisposable RetainNamedExclusive(
        string directoryPath,
        string name,
        bool privateDirectory)
    {
        // Unlike Open, this throws on unsupported platforms, and every later failure also throws.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()
            || RuntimeInformation.ProcessArchitecture is not Architecture.X64 and not Architecture.Arm64)
        {
            throw new PlatformNotSupportedException();
        }
        directoryPath = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(
            Path.GetFullPath(directoryPath));
        ValidateChain(directoryPath);
        // This directory handle stays open for the lock's lifetime, unless an error occurs.
        var directory = Native.OpenDirectory(directoryPath);
        SafeFileHandle? file = null;
        IDisposable? retained = null;
        try
        {
            var metadata = Native.Identity(directory);
            if (privateDirectory)
            {
                RequireDirectory(metadata);
            }
            else if (metadata.Owner != Native.EffectiveUser()
                || (metadata.Mode & Native.FileTypeMask) != Native.DirectoryType
                || (metadata.Mode & (Native.GroupWritable | Native.OtherWritable)) is not 0)
            {
                throw new IOException("The agent lock directory is unsafe.");
            }
            // Reuses an existing lock file, or creates one with mode 0x180 and fsyncs the
            // directory so the reservation persists.
            file = Native.OpenAsset(directory, name, out var missing);
            if (missing)
            {
                file = Native.CreateAsset(directory, name);
                if (Native.SetMode(file.DangerousGetHandle().ToInt32(), 0x180) is not 0
                    || Native.Sync(directory.DangerousGetHandle().ToInt32()) is not 0)
                    throw new IOException("The agent lock reservation is unavailable.");
            }
            var fileMetadata = Native.Identity(file);
            // The lock file must be owned, single-link, regular, and without group or other write.
            if (fileMetadata.Owner != Native.EffectiveUser() || fileMetadata.Links is not 1
                || (fileMetadata.Mode & Native.FileTypeMask) != Native.RegularType
                || (fileMetadata.Mode & (Native.GroupWritable | Native.OtherWritable)) is not 0)
            {
                throw new IOException("The lock is not an owned single-link regular file.");
            }
            // Non-blocking exclusive flock: a lock held elsewhere fails at once instead of
            // waiting.
            if (Native.Flock(file.DangerousGetHandle().ToInt32(), Native.LockExclusive | Native.LockNonblocking) is not 0)
                throw new IOException("Another process holds the retained lock.");
            // Both handles pass to the NamedLock, which is validated at once so a path swapped
            // during setup is caught.
            retained = new NamedLock(directoryPath, name, directory, file, metadata, fileMetadata);
            ((NamedLock)retained).Validate();
            return retained;
        }
        catch
        {
            // All handles opened here are released before the exception propagates.
            retained?.Dispose();
            file?.Dispose(); directory.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Accepts only locks made by RetainNamedExclusive and throws if the path or inode changed.
    /// </summary>
    internal static void ValidateRetainedLock(IDisposable retained)
    {
        if (retained is not NamedLock current)
            throw new InvalidDataException("The lock reservation is not owned.");
        current.Validate();
    }
    /// <summary>
    /// Store operations start here: chain check, open by path, then full Validate. The caller owns
    /// and must dispose the returned handle.
    /// </summary>
    private SafeFileHandle OpenPinned(Action? afterRetainedMetadata = null)
    {
        ValidateChain(_directory);
        var retained = Native.OpenDirectory(_directory);
        try { Validate(retained, afterRetainedMetadata); return retained; }
        catch { retained.Dispose(); throw; }
    }
    /// <summary>
    /// The held handle must still be the recorded directory, and a fresh open of the path must show
    /// the same device, inode, owner and mode. A renamed or replaced path therefore fails even
    /// while the old handle is valid.
    /// </summary>
    private void Validate(SafeFileHandle retained, Action? afterRetainedMetadata = null)
    {
        var metadata = Native.Identity(retained);
        RequireDirectory(metadata, _privateDirectory);
        if (new MacCustodyDirectoryIdentity(metadata.Device, metadata.Inode, metadata.Owner) != _identity)
            throw new IOException("Custody directory identity changed.");
        ValidateChain(_directory);
        afterRetainedMetadata?.Invoke();
        using var pathRetained = Native.OpenDirectory(_directory);
        var pathMetadata = Native.Identity(pathRetained);
        RequireDirectory(pathMetadata, _privateDirectory);
        if (pathMetadata.Device != metadata.Device || pathMetadata.Inode != metadata.Inode
            || pathMetadata.Owner != metadata.Owner || pathMetadata.Mode != metadata.Mode)
            throw new IOException("Custody directory was replaced.");
    }
    /// <summary>
    /// Maps a logical name to lowercase hex SHA-256 of its UTF-8 bytes plus ".secret": 64 + 7 = 71
    /// characters for any input. Blank names, or names over 4096 characters, throw.
    /// </summary>
    private static string FileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 4096)
            throw new InvalidDataException("Custody logical name is invalid.");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Utf8.GetBytes(name))).ToLowerInvariant() + ".secret";
    }
    /// <summary>
    /// The strict form requires the permission bits to equal 0x1C0 exactly, so any group, other,
    /// setuid, setgid or sticky bit fails; the relaxed form only forbids group and other write.
    /// </summary>
    private static void RequireDirectory(Native.Metadata metadata, bool privateDirectory = true)
    {
        if (metadata.Owner != Native.EffectiveUser()
            || (metadata.Mode & Native.FileTypeMask) != Native.DirectoryType
            || (privateDirectory ? (metadata.Mode & Native.PermissionMask) != (Native.OwnerRead | Native.OwnerWrite | Native.OwnerExecute)
                : (metadata.Mode & (Native.GroupWritable | Native.OtherWritable)) is not 0))
            throw new IOException("Custody directory is not private.");
    }
    /// <summary>
    /// Both forms need the current owner and one link. The default requires type plus permissions
    /// to equal a regular file with only owner read and write; readableMetadata allows other read
    /// bits but still forbids group and other write.
    /// </summary>
    private static void RequireAsset(Native.Metadata metadata, bool readableMetadata = false)
    {
        if (metadata.Owner != Native.EffectiveUser() || metadata.Links is not 1
            || (readableMetadata ? (metadata.Mode & Native.FileTypeMask) is not Native.RegularType
                || (metadata.Mode & (Native.GroupWritable | Native.OtherWritable)) is not 0
                : (metadata.Mode & (Native.PermissionMask | Native.FileTypeMask)) is not (Native.OwnerRead | Native.OwnerWrite | Native.RegularType)))
            throw new IOException("Custody asset is not a private single-link file.");
    }
    /// <summary>
    /// Walks from the path up to the root and fails on a link, a Windows reparse point, or an
    /// existing file in place of a directory; missing components are allowed.
    /// </summary>
    private static void ValidateChain(string path)
    {
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if (current.LinkTarget is not null || OperatingSystem.IsWindows() && current.Exists && (current.Attributes & FileAttributes.ReparsePoint) is not 0
                || !current.Exists && File.Exists(current.FullName))
                throw new IOException("Custody path contains a link or incompatible asset.");
        }
    }
    /// <summary>
    /// Holds the directory and lock-file descriptors plus the metadata recorded when the lock was
    /// taken.
    /// </summary>
    private sealed class NamedLock(
        string path,
        string name,
        SafeFileHandle directory,
        SafeFileHandle file,
        Native.Metadata directoryIdentity,
        Native.Metadata assetIdentity) : IDisposable
    {
        /// <summary>
        /// Throws if the path opens to a different directory, the held directory changed, or the
        /// lock name is missing or opens to a different file than the held one.
        /// </summary>
        internal void Validate()
        {
            ValidateChain(path);
            using var replacement = Native.OpenDirectory(path);
            using var candidate = Native.OpenAsset(directory, name, out var missing);
            bool SameDirectory(Native.Metadata current) => current.Device == directoryIdentity.Device
                && current.Inode == directoryIdentity.Inode
                && current.Owner == directoryIdentity.Owner
                && current.Mode == directoryIdentity.Mode;
            if (missing || !SameDirectory(Native.Identity(replacement))
                || !SameDirectory(Native.Identity(directory))
                || Native.Identity(file) != assetIdentity
                || Native.Identity(candidate) != assetIdentity)
            {
                throw new IOException("The retained lock path or inode changed.");
            }
        }
        /// <summary>
        /// Closing the file descriptor also releases its flock.
        /// </summary>
        public void Dispose() { file.Dispose(); directory.Dispose(); }
    }
    /// <summary>
    /// libc bindings; descriptors are wrapped in SafeFileHandle instances that own and close them.
    /// </summary>
    private static class Native
    {
        /// <summary>
        /// Mode-bit masks used by RequireDirectory, RequireAsset and the lock checks.
        /// </summary>
        internal const int FileTypeMask = 0xF000;
        internal const int DirectoryType = 0x4000;
        internal const int RegularType = 0x8000;
        internal const int PermissionMask = 0xFFF;
        internal const int OwnerRead = 0x100;
        internal const int OwnerWrite = 0x80;
        internal const int OwnerExecute = 0x40;
        internal const int GroupWritable = 0x10;
        internal const int OtherWritable = 0x2;
        /// <summary>
        /// flock operation values, combined for a non-blocking exclusive lock.
        /// </summary>
        internal const int LockExclusive = 2;
        internal const int LockNonblocking = 4;
        [DllImport("libc", EntryPoint = "open", SetLastError = true)] private static extern int Open(string path, int flags, int mode);
        [DllImport("libc", EntryPoint = "openat", SetLastError = true)] private static extern int OpenAt(int directory, string name, int flags, int mode);
        [DllImport("libc", EntryPoint = "mkdirat", SetLastError = true)] internal static extern int MakeDirectoryAt(int directory, string name, uint mode);
        [DllImport("libc", EntryPoint = "unlinkat", SetLastError = true)] internal static extern int UnlinkAt(int directory, string name, int flags);
        [DllImport("libc", EntryPoint = "renameat", SetLastError = true)] internal static extern int RenameAt(int source, string oldName, int destination, string newName);
        [DllImport("libc", EntryPoint = "flock", SetLastError = true)] internal static extern int Flock(int fd, int operation);
        [DllImport("libc", EntryPoint = "fsync", SetLastError = true)] internal static extern int Sync(int fd);
        [DllImport("libc", EntryPoint = "fchmod", SetLastError = true)] internal static extern int SetMode(int fd, uint mode);
        [DllImport("libc", EntryPoint = "fstat", SetLastError = true)] private static extern int Stat(int fd, IntPtr buffer);
        /// <summary>
        /// Used on macOS when X86 is true, which includes X64 processes.
        /// </summary>
        [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
        private static extern int DarwinStat(int fd, IntPtr buffer);
        [DllImport("libc", EntryPoint = "geteuid")] internal static extern uint EffectiveUser();
        /// <summary>
        /// True for X64 as well as X86.
        /// </summary>
        private static bool X86 => RuntimeInformation.ProcessArchitecture is Architecture.X86
            or Architecture.X64;
        /// <summary>
        /// Open flags chosen by OS and architecture, passed unchanged to open and openat.
        /// </summary>
        private static int Flags => OperatingSystem.IsMacOS() ? 16777476 : (X86 ? 131072 : 32768) | 2048 | 524288;
        private static int DirectoryFlag => OperatingSystem.IsMacOS()
            ? 1048576 : X86 ? 65536 : 16384;
        /// <summary>
        /// Adds the OS-specific directory flag; a negative descriptor throws.
        /// </summary>
        internal static SafeFileHandle OpenDirectory(string path)
        {
            var fd = Open(path, Flags | DirectoryFlag, 0);
            if (fd < 0) throw new IOException("Custody directory cannot be opened.");
            return new SafeFileHandle(fd, true);
        }
        /// <summary>
        /// A negative descriptor with last error 2 sets missing and returns null; any other failure
        /// throws, so callers must test missing before using the handle.
        /// </summary>
        internal static SafeFileHandle OpenAsset(
            SafeFileHandle directory,
            string fileName,
            out bool missing)
        {
            var fd = OpenAt(directory.DangerousGetHandle().ToInt32(), fileName, Flags, 0);
            missing = fd < 0 && Marshal.GetLastPInvokeError() is 2;
            if (missing) return null!;
            if (fd < 0) throw new IOException("Custody asset cannot be opened.");
            return new SafeFileHandle(fd, true);
        }
        /// <summary>
        /// Adds OS-specific creation bits to Flags and requests mode 0x180; a failed open throws.
        /// </summary>
        internal static SafeFileHandle CreateAsset(SafeFileHandle directory, string fileName)
        {
            var Create = OperatingSystem.IsMacOS() ? 2560 : 192;
            var fd = OpenAt(directory.DangerousGetHandle().ToInt32(), fileName, Flags | Create | 1, 0x180);
            if (fd < 0) throw new IOException("Custody asset cannot be created privately.");
            return new SafeFileHandle(fd, true);
        }
        /// <summary>
        /// fstat fills a 512-byte unmanaged buffer read at fixed offsets. On macOS the device comes
        /// from MacProfileVolumeIdentity.Resolve applied to the raw device field; Linux offsets
        /// vary by architecture, as noted below.
        /// </summary>
        internal static Metadata Identity(SafeFileHandle handle)
        {
            var buffer = Marshal.AllocHGlobal(512);
            try
            {
                var fd = handle.DangerousGetHandle().ToInt32();
                if ((OperatingSystem.IsMacOS() && X86 ? DarwinStat(fd, buffer) : Stat(fd, buffer)) is not 0)
                    throw new IOException("Custody asset identity is unavailable.");
                if (OperatingSystem.IsMacOS())
                    return new(MacProfileVolumeIdentity.Resolve(handle, (uint)Marshal.ReadInt32(buffer)), (ulong)Marshal.ReadInt64(buffer, 8), (uint)Marshal.ReadInt32(buffer, 16),
                        (ulong)(ushort)Marshal.ReadInt16(buffer, 6), (ushort)Marshal.ReadInt16(buffer, 4));
                // Two legal Linux stat ABIs: x86-64 kernel UAPI arranges
                // st_nlink before st_mode; AArch64 arranges st_mode first.
                var arm64 = RuntimeInformation.ProcessArchitecture is Architecture.Arm64;
                return new((ulong)Marshal.ReadInt64(buffer), (ulong)Marshal.ReadInt64(buffer, 8), (uint)Marshal.ReadInt32(buffer, arm64 ? 24 : 28),
                    (ulong)(arm64 ? (uint)Marshal.ReadInt32(buffer, 20) : Marshal.ReadInt64(buffer, 16)), Marshal.ReadInt32(buffer, arm64 ? 16 : 24));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Record equality compares all five fields, so != between snapshots also catches owner,
        /// mode or link-count changes.
        /// </summary>
        internal sealed record Metadata(ulong Device, ulong Inode, uint Owner, ulong Links, int Mode);
    }
}
