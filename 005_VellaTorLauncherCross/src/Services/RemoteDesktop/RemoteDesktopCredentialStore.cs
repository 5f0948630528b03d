/*
 * Chooses and implements the platform store for the backend secret. Create picks a Windows DPAPI,
 * macOS Keychain or Linux Secret Service store by platform. It returns an unavailable store for
 * other platforms and for Linux without a usable Secret Service. It does the same for isolated
 * profiles unless they run on Windows with isolated QA storage on a path free of reparse points.
 * IsStructurallyUnavailable makes a similar check without building a store, testing Linux by
 * looking for secret-tool on PATH and a session bus. The Windows store keeps one DPAPI-encrypted
 * file per scope, bound to per-scope entropy, and leaves file handling to SecureFileSlots.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal static class RemoteDesktopCredentialStore
{
    public static IRemoteDesktopCredentialStore Create()
    {
        return Create(
            LauncherRuntimeOptions.IsIsolatedProfile,
            CurrentPlatform(),
            LauncherRuntimeOptions.HasIsolatedQaStorage);
    }

    /// <summary>
    /// Takes the platform and profile facts as parameters, so the choice can be exercised for any
    /// combination.
    /// </summary>
    internal static IRemoteDesktopCredentialStore Create(
        bool isIsolatedProfile,
        OSPlatform platform,
        bool hasSafeIsolatedStorage = false)
    {
        // Isolated profiles are accepted only on Windows with safe isolated
        // storage whose path contains no reparse points.
        if (isIsolatedProfile &&
            (platform != OSPlatform.Windows ||
             !hasSafeIsolatedStorage ||
             !WindowsDpapiRemoteDesktopCredentialStore.IsSafeIsolatedPath(
                 LauncherRuntimeOptions.GetVellaTorPath())))
            return new UnavailableRemoteDesktopCredentialStore();
        if (platform == OSPlatform.Windows)
            return new WindowsDpapiRemoteDesktopCredentialStore(isIsolatedProfile);
        if (platform == OSPlatform.OSX)
            return new MacKeychainRemoteDesktopCredentialStore();
        if (platform == OSPlatform.Linux)
            return LinuxSecretServiceRemoteDesktopCredentialStore.IsUsable()
                ? new LinuxSecretServiceRemoteDesktopCredentialStore()
                : new UnavailableRemoteDesktopCredentialStore();
        return new UnavailableRemoteDesktopCredentialStore();
    }

    internal static bool IsStructurallyUnavailable()
    {
        var platform = CurrentPlatform();
        if (LauncherRuntimeOptions.IsIsolatedProfile &&
            (platform != OSPlatform.Windows ||
             !LauncherRuntimeOptions.HasIsolatedQaStorage ||
             !WindowsDpapiRemoteDesktopCredentialStore.IsSafeIsolatedPath(
                 LauncherRuntimeOptions.GetVellaTorPath()))) {
            return true;
        }
        if (platform == OSPlatform.Linux) {
            // On Linux the store counts as unavailable when secret-tool is not found on PATH or no
            // session bus can be located.
            return !ExecutableOnPath("secret-tool") ||
                   !HasSessionBus(
                       Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"),
                       Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR"));
        }
        // Windows and macOS are treated as available here, and any other platform is unavailable.
        return platform != OSPlatform.Windows && platform != OSPlatform.OSX;
    }

    internal static bool HasSessionBus(string? busAddress, string? runtimeDir)
    {
        // A non-blank bus address is enough; otherwise a "bus" entry must exist in the runtime
        // directory. For example, (null, "/run/user/1000") is true only if /run/user/1000/bus
        // exists.
        return !string.IsNullOrWhiteSpace(busAddress) ||
               (!string.IsNullOrWhiteSpace(runtimeDir) &&
                Path.Exists(Path.Combine(runtimeDir!, "bus")));
    }

    private static bool ExecutableOnPath(string name)
    {
        // Looks for a file with exactly this name in any non-empty PATH directory.
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, name)));
    }

    private static OSPlatform CurrentPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OSPlatform.Windows;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OSPlatform.OSX;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return OSPlatform.Linux;
        // Any other OS gets a platform value that matches none of the branches in Create, so it
        // receives the unavailable store.
        return OSPlatform.Create("unsupported");
    }
}

/// <summary>
/// Reads report Unavailable and every write or clear returns false.
/// </summary>
internal sealed class UnavailableRemoteDesktopCredentialStore : IRemoteDesktopCredentialStore
{
    public RemoteDesktopCredentialProtection Protection => RemoteDesktopCredentialProtection.Unavailable;
    public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope) =>
        RemoteDesktopCredentialRead.Unavailable;
    public string? Read(RemoteDesktopCredentialScope scope) => null;
    public bool Write(RemoteDesktopCredentialScope scope, string credential) => false;
    public bool Clear(RemoteDesktopCredentialScope scope) => false;
}

internal sealed class InMemoryRemoteDesktopCredentialStore : IRemoteDesktopCredentialStore
{
    /// <summary>
    /// Keyed by the scope's storage key with ordinal comparison, so keys that differ only in case
    /// stay separate.
    /// </summary>
    private readonly Dictionary<string, string> _entries = new(StringComparer.Ordinal);

    public InMemoryRemoteDesktopCredentialStore(
        RemoteDesktopCredentialProtection protection = RemoteDesktopCredentialProtection.InMemoryTestDouble)
    {
        Protection = protection;
    }

    public RemoteDesktopCredentialProtection Protection { get; }
    public IReadOnlyCollection<string> StorageKeys => _entries.Keys;
    /// <summary>
    /// Unreachable and Corrupt make reads report Unavailable or Corrupt and make writes and clears
    /// fail. ClearFailure fails only Clear, which lets tests reach the paths where a secret can't
    /// be removed.
    /// </summary>
    public bool SimulateStoreUnreachable { get; set; }
    public bool SimulateStoreCorrupt { get; set; }
    public bool SimulateClearFailure { get; set; }

    public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope)
    {
        if (SimulateStoreUnreachable) return RemoteDesktopCredentialRead.Unavailable;
        if (SimulateStoreCorrupt) return RemoteDesktopCredentialRead.Corrupt;
        return _entries.TryGetValue(scope.StorageKey(), out var value)
            ? RemoteDesktopCredentialRead.Found(value)
            : RemoteDesktopCredentialRead.Missing;
    }

    public string? Read(RemoteDesktopCredentialScope scope) =>
        ReadCredential(scope).Value;

    public bool Write(RemoteDesktopCredentialScope scope, string credential)
    {
        if (SimulateStoreUnreachable || SimulateStoreCorrupt) return false;
        // An empty credential is treated as a clear request, as in the Windows store.
        if (string.IsNullOrEmpty(credential)) return Clear(scope);
        _entries[scope.StorageKey()] = credential;
        return true;
    }

    public bool Clear(RemoteDesktopCredentialScope scope)
    {
        if (SimulateStoreUnreachable || SimulateStoreCorrupt || SimulateClearFailure) return false;
        _entries.Remove(scope.StorageKey());
        return true;
    }
}

internal sealed class WindowsDpapiRemoteDesktopCredentialStore : IRemoteDesktopCredentialStore
{
    /// <summary>
    /// Set for isolated profiles; reads and clears then recheck the slot path for reparse points
    /// first.
    /// </summary>
    private readonly bool _requireIsolatedStorage;

    public WindowsDpapiRemoteDesktopCredentialStore(bool requireIsolatedStorage = false)
    {
        _requireIsolatedStorage = requireIsolatedStorage;
    }

    public RemoteDesktopCredentialProtection Protection => RemoteDesktopCredentialProtection.WindowsDpapi;

    /// <summary>
    /// Isolated custody is valid only when isolated QA storage is present and
    /// no existing component of the path, up to the filesystem root, is a
    /// symlink, junction, mount, or other reparse point.
    /// </summary>
    internal static bool IsSafeIsolatedPath(string path)
    {
        // Without isolated QA storage no path counts as safe, whatever its components.
        if (!LauncherRuntimeOptions.HasIsolatedQaStorage) return false;
        try {
            var targetDir = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(
                Path.GetFullPath(path));
            // Walk upward from the exact path to the filesystem root.
            for (var current = targetDir;
                 !string.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current)) {
                try {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        return false;
                }
                catch (FileNotFoundException) {
                    // Components that do not exist yet are skipped.
                }
                catch (DirectoryNotFoundException) {
                }
                // Ends the walk if the parent equals the current path. The loop also ends when no
                // parent is returned.
                if (string.Equals(Path.GetDirectoryName(current), current, StringComparison.Ordinal)) break;
            }
            return true;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) {
            // Any failure to resolve or inspect the path is treated as not safe.
            return false;
        }
    }

    public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope)
    {
        // The check runs on each read, so a reparse point added after the store was created is
        // still caught.
        if (_requireIsolatedStorage && !IsSafeIsolatedPath(PathFor(scope)))
            return RemoteDesktopCredentialRead.Unavailable;
        // Decryption runs inside SecureFileSlots with the scope's entropy. Any slot state other
        // than Found, NotFound or Corrupt becomes Unavailable.
        var read = SecureFileSlots.Read(
            PathFor(scope),
            bytes => Protect(bytes, EntropyFor(scope), protect: false),
            requireCheckedParent: false);
        return read.State switch {
            SecureStoreState.Found => RemoteDesktopCredentialRead.Found(read.Value!),
            SecureStoreState.NotFound => RemoteDesktopCredentialRead.Missing,
            SecureStoreState.Corrupt => RemoteDesktopCredentialRead.Corrupt,
            _ => RemoteDesktopCredentialRead.Unavailable,
        };
    }

    public string? Read(RemoteDesktopCredentialScope scope)
    {
        return ReadCredential(scope).Value;
    }

    public bool Write(RemoteDesktopCredentialScope scope, string credential)
    {
        if (string.IsNullOrEmpty(credential))
            return Clear(scope);
        // A custody failure on the current slot returns false before the file is touched.
        if (ReadCredential(scope).IsCustodyFailure)
            return false;
        return SecureFileSlots.Write(
            PathFor(scope),
            credential,
            bytes => Protect(bytes, EntropyFor(scope), protect: true),
            bytes => Protect(bytes, EntropyFor(scope), protect: false),
            requireCheckedParent: false);
    }

    public bool Clear(RemoteDesktopCredentialScope scope)
    {
        if (_requireIsolatedStorage && !IsSafeIsolatedPath(PathFor(scope))) return false;
        return SecureFileSlots.Clear(
            PathFor(scope),
            bytes => Protect(bytes, EntropyFor(scope), protect: false),
            requireCheckedParent: false);
    }

    private static string PathFor(RemoteDesktopCredentialScope scope)
    {
        // Gives one file per scope under the launcher data path, named from the scope's storage
        // key with a .dpapi suffix.
        return LauncherRuntimeOptions.GetVellaTorPath($"{scope.StorageKey()}.dpapi");
    }

    private static byte[] EntropyFor(RemoteDesktopCredentialScope scope)
    {
        // Putting the storage key into the entropy means a file moved to another scope's path
        // won't decrypt with that scope's entropy.
        return Encoding.UTF8.GetBytes("VellaTor.RemoteDesktop.Backend." + scope.StorageKey() + ".v1");
    }

    /// <summary>
    /// Calls CryptProtectData or CryptUnprotectData with no description, prompt or flags, so the
    /// current user's default DPAPI scope applies. Input buffers are copied into HGlobal memory and
    /// freed with FreeHGlobal, while the output buffer is allocated by DPAPI and freed with
    /// LocalFree.
    /// </summary>
    private static byte[] Protect(byte[] data, byte[] entropy, bool protect)
    {
        var input = new DataBlob(data);
        var extra = new DataBlob(entropy);
        var output = new DataBlob();
        try {
            var ok = protect
                ? CryptProtectData(ref input, null, ref extra, IntPtr.Zero, IntPtr.Zero, 0, ref output)
                : CryptUnprotectData(ref input, null, ref extra, IntPtr.Zero, IntPtr.Zero, 0, ref output);
            // Failure throws with the Win32 error captured through SetLastError.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Length];
            // An empty output yields a zero-length array.
            if (output.Data != IntPtr.Zero && output.Length > 0)
                Marshal.Copy(output.Data, result, 0, output.Length);
            return result;
        }
        finally {
            input.Dispose();
            extra.Dispose();
            output.DisposeLocalAlloc();
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn,
        string? description,
        ref DataBlob entropy,
        IntPtr reserved,
        IntPtr prompt,
        int flags,
        ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn,
        string? description,
        ref DataBlob entropy,
        IntPtr reserved,
        IntPtr prompt,
        int flags,
        ref DataBlob dataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr handle);

    /// <summary>
    /// Matches the native DATA_BLOB layout: a 32-bit length followed by a data pointer.
    /// </summary>
    private struct DataBlob : IDisposable
    {
        public int Length;
        public IntPtr Data;

        public DataBlob(byte[] bytes)
        {
            Length = bytes.Length;
            Data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, Data, bytes.Length);
        }

        public void Dispose()
        {
            // Zeroing the pointer after release makes a repeat call on the same value a no-op.
            if (Data == IntPtr.Zero) return;
            Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
            Length = 0;
        }

        /// <summary>
        /// Used only for the output blob, whose memory comes from DPAPI and must be released with
        /// LocalFree, not FreeHGlobal.
        /// </summary>
        public void DisposeLocalAlloc()
        {
            if (Data == IntPtr.Zero) return;
            LocalFree(Data);
            Data = IntPtr.Zero;
            Length = 0;
        }
    }
}
