/*
 * On macOS, ties a profile directory to the UUID of its volume by storing a JSON binding in the
 * profile's coordination directory, and keeps loaded bindings in a process-wide map keyed by
 * normalized profile root. Publish gives new or legacy profiles a binding: it writes the file,
 * reads it back and loads it with Configure, while Configure alone loads an existing file. Each
 * load checks on disk that the profile directory, coordination directory and lock file keep their
 * owner, modes, inodes, single device and volume UUID. Resolve uses the map to report the recorded
 * device number for handles under a bound profile, and TryInspectMismatch reports drift without
 * throwing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.DesktopUpdate;

public static class MacProfileVolumeIdentity
{
    internal const string FileName = "volume-identity-v1.json";
    /// <summary>
    /// Serialized shape of the binding file; only Schema 1 is accepted. VolumeUuid is compared by
    /// ordinal string equality with the 32 lowercase hex digits that VolumeUuid(handle) returns, so
    /// it must be stored in exactly that form.
    /// </summary>
    sealed record Binding(int Schema, string VolumeUuid, ProfileEpochLeaseIdentity Identity);
    /// <summary>
    /// Loaded bindings keyed by normalized profile root with ordinal comparison and shared by all
    /// threads. Configure adds or removes entries, and an empty map makes Resolve return the
    /// caller's device unchanged.
    /// </summary>
    static readonly ConcurrentDictionary<string, Binding> Bindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Rejects JSON properties with no matching Binding member; ReadBinding separately rejects
    /// duplicate property names, which this option does not cover.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Mirrors the attribute-list header passed to fgetattrlist: a bitmap count, a reserved field
    /// and five attribute bitmaps in this order, so the layout must stay sequential and unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Attributes
    {
        public ushort Count;
        public ushort Reserved;
        public uint Common;
        public uint Volume;
        public uint Directory;
        public uint File;
        public uint Fork;
    }

    [DllImport("libc", EntryPoint = "fgetattrlist", SetLastError = true)]
    static extern int GetAttributes(int fd, ref Attributes attributes, byte[] buffer, nuint size, uint options);

    [DllImport("/usr/lib/libproc.dylib", EntryPoint = "proc_pidfdinfo", SetLastError = true)]
    static extern int GetDescriptorPath(int pid, int fd, int flavor, byte[] buffer, int size);

    public static void Configure(string profile)
    {
        if (!OperatingSystem.IsMacOS())
            return;
        // Normalizing first makes the map key match the root stored in the file and the keys
        // Resolve compares against.
        profile = ProfileEpochGuard.Normalize(profile);
        string path = Path.Combine(profile, ".custody-coordination-v1", FileName);
        // A missing file drops any earlier binding for this root, so Resolve stops remapping
        // devices under it.
        if (!ProfileEpochGuard.Native.PathExists(path))
        {
            Bindings.TryRemove(profile, out _);
            return;
        }
        var binding = ReadBinding(path);
        // The stored root must equal the normalized argument exactly, so a binding found under
        // another path is rejected here; TryInspectMismatch reports that case instead of throwing.
        if (binding.Schema != 1 || binding.Identity.ProfileRoot != profile ||
            !Guid.TryParseExact(binding.VolumeUuid, "N", out _) || !SingleDevice(binding.Identity))
            throw new InvalidDataException("The profile volume binding is invalid.");
        // Checks against the live filesystem before the entry becomes visible to Resolve; if this
        // or the check above throws, any previous entry for the root stays in the map.
        Validate(binding);
        Bindings[profile] = binding;
    }

    /// <summary>
    /// Returns true only when a readable, well-formed binding disagrees with the profile. A missing
    /// or malformed file, a non-macOS host or any exception gives false with mismatch null, and the
    /// map is neither read nor changed.
    /// </summary>
    public static bool TryInspectMismatch(
        string profile,
        out MacProfileVolumeMismatch? mismatch)
    {
        mismatch = null;
        if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(profile) ||
            !Path.IsPathFullyQualified(profile))
            return false;
        try
        {
            profile = ProfileEpochGuard.Normalize(profile);
            ProfileEpochGuard.ValidateChain(profile);
            string path = Path.Combine(profile, ".custody-coordination-v1", FileName);
            if (!ProfileEpochGuard.Native.PathExists(path))
                return false;
            var binding = ReadBinding(path);
            if (binding is not { Schema: 1 }
                || binding.Identity is null
                || string.IsNullOrWhiteSpace(binding.Identity.ProfileRoot)
                || !Guid.TryParseExact(binding.VolumeUuid, "N", out _)
                || !SingleDevice(binding.Identity))
                return false;
            // Example: a binding that records /a/old but is found under /a/new yields
            // ProfilePathChanged without opening any profile entries.
            if (!string.Equals(binding.Identity.ProfileRoot, profile, StringComparison.Ordinal))
            {
                mismatch = new(
                    MacProfileVolumeMismatchKind.ProfilePathChanged,
                    profile,
                    binding.Identity.ProfileRoot);
                return true;
            }
            // Ownership here is checked against the effective user, whereas Validate uses the
            // owner recorded in the binding.
            uint uid = ProfileEpochGuard.Native.GetEffectiveUserId();
            using var profileHandle = OpenChecked(profile, true, uid, false);
            using var coordination = OpenCheckedRelative(
                profileHandle,
                ".custody-coordination-v1",
                true,
                uid);
            using var lockHandle = OpenCheckedRelative(
                coordination,
                "epoch.lock",
                false,
                uid);
            var profileRaw = ProfileEpochGuard.Native.RawIdentity(profileHandle);
            var coordinationRaw = ProfileEpochGuard.Native.RawIdentity(coordination);
            var lockRaw = ProfileEpochGuard.Native.RawIdentity(lockHandle);
            var current = new ProfileEpochLeaseIdentity(
                profile,
                profileRaw.Uid,
                profileRaw.Device,
                profileRaw.Inode,
                coordinationRaw.Device,
                coordinationRaw.Inode,
                lockRaw.Device,
                lockRaw.Inode);
            // SamePhysicalEntries compares owner and inodes but not device numbers across the two
            // identities, so the volume UUID checks carry the volume comparison.
            if (!SamePhysicalEntries(binding.Identity, current) ||
                VolumeUuid(profileHandle) != binding.VolumeUuid ||
                VolumeUuid(coordination) != binding.VolumeUuid ||
                VolumeUuid(lockHandle) != binding.VolumeUuid)
            {
                mismatch = new(
                    MacProfileVolumeMismatchKind.VolumeOrEntriesChanged,
                    profile,
                    binding.Identity.ProfileRoot);
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a binding for an existing profile only while holding the epoch lease and only if the
    /// profile, coordination directory and lock file still have the inodes in expected. The root
    /// must already be in normalized form.
    /// </summary>
    public static async Task BindVerifiedLegacyProfileAsync(
        ProfileEpochLeaseIdentity expected,
        CancellationToken token)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        if (expected.ProfileRoot != ProfileEpochGuard.Normalize(expected.ProfileRoot) ||
            !SingleDevice(expected))
            throw new InvalidDataException("The legacy device binding is invalid.");
        using var lease = await ProfileEpochGuard.AcquireAsync(
            expected.ProfileRoot,
            token).ConfigureAwait(false);
        var current = lease.CaptureIdentity();
        if (!SamePhysicalEntries(expected, current))
            throw new InvalidDataException("The legacy profile entries changed; volume repair refused.");
        string path = Path.Combine(expected.ProfileRoot, ".custody-coordination-v1", FileName);
        // An existing binding is an error here, unlike in InitializeNewProfile, which just
        // returns; the non-overwriting File.Move in Publish also fails if a binding appears after
        // this check.
        if (ProfileEpochGuard.Native.PathExists(path))
            throw new IOException("A volume binding already exists; repair never overwrites it.");
        using var root = ProfileEpochGuard.Native.OpenPath(expected.ProfileRoot, true);
        // The UUID comes from the root opened through OpenPath, and Validate then requires the
        // coordination directory and lock file to report the same UUID.
        var binding = new Binding(1, VolumeUuid(root), expected);
        Validate(binding);
        Publish(path, binding);
    }

    static void Publish(string path, Binding binding)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        Validate(binding);
        // A fresh sibling name with CreateNew never reuses a leftover file, and the later move
        // stays inside the coordination directory.
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // Mode 0600 matches the exact private-file mode that the strict check in ReadBinding
        // demands; with any other mode the published file could not be read back.
        using (var stream = new FileStream(
                   temporary,
                   new FileStreamOptions
                   {
                       Access = FileAccess.Write,
                       Mode = FileMode.CreateNew,
                       Share = FileShare.None,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
        {
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(binding, Json));
            // Flush(true) pushes the bytes to disk before the rename makes them visible under the
            // final name.
            stream.Flush(true);
        }
        // Validating again just before the rename catches entries that changed while the file was
        // being written.
        Validate(binding);
        File.Move(temporary, path, false);
        // Syncs the coordination directory so the new name itself is persisted.
        ProfileEpochGuard.SyncDirectory(Path.GetDirectoryName(path));
        // Reading back through the checked path confirms that the file round-trips to an equal
        // record. Configure then loads it into the map, and that map entry is checked last.
        if (ReadBinding(path) != binding)
            throw new IOException("The published profile volume binding changed.");
        Configure(binding.Identity.ProfileRoot);
        if (!Bindings.TryGetValue(binding.Identity.ProfileRoot, out var stored) ||
            stored != binding)
            throw new IOException("The profile volume binding was not retained.");
    }

    /// <summary>
    /// Binds a profile without a lease or inode comparison. It does nothing off macOS, when a
    /// mac-own-key-custody-v1 directory exists in the root, or when a binding file already exists.
    /// </summary>
    internal static void InitializeNewProfile(ProfileEpochLeaseIdentity identity)
    {
        if (!OperatingSystem.IsMacOS() || Directory.Exists(
                Path.Combine(identity.ProfileRoot, "mac-own-key-custody-v1")))
            return;
        string path = Path.Combine(
            identity.ProfileRoot,
            ".custody-coordination-v1",
            FileName);
        if (ProfileEpochGuard.Native.PathExists(path)) return;
        using var root = ProfileEpochGuard.Native.OpenPath(identity.ProfileRoot, true);
        var binding = new Binding(1, VolumeUuid(root), identity);
        Validate(binding);
        Publish(path, binding);
    }

    /// <summary>
    /// Maps the device number of a handle inside a bound profile to the device recorded at binding
    /// time, after checking that the handle's volume UUID still matches. Handles outside every
    /// bound root keep actualDevice.
    /// </summary>
    public static ulong Resolve(
        SafeFileHandle handle,
        ulong actualDevice)
    {
        if (!OperatingSystem.IsMacOS() || Bindings.IsEmpty) return actualDevice;
        // The descriptor query must fill all 1200 bytes. Bytes 176 through 1199 are then read as a
        // NUL-terminated UTF-8 path, and a missing terminator is an error.
        var buffer = new byte[1200];
        if (GetDescriptorPath(
                Environment.ProcessId,
                handle.DangerousGetHandle().ToInt32(),
                2,
                buffer,
                buffer.Length) != buffer.Length)
            throw new IOException("The pinned profile asset path is unavailable.");
        var path = buffer.AsSpan(176, 1024);
        int terminator = path.IndexOf((byte)0);
        if (terminator < 0) throw new IOException("The pinned profile asset path is invalid.");
        string current = ProfileEpochGuard.Normalize(Encoding.UTF8.GetString(
            path[..terminator]));
        // Longest roots are tried first so nested profiles resolve to the innermost one: with
        // bindings /p and /p/q, the path /p/q/f matches /p/q. The appended slash keeps /pq/f from
        // matching /p.
        foreach (var item in Bindings.OrderByDescending(item => item.Key.Length))
            if (current == item.Key || current.StartsWith(item.Key + "/", StringComparison.Ordinal))
            {
                // Validate touches the filesystem on every matching call, and any change there
                // throws instead of returning a device.
                Validate(item.Value);
                if (VolumeUuid(handle) != item.Value.VolumeUuid)
                    throw new IOException("The profile asset belongs to another volume.");
                return item.Value.Identity.ProfileDevice;
            }
        return actualDevice;
    }

    /// <summary>
    /// True when both identities name the same root and owner, a has nonzero inodes equal to b's,
    /// and each side lies on one nonzero device; the device numbers of a and b are not compared
    /// with each other.
    /// </summary>
    internal static bool SamePhysicalEntries(
        ProfileEpochLeaseIdentity a,
        ProfileEpochLeaseIdentity b) => a.ProfileRoot == b.ProfileRoot &&
                                        a.OwnerUid == b.OwnerUid &&
                                        a.ProfileInode != 0 &&
                                        a.ProfileInode == b.ProfileInode &&
                                        a.CoordinationInode != 0 &&
                                        a.CoordinationInode == b.CoordinationInode &&
                                        a.LockInode != 0 &&
                                        a.LockInode == b.LockInode &&
                                        SingleDevice(a) &&
                                        SingleDevice(b);

    /// <summary>
    /// Requires one nonzero device shared by all three entries: devices 5, 5, 5 pass, while 5, 5, 7
    /// or 0, 0, 0 fail.
    /// </summary>
    static bool SingleDevice(ProfileEpochLeaseIdentity identity) =>
        identity.ProfileDevice != 0 &&
        identity.ProfileDevice == identity.CoordinationDevice &&
        identity.ProfileDevice == identity.LockDevice;

    /// <summary>
    /// Reopens the three entries under the recorded owner and compares them with the binding and
    /// with the volume UUID, throwing InvalidDataException on any difference.
    /// </summary>
    static void Validate(Binding binding)
    {
        var identity = binding.Identity;
        using var profile = OpenChecked(identity.ProfileRoot, true, identity.OwnerUid, false);
        using var coordination = OpenCheckedRelative(
            profile,
            ".custody-coordination-v1",
            true,
            identity.OwnerUid);
        using var lockFile = OpenCheckedRelative(
            coordination,
            "epoch.lock",
            false,
            identity.OwnerUid);
        var profileRaw = ProfileEpochGuard.Native.RawIdentity(profile);
        var coordinationRaw = ProfileEpochGuard.Native.RawIdentity(coordination);
        var lockRaw = ProfileEpochGuard.Native.RawIdentity(lockFile);
        var current = new ProfileEpochLeaseIdentity(
            identity.ProfileRoot,
            profileRaw.Uid,
            profileRaw.Device,
            profileRaw.Inode,
            coordinationRaw.Device,
            coordinationRaw.Inode,
            lockRaw.Device,
            lockRaw.Inode);
        if (!SamePhysicalEntries(identity, current) ||
            VolumeUuid(profile) != binding.VolumeUuid ||
            VolumeUuid(coordination) != binding.VolumeUuid ||
            VolumeUuid(lockFile) != binding.VolumeUuid)
            throw new InvalidDataException("The bound profile entries or volume changed.");
        // A second open of the same names must land on the same device and inode pairs, so a
        // rename or replacement between the two passes throws.
        using var ancestor = OpenChecked(identity.ProfileRoot, true, identity.OwnerUid, false);
        using var ancestorCoordination = OpenCheckedRelative(
            ancestor,
            ".custody-coordination-v1",
            true,
            identity.OwnerUid);
        using var ancestorLock = OpenCheckedRelative(
            ancestorCoordination,
            "epoch.lock",
            false,
            identity.OwnerUid);
        var ancestorRaw = ProfileEpochGuard.Native.RawIdentity(ancestor);
        var ancestorCoordinationRaw = ProfileEpochGuard.Native.RawIdentity(ancestorCoordination);
        var ancestorLockRaw = ProfileEpochGuard.Native.RawIdentity(ancestorLock);
        if (ancestorRaw.Device != profileRaw.Device ||
            ancestorRaw.Inode != profileRaw.Inode ||
            ancestorCoordinationRaw.Device != coordinationRaw.Device ||
            ancestorCoordinationRaw.Inode != coordinationRaw.Inode ||
            ancestorLockRaw.Device != lockRaw.Device ||
            ancestorLockRaw.Inode != lockRaw.Inode)
            throw new InvalidDataException("The bound profile names changed during validation.");
    }

    /// <summary>
    /// The root may be opened non-strict, but names below it always get the strict mode check
    /// through OpenCheckedRelative.
    /// </summary>
    static SafeFileHandle OpenChecked(string path, bool directory, uint uid, bool strict)
    {
        var handle = ProfileEpochGuard.Native.OpenPathWithoutLinks(path, directory);
        return CheckOpened(handle, directory, uid, strict);
    }

    static SafeFileHandle OpenCheckedRelative(
        SafeFileHandle parent,
        string name,
        bool directory,
        uint uid)
    {
        var handle = ProfileEpochGuard.Native.OpenRelativeWithoutLinks(
            parent,
            name,
            directory,
            false);
        return CheckOpened(handle, directory, uid, true);
    }

    /// <summary>
    /// The owner must equal uid, the type bits (mask 0xf000) must show a directory (0x4000) or a
    /// regular file (0x8000), and regular files need exactly one link. Strict mode requires
    /// permissions of exactly 0700 for directories or 0600 for files; otherwise only the group and
    /// other write bits (octal 022) must be clear. Example: a directory with mode 0x41ed passes
    /// non-strict but fails strict.
    /// </summary>
    static SafeFileHandle CheckOpened(SafeFileHandle handle, bool directory, uint uid, bool strict)
    {
        try
        {
            var identity = ProfileEpochGuard.Native.RawIdentity(handle);
            const uint permissions = 0xfff;
            const uint privateDirectory = 0x1c0;
            const uint privateFile = 0x180;
            bool privateMode = (identity.Mode & permissions) ==
                               (directory ? privateDirectory : privateFile);
            bool sharedMode = (identity.Mode & 0x12) != 0;
            bool link = directory || identity.Links == 1;
            if (identity.Uid != uid || (identity.Mode & 0xf000) !=
                (directory ? 0x4000u : 0x8000u) || (strict ? !privateMode : sharedMode) ||
                !link)
                throw new IOException("The profile volume asset is not private and owned.");
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    static Binding ReadBinding(string path)
    {
        using var handle = OpenChecked(
            path,
            false,
            ProfileEpochGuard.Native.GetEffectiveUserId(),
            true);
        var before = ProfileEpochGuard.Native.RawIdentity(handle);
        using var stream = new FileStream(handle, FileAccess.Read);
        // Caps the file at 4096 bytes, which also keeps the int cast below in range; an empty file
        // is rejected.
        if (stream.Length <= 0 || stream.Length > 4096)
            throw new IOException("The profile volume binding size is invalid.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // A second open by name, an end-of-file check and unchanged raw identities on both handles
        // show that the name still refers to the same unmodified file after the read.
        using var confirm = OpenChecked(path, false, before.Uid, true);
        if (stream.ReadByte() != -1 ||
            ProfileEpochGuard.Native.RawIdentity(handle) != before ||
            ProfileEpochGuard.Native.RawIdentity(confirm) != before)
            throw new IOException("The profile volume binding changed during reading.");
        using var document = JsonDocument.Parse(bytes);
        // Recursively rejects repeated property names inside objects reached through property
        // values; values that are not objects are skipped.
        void Unique(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object) return;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Duplicate volume binding fields.");
                Unique(property.Value);
            }
        }
        Unique(document.RootElement);
        // A JSON null literal deserializes to null and is reported as empty.
        return JsonSerializer.Deserialize<Binding>(bytes, Json) ??
               throw new InvalidDataException("The profile volume binding is empty.");
    }

    /// <summary>
    /// Reads the volume UUID through fgetattrlist into a 20-byte buffer. The first four bytes must
    /// hold the returned length 20, and the remaining 16 bytes are the UUID, which must not be all
    /// zero. The result is 32 lowercase hex digits, the form that the Guid "N" checks accept.
    /// </summary>
    static string VolumeUuid(SafeFileHandle handle)
    {
        // Count 5 tells the call that five bitmaps follow the header.
        var attributes = new Attributes { Count = 5, Volume = unchecked((uint)(0x00040000 | 0x80000000)) };
        var result = new byte[20];
        if (GetAttributes(handle.DangerousGetHandle().ToInt32(), ref attributes, result, (nuint)result.Length, 0) != 0 ||
            BitConverter.ToUInt32(result) != result.Length || result.Skip(4).All(value => value == 0))
            throw new IOException("The profile volume UUID is unavailable.");
        return Convert.ToHexString(result.AsSpan(4)).ToLowerInvariant();
    }
}
