/*
 * Binds a macOS profile directory to the volume it lives on. The binding is a small JSON record
 * holding the volume UUID plus the device and inode numbers of the profile root, its coordination
 * directory and its lock file. Configure or EnsureConfigured reads and checks that record into a
 * process-wide cache. Validate reopens the three entries without following links and requires
 * owner, mode, inodes and volume UUID to still match. Resolve maps an open asset handle back to
 * the recorded device number of the deepest bound profile containing it. A per-thread scope caches
 * Validate results, and outside macOS the public entry points return early or throw.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using static VellaTor.DesktopUpdate.ProfileEpochGuard;
using static VellaTor.DesktopUpdate.ProfileEpochGuard.Native;

namespace VellaTor.DesktopUpdate;

public static class MacProfileVolumeIdentity
{
	internal const string FileName = "volume-identity-v1.json";
	/// <summary>
	/// Loaded bindings keyed by normalized profile path; Resolve scans every entry, so an empty map
	/// makes Resolve a pass-through.
	/// </summary>
	private static readonly ConcurrentDictionary<string, Binding> Bindings = new(StringComparer.Ordinal);
	/// <summary>
	/// Link-stat of each binding file at load time, letting EnsureConfigured skip rereading a file
	/// whose stat is unchanged.
	/// </summary>
	private static readonly ConcurrentDictionary<string, LinkStat> BindingStamps = new(StringComparer.Ordinal);
	/// <summary>
	/// Per-thread scope shared by nested BeginValidationScope calls; null when no scope is open on
	/// this thread.
	/// </summary>
	[ThreadStatic] private static ValidationScope? t_validationScope;
	[ThreadStatic] private static long t_validationCountForTests;
	/// <summary>
	/// Reused per thread by Resolve so each lookup does not allocate a new descriptor-info buffer;
	/// it is cleared before every use.
	/// </summary>
	[ThreadStatic] private static byte[]? t_descriptorBuffer;
	/// <summary>
	/// Rejects JSON members the Binding record does not declare, so an unexpected field fails
	/// deserialization instead of being ignored.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
	};
	[DllImport("libc", SetLastError = true, EntryPoint = "fgetattrlist")] private static extern int GetAttributes(int fd, ref Attributes attributes, byte[] buffer, nuint size, uint options);
	[DllImport("/usr/lib/libproc.dylib", SetLastError = true, EntryPoint = "proc_pidfdinfo")] private static extern int GetDescriptorPath(int pid, int fd, int flavor, byte[] buffer, int size);
	/// <summary>
	/// Record equality lets Publish and ValidationScope compare a reread or cached binding against
	/// the expected one member by member.
	/// </summary>
	private sealed record Binding(int Schema, string VolumeUuid, ProfileEpochLeaseIdentity Identity);
	private sealed record ValidatedMount(Binding Binding, ulong ActualDevice);

	internal static long ThreadValidationCountForTests => t_validationCountForTests;

	/// <summary>
	/// Nested calls reuse the same scope and bump Depth; only the matching outermost Dispose clears
	/// it and detaches it from the thread.
	/// </summary>
	public static IDisposable BeginValidationScope()
	{
		ValidationScope? scope = t_validationScope;
		scope ??= new ValidationScope();
		scope.Depth++;
		t_validationScope = scope;
		return scope;
	}

	/// <summary>
	/// Drops cached validations without closing the scope, forcing the next ValidateInScope to run
	/// Validate again.
	/// </summary>
	public static void InvalidateValidationScope()
	{
		t_validationScope?.Clear();
	}

	internal static bool HasValidationScopeOnThisThread => t_validationScope is not null;

	/// <summary>
	/// Paths are normalized first so cache keys and the stored ProfileRoot compare ordinally on the
	/// same form.
	/// </summary>
	public static void Configure(string profile)
	{
		if (!OperatingSystem.IsMacOS()) return;
		profile = Normalize(profile);
		string path = Path.Combine(profile, ".custody-coordination-v1", FileName);
		// A missing binding file means the profile is unbound: any cached binding is forgotten and
		// scope results are discarded.
		if (!TryStatLink(path, out LinkStat expectedStamp))
		{
			Bindings.TryRemove(profile, out _);
			BindingStamps.TryRemove(profile, out _);
			t_validationScope?.Clear();
			return;
		}
		Binding binding = ReadBinding(path);
		// The stored root must equal this normalized path, and VolumeUuid must be 32 hex digits
		// with no dashes, the form VolumeUuid produces.
		if (binding.Schema != 1 || binding.Identity.ProfileRoot != profile ||
			!Guid.TryParseExact(binding.VolumeUuid, "N", out _) || !SingleDevice(binding.Identity))
			throw new InvalidDataException("The profile volume binding is invalid.");
		// Validation runs before the cache is updated, so a failed check leaves any earlier cached
		// binding in place.
		ulong device = Validate(binding);
		Bindings[profile] = binding;
		BindingStamps[profile] = expectedStamp;
		t_validationScope?.Record(profile, binding, device);
	}

	public static void EnsureConfigured(string profile)
	{
		if (!OperatingSystem.IsMacOS()) return;
		profile = Normalize(profile);
		if (!TryStatLink(Path.Combine(profile, ".custody-coordination-v1", FileName), out LinkStat currentStamp))
		{
			Bindings.TryRemove(profile, out _);
			BindingStamps.TryRemove(profile, out _);
			t_validationScope?.Clear();
			return;
		}
		// The cached binding is reused only when both maps hold the profile and the file's current
		// stat equals the one recorded at load; otherwise Configure rereads it.
		if (Bindings.TryGetValue(profile, out Binding? binding) &&
			BindingStamps.TryGetValue(profile, out LinkStat expectedStamp) && expectedStamp == currentStamp)
		{
			ValidateInScope(profile, binding);
			return;
		}
		Configure(profile);
	}

	/// <summary>
	/// Diagnostic only: it never throws, returning true with a mismatch description when a valid
	/// binding no longer fits, and false for unbound, malformed or unreadable profiles.
	/// </summary>
	public static bool TryInspectMismatch(string profile, out MacProfileVolumeMismatch? mismatch)
	{
		mismatch = null;
		// Relative or blank paths are refused up front, since normalization and the stored root
		// comparison need an absolute path.
		if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(profile) || !Path.IsPathFullyQualified(profile))
			return false;
		try
		{
			profile = Normalize(profile);
			ValidateChain(profile);
			string path = Path.Combine(profile, ".custody-coordination-v1", FileName);
			if (!PathExists(path)) return false;
			Binding binding = ReadBinding(path);
			if (binding.Schema != 1 || binding.Identity is null ||
				string.IsNullOrWhiteSpace(binding.Identity.ProfileRoot) ||
				!Guid.TryParseExact(binding.VolumeUuid, "N", out _) || !SingleDevice(binding.Identity))
				return false;
			// A root that differs from the given path is reported as a moved profile before any
			// entries are opened.
			if (!string.Equals(binding.Identity.ProfileRoot, profile, StringComparison.Ordinal))
			{
				mismatch = new MacProfileVolumeMismatch(
					MacProfileVolumeMismatchKind.ProfilePathChanged,
					profile,
					binding.Identity.ProfileRoot);
				return true;
			}
			// Entries are checked against the current process owner rather than the stored
			// OwnerUid, so a foreign-owned tree fails the open and ends in the catch.
			uint effectiveUid = GetEffectiveUserId();
			using SafeFileHandle root = OpenChecked(profile, true, effectiveUid, strict: false);
			using SafeFileHandle coordination = OpenCheckedRelative(root, ".custody-coordination-v1", true, effectiveUid);
			using SafeFileHandle lockHandle = OpenCheckedRelative(coordination, "epoch.lock", false, effectiveUid);
			FileIdentity rootIdentity = RawIdentity(root);
			FileIdentity coordinationIdentity = RawIdentity(coordination);
			FileIdentity lockIdentity = RawIdentity(lockHandle);
			ProfileEpochLeaseIdentity openedGraph = new(
				profile,
				rootIdentity.Uid,
				rootIdentity.Device,
				rootIdentity.Inode,
				coordinationIdentity.Device,
				coordinationIdentity.Inode,
				lockIdentity.Device,
				lockIdentity.Inode);
			// Any differing inode, owner or volume UUID on any of the three entries is reported as
			// a single VolumeOrEntriesChanged kind.
			if (!SamePhysicalEntries(binding.Identity, openedGraph) ||
				VolumeUuid(root) != binding.VolumeUuid ||
				VolumeUuid(coordination) != binding.VolumeUuid ||
				VolumeUuid(lockHandle) != binding.VolumeUuid)
			{
				mismatch = new MacProfileVolumeMismatch(
					MacProfileVolumeMismatchKind.VolumeOrEntriesChanged,
					profile,
					binding.Identity.ProfileRoot);
				return true;
			}
			return false;
		}
		catch
		{
			// Every failure, including unreadable or malformed binding files, is treated as no
			// reportable mismatch.
			return false;
		}
	}

	/// <summary>
	/// Writes a binding for an existing profile only while holding its epoch lease, and only if the
	/// live entries still match the caller's expected identity.
	/// </summary>
	public static async Task BindVerifiedLegacyProfileAsync(ProfileEpochLeaseIdentity expected, CancellationToken token)
	{
		if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
		if (expected.ProfileRoot != Normalize(expected.ProfileRoot) || !SingleDevice(expected))
			throw new InvalidDataException("The legacy device binding is invalid.");
		using ProfileEpochLease lease = await AcquireAsync(expected.ProfileRoot, token).ConfigureAwait(false);
		ProfileEpochLeaseIdentity current = lease.CaptureIdentity();
		if (!SamePhysicalEntries(expected, current))
			throw new InvalidDataException("The legacy profile entries changed; volume repair refused.");
		string path = Path.Combine(expected.ProfileRoot, ".custody-coordination-v1", FileName);
		// Repair is create-only; an existing binding file, even a differing one, makes this throw.
		if (PathExists(path)) throw new IOException("A volume binding already exists; repair never overwrites it.");
		using SafeFileHandle root = OpenPath(expected.ProfileRoot, true);
		// The volume UUID is taken from the currently opened root, while the device and inode
		// numbers come from the verified expected identity.
		Binding binding = new(1, VolumeUuid(root), expected);
		Validate(binding);
		Publish(path, binding);
	}

	/// <summary>
	/// Writes the record to a uniquely named owner-only temporary file, flushes it to disk, then
	/// renames it into place.
	/// </summary>
	private static void Publish(string path, Binding binding)
	{
		if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
		Validate(binding);
		// A fresh random suffix together with CreateNew keeps concurrent publishers from sharing
		// or reusing a temporary file.
		string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
		using (FileStream stream = new(temporary, new FileStreamOptions
		{
			Mode = FileMode.CreateNew,
			Access = FileAccess.Write,
			Share = FileShare.None,
			UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
		}))
		{
			stream.Write(JsonSerializer.SerializeToUtf8Bytes(binding, Json));
			stream.Flush(true);
		}
		// Validated again after the write so a change during the flush is caught before the rename
		// makes the record visible.
		Validate(binding);
		// File.Move without the overwrite flag fails if the target appeared meanwhile, keeping
		// existing bindings intact.
		File.Move(temporary, path);
		SyncDirectory(Path.GetDirectoryName(path)!);
		// Rereads through ReadBinding's owner, mode and link checks and requires an equal record
		// before caching it.
		if (ReadBinding(path) != binding) throw new IOException("The published profile volume binding changed.");
		Configure(binding.Identity.ProfileRoot);
		// Confirms that Configure stored exactly this binding, not an earlier one or nothing.
		if (!Bindings.TryGetValue(binding.Identity.ProfileRoot, out Binding? retained) || retained != binding)
			throw new IOException("The profile volume binding was not retained.");
	}

	internal static void InitializeNewProfile(ProfileEpochLeaseIdentity identity)
	{
		// Profiles that already contain the mac-own-key-custody-v1 directory, or already have a
		// binding file, are left unbound by this path.
		if (!OperatingSystem.IsMacOS() || Directory.Exists(Path.Combine(identity.ProfileRoot, "mac-own-key-custody-v1")))
			return;
		string path = Path.Combine(identity.ProfileRoot, ".custody-coordination-v1", FileName);
		if (PathExists(path)) return;
		using SafeFileHandle root = OpenPath(identity.ProfileRoot, true);
		Binding binding = new(1, VolumeUuid(root), identity);
		Validate(binding);
		Publish(path, binding);
	}

	public static ulong Resolve(SafeFileHandle handle, ulong actualDevice)
	{
		// Without any loaded binding the handle's own device number is returned unchanged.
		if (!OperatingSystem.IsMacOS() || Bindings.IsEmpty) return actualDevice;
		byte[] buffer = t_descriptorBuffer ??= new byte[1200];
		Array.Clear(buffer);
		// The libproc call must fill the whole buffer; any shorter result, including failure, is
		// treated as an unavailable path.
		if (GetDescriptorPath(Environment.ProcessId, handle.DangerousGetHandle().ToInt32(), 2, buffer, buffer.Length) != buffer.Length)
			throw new IOException("The pinned profile asset path is unavailable.");
		// The path bytes sit at a fixed offset within the returned descriptor info and must be
		// NUL-terminated within that slice.
		Span<byte> path = buffer.AsSpan(176, 1024);
		int end = path.IndexOf((byte)0);
		if (end < 0) throw new IOException("The pinned profile asset path is invalid.");
		string normalized = Normalize(Encoding.UTF8.GetString(path[..end]));
		string? bestProfile = null;
		Binding? bestBinding = null;
		foreach (var item in Bindings)
		{
			// Matches the profile itself or anything below it; the trailing slash keeps a binding
			// for /Users/a/p from matching /Users/a/pp.
			if (normalized == item.Key || normalized.StartsWith(item.Key + "/", StringComparison.Ordinal))
			{
				// Longest key wins: with bindings /Users/a/p and /Users/a/p/sub, a file
				// /Users/a/p/sub/x resolves to the sub binding.
				if (bestProfile == null || item.Key.Length > bestProfile.Length)
				{
					bestProfile = item.Key;
					bestBinding = item.Value;
				}
			}
		}
		if (bestProfile == null || bestBinding is null) return actualDevice;
		ulong mounted = ValidateInScope(bestProfile, bestBinding);
		// A device number differing from the validated mount is accepted only if the handle's
		// volume UUID still equals the bound one.
		if (actualDevice != mounted && VolumeUuid(handle) != bestBinding.VolumeUuid)
			throw new IOException("The profile asset belongs to another volume.");
		// Returns the recorded device rather than the live one, giving callers a stable number for
		// bound assets.
		return bestBinding.Identity.ProfileDevice;
	}

	/// <summary>
	/// Returns the live root device number, taken from the thread's scope when it already validated
	/// this exact binding.
	/// </summary>
	private static ulong ValidateInScope(string profile, Binding binding)
	{
		if (t_validationScope is { } scope && scope.TryGetValidated(profile, binding, out ulong device))
			return device;
		device = Validate(binding);
		t_validationScope?.Record(profile, binding, device);
		return device;
	}

	/// <summary>
	/// Device numbers are not compared between the two identities, only required to be non-zero and
	/// shared by all three entries within each.
	/// </summary>
	internal static bool SamePhysicalEntries(ProfileEpochLeaseIdentity a, ProfileEpochLeaseIdentity b) =>
		a.ProfileRoot == b.ProfileRoot && a.OwnerUid == b.OwnerUid &&
		a.ProfileInode != 0 && a.ProfileInode == b.ProfileInode &&
		a.CoordinationInode != 0 && a.CoordinationInode == b.CoordinationInode &&
		a.LockInode != 0 && a.LockInode == b.LockInode &&
		SingleDevice(a) && SingleDevice(b);
	private static bool SingleDevice(ProfileEpochLeaseIdentity identity) =>
		identity.ProfileDevice != 0 && identity.ProfileDevice == identity.CoordinationDevice &&
		identity.ProfileDevice == identity.LockDevice;

	/// <summary>
	/// Opens the chain twice: the first pass checks ownership, modes, inodes and volume UUIDs, and
	/// the second confirms the names still lead to the same objects.
	/// </summary>
	private static ulong Validate(Binding binding)
	{
		t_validationCountForTests++;
		ProfileEpochLeaseIdentity identity = binding.Identity;
		using SafeFileHandle root = OpenChecked(identity.ProfileRoot, true, identity.OwnerUid, false);
		using SafeFileHandle coordination = OpenCheckedRelative(root, ".custody-coordination-v1", true, identity.OwnerUid);
		using SafeFileHandle lockHandle = OpenCheckedRelative(coordination, "epoch.lock", false, identity.OwnerUid);
		// Raw identities are read from open descriptors, so later renames of the names cannot
		// change what was checked.
		FileIdentity r = RawIdentity(root), c = RawIdentity(coordination), l = RawIdentity(lockHandle);
		ProfileEpochLeaseIdentity rawIdentity = new(identity.ProfileRoot, r.Uid, r.Device, r.Inode, c.Device, c.Inode, l.Device, l.Inode);
		if (!SamePhysicalEntries(identity, rawIdentity) ||
			VolumeUuid(root) != binding.VolumeUuid || VolumeUuid(coordination) != binding.VolumeUuid ||
			VolumeUuid(lockHandle) != binding.VolumeUuid)
			throw new InvalidDataException("The bound profile entries or volume changed.");
		using SafeFileHandle currentRoot = OpenChecked(identity.ProfileRoot, true, identity.OwnerUid, false);
		using SafeFileHandle currentCoordination = OpenCheckedRelative(currentRoot, ".custody-coordination-v1", true, identity.OwnerUid);
		using SafeFileHandle currentLock = OpenCheckedRelative(currentCoordination, "epoch.lock", false, identity.OwnerUid);
		FileIdentity cr = RawIdentity(currentRoot), cc = RawIdentity(currentCoordination), cl = RawIdentity(currentLock);
		// A rename or swap between the two passes shows up as a different device or inode and
		// aborts validation.
		if (cr.Device != r.Device || cr.Inode != r.Inode || cc.Device != c.Device || cc.Inode != c.Inode ||
			cl.Device != l.Device || cl.Inode != l.Inode)
			throw new InvalidDataException("The bound profile names changed during validation.");
		return r.Device;
	}

	/// <summary>
	/// Root opens use strict false, so only group and other write bits are refused; child entries
	/// always use the strict owner-only check.
	/// </summary>
	private static SafeFileHandle OpenChecked(string path, bool directory, uint uid, bool strict)
	{
		return CheckOpened(OpenPathWithoutLinks(path, directory), directory, uid, strict);
	}
	private static SafeFileHandle OpenCheckedRelative(SafeFileHandle parent, string name, bool directory, uint uid)
	{
		return CheckOpened(OpenRelativeWithoutLinks(parent, name, directory, false), directory, uid, true);
	}
	private static SafeFileHandle CheckOpened(SafeFileHandle handle, bool directory, uint uid, bool strict)
	{
		try
		{
			FileIdentity identity = RawIdentity(handle);
			// The type bits must match directory or regular file; strict mode requires exactly
			// owner rwx for directories or owner read/write for files, and regular files must have
			// one link.
			if (identity.Uid != uid || (identity.Mode & 0b1111_0000_0000_0000) != (directory ? 0b0100_0000_0000_0000u : 0b1000_0000_0000_0000u) ||
				(strict ? (identity.Mode & 0b111_111_111_111) != (directory ? 0b111_000_000u : 0b110_000_000u) : (identity.Mode & 0b010_010) != 0) ||
				(!directory && identity.Links != 1u)) throw new IOException("The profile volume asset is not private and owned.");
			return handle;
		}
		catch { handle.Dispose(); throw; }
	}

	/// <summary>
	/// Reads the file once and opens it a second time to confirm the name still points at the same
	/// file before trusting the bytes.
	/// </summary>
	private static Binding ReadBinding(string path)
	{
		using SafeFileHandle handle = OpenChecked(path, false, Native.GetEffectiveUserId(), true);
		FileIdentity opened = RawIdentity(handle);
		using FileStream stream = new(handle, FileAccess.Read);
		// Empty files and files over 4096 bytes are refused before allocating the buffer.
		if (stream.Length is <= 0 or > 4096)
			throw new IOException("The profile volume binding size is invalid.");
		byte[] data = new byte[checked((int)stream.Length)];
		stream.ReadExactly(data);
		using SafeFileHandle again = OpenChecked(path, false, opened.Uid, true);
		// Requires end of file after the read and an unchanged identity on both handles, catching
		// growth or replacement mid-read.
		if (stream.ReadByte() != -1 || RawIdentity(handle) != opened || RawIdentity(again) != opened)
			throw new IOException("The profile volume binding changed during reading.");
		using var document = JsonDocument.Parse(data);
		// Recurses into property values that are objects so duplicate names are refused, as the
		// deserializer might otherwise keep only one of them.
		void Unique(JsonElement element)
		{
			if (element.ValueKind != JsonValueKind.Object) return;
			HashSet<string> names = new(StringComparer.Ordinal);
			foreach (var property in element.EnumerateObject())
			{
				if (!names.Add(property.Name))
					throw new InvalidDataException("Duplicate volume binding fields.");
				Unique(property.Value);
			}
		}
		Unique(document.RootElement);
		return JsonSerializer.Deserialize<Binding>(data, Json) ?? throw new InvalidDataException("The profile volume binding is empty.");
	}

	/// <summary>
	/// Reads the volume UUID with fgetattrlist and returns it as 32 lowercase hex digits, matching
	/// the "N" Guid format checked in Configure.
	/// </summary>
	private static string VolumeUuid(SafeFileHandle handle)
	{
		Attributes attributes = new() { Count = 5, Volume = 0x8004_0000u };
		byte[] buffer = new byte[20];
		// The first four bytes hold the returned length, which must equal the 20-byte buffer; an
		// all-zero UUID is rejected.
		if (GetAttributes(handle.DangerousGetHandle().ToInt32(), ref attributes, buffer, (nuint)buffer.Length, 0) != 0 ||
			BitConverter.ToUInt32(buffer) != buffer.Length || buffer.Skip(4).All(value => value == 0))
			throw new IOException("The profile volume UUID is unavailable.");
		return Convert.ToHexString(buffer.AsSpan(4)).ToLowerInvariant();
	}

	/// <summary>
	/// Layout for the fgetattrlist attribute request; field order and widths must stay as declared
	/// for the native call.
	/// </summary>
	private struct Attributes
	{
		public ushort Count, Reserved;
		public uint Common, Volume, Directory, File, Fork;
	}

	private sealed class ValidationScope : IDisposable
	{
		private readonly Dictionary<string, ValidatedMount> _validated = new(StringComparer.Ordinal);
		/// <summary>
		/// Count of open BeginValidationScope calls sharing this instance on the thread.
		/// </summary>
		public int Depth;

		public bool TryGetValidated(string profile, Binding expected, out ulong actualDevice)
		{
			if (_validated.TryGetValue(profile, out ValidatedMount? mount) && mount.Binding == expected)
			{
				actualDevice = mount.ActualDevice;
				return true;
			}
			actualDevice = 0;
			return false;
		}

		public void Record(string profile, Binding binding, ulong actualDevice) =>
			_validated[profile] = new ValidatedMount(binding, actualDevice);

		public void Clear() => _validated.Clear();

		public void Dispose()
		{
			// Inner disposals only decrement; the last one clears results and detaches the scope
			// only if it is still the thread's current one.
			if (--Depth > 0) return;
			_validated.Clear();
			if (ReferenceEquals(t_validationScope, this)) t_validationScope = null;
		}
	}
}
