/*
 * Keeps the launcher token and named secrets as files under one directory, encrypted with Windows
 * DPAPI through crypt32. Each slot pairs protect and unprotect functions with an entropy value,
 * which is fixed for the token and built from the name for secrets. Create, read and enumerate
 * calls go through the SecureStoreReadMonitor, whose failures drive IsAvailable. Write and clear
 * call SecureFileSlots directly. CryptProtectOrThrow marshals bytes into DataBlob structs, calls
 * the native API and frees every buffer before returning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class WindowsDpapiTokenStore : ISecureTokenStore
{
    private const string LegacyTokenSlot = "launcher-token.dpapi";
    /// <summary>
    /// DPAPI needs the same entropy to unprotect as to protect. Changing this string leaves token
    /// files written earlier unreadable.
    /// </summary>
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("VellaTor.Launcher.Token.v1");
    private readonly string _storeDirectory;
    /// <summary>
    /// Both transforms take data and then entropy. They default to the crypt32 calls when no
    /// function is supplied.
    /// </summary>
    private readonly Func<byte[], byte[], byte[]> _protect;
    private readonly Func<byte[], byte[], byte[]> _unprotect;
    private readonly SecureStoreReadMonitor _reads;

    public WindowsDpapiTokenStore(
        string? storeDirectory = null,
        Func<byte[], byte[], byte[]>? protect = null,
        Func<byte[], byte[], byte[]>? unprotect = null,
        SecureStoreReadMonitor? reads = null)
    {
        _storeDirectory = storeDirectory ?? LauncherRuntimeOptions.GetVellaTorPath();
        _protect = protect ?? CryptProtect;
        _unprotect = unprotect ?? CryptUnprotect;
        _reads = reads ?? new SecureStoreReadMonitor("windows-dpapi");
    }

    public bool IsAvailable => !_reads.HasFailures;

    public SecureStoreRead<string?> CreateToken(Func<string> createValue)
    {
        return _reads.Read(LegacyTokenSlot, () => SecureFileSlots.Create(
            SlotPath(LegacyTokenSlot), createValue, bytes => _protect(bytes, LegacyEntropy),
            bytes => _unprotect(bytes, LegacyEntropy), false));
    }
    public SecureStoreRead<string?> ReadTokenState()
    {
        return _reads.Read(LegacyTokenSlot,
            () => SecureFileSlots.Read(SlotPath(LegacyTokenSlot), bytes => _unprotect(bytes, LegacyEntropy), false));
    }
    public SecureStoreRead<string?> ReadSecretState(string name)
    {
        return _reads.Read(SecretSlot(name), () => SecureFileSlots.Read(
            SlotPath(SecretSlot(name)), bytes => _unprotect(bytes, EntropyFor(name)), false));
    }
    public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames()
    {
        return _reads.Read("$inventory",
            () => SecureTokenStore.EnumerateFileSecretNames(_storeDirectory, ".dpapi"));
    }
    public SecureStoreRead<string?> CreateSecret(string name, Func<string> createValue)
    {
        return _reads.Read(SecretSlot(name), () => SecureFileSlots.Create(
            SlotPath(SecretSlot(name)), createValue, bytes => _protect(bytes, EntropyFor(name)),
            bytes => _unprotect(bytes, EntropyFor(name)), false));
    }
    public string? ReadToken() => ReadTokenState().Value;
    public bool WriteToken(string token) =>
        SecureFileSlots.Write(SlotPath(LegacyTokenSlot), token, bytes => _protect(bytes, LegacyEntropy),
            bytes => _unprotect(bytes, LegacyEntropy), false);
    public bool ClearToken() => SecureFileSlots.Clear(SlotPath(LegacyTokenSlot),
        bytes => _unprotect(bytes, LegacyEntropy), false);
    public string? ReadSecret(string name) => ReadSecretState(name).Value;
    public bool WriteSecret(string name, string value) =>
        SecureFileSlots.Write(SlotPath(SecretSlot(name)), value, bytes => _protect(bytes, EntropyFor(name)),
            bytes => _unprotect(bytes, EntropyFor(name)), false);
    public bool ClearSecret(string name) => SecureFileSlots.Clear(SlotPath(SecretSlot(name)),
        bytes => _unprotect(bytes, EntropyFor(name)), false);

    private static string SecretSlot(string name) => $"secret-{SecureTokenStore.Slug(name)}.dpapi";

    /// <summary>
    /// The entropy uses the raw name, while the file name uses SecureTokenStore.Slug(name). A
    /// secret can therefore be unprotected only under exactly the name it was written with.
    /// </summary>
    private static byte[] EntropyFor(string name) =>
        Encoding.UTF8.GetBytes($"VellaTor.Launcher.Secret.{name}.v1");
    private string SlotPath(string slot) => System.IO.Path.Combine(_storeDirectory, slot);
    private static byte[] CryptProtect(byte[] data, byte[] entropy) => CryptProtectOrThrow(data, entropy, true);
    private static byte[] CryptUnprotect(byte[] data, byte[] entropy) => CryptProtectOrThrow(data, entropy, false);

    /// <summary>
    /// Passes flags 0, no description and no prompt struct. On failure it throws a Win32Exception
    /// carrying the code from GetLastWin32Error, read immediately after the native call.
    /// </summary>
    private static byte[] CryptProtectOrThrow(byte[] data, byte[] entropy, bool protect)
    {
        DataBlob input = new(data);
        DataBlob additionalEntropy = new(entropy);
        // The default leaves Data zero, so DisposeLocalAlloc does nothing if the call never fills
        // it.
        DataBlob output = default;
        try
        {
            var result = protect
                ? CryptProtectData(ref input, null, ref additionalEntropy, IntPtr.Zero, IntPtr.Zero, 0, ref output)
                : CryptUnprotectData(ref input, null, ref additionalEntropy, IntPtr.Zero, IntPtr.Zero, 0, ref output);
            if (!result)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // A null or zero-length output yields an empty array rather than a copy.
            byte[] result2 = new byte[output.Length];
            if (output.Data != IntPtr.Zero && output.Length > 0)
                Marshal.Copy(output.Data, result2, 0, output.Length);
            return result2;
        }
        finally
        {
            // The input blobs came from AllocHGlobal and are freed with FreeHGlobal. The output
            // buffer is allocated by the API with LocalAlloc, so it must be released through
            // LocalFree.
            input.Dispose();
            additionalEntropy.Dispose();
            output.DisposeLocalAlloc();
        }
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? dataDescription,
        ref DataBlob optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, string? dataDescription,
        ref DataBlob optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr handle);

    /// <summary>
    /// Matches DPAPI's DATA_BLOB layout, a 32-bit length followed by a data pointer, so the field
    /// order must stay as it is.
    /// </summary>
    private struct DataBlob : IDisposable
    {
        public int Length;
        public IntPtr Data;

        /// <summary>
        /// Copies the managed bytes into unmanaged memory that this struct owns until it is
        /// disposed.
        /// </summary>
        public DataBlob(byte[] bytes)
        {
            Length = bytes.Length;
            Data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, Data, bytes.Length);
        }

        public void Dispose()
        {
            // Zeroing after the free makes a second Dispose a no-op. Because this is a struct,
            // that holds only when both calls use the same variable, as CryptProtectOrThrow does.
            if (Data == IntPtr.Zero)
                return;
            Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
            Length = 0;
        }

        public void DisposeLocalAlloc()
        {
            if (Data == IntPtr.Zero)
                return;
            LocalFree(Data);
            Data = IntPtr.Zero;
            Length = 0;
        }
    }
}
