/*
 * Stores the launcher token and named secrets as plain files under one directory. Create, read and
 * enumerate calls are each wrapped in a SecureStoreReadMonitor under a slot key. IsAvailable turns
 * false once that monitor has recorded any failure. Writes and clears call SecureFileSlots
 * directly and are not routed through the monitor.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class FileSecureTokenStore : ISecureTokenStore
{
    private const string LegacyTokenSlot = "launcher-token.automation";
    private readonly string _storeDirectory;
    private readonly SecureStoreReadMonitor _reads;

    public FileSecureTokenStore(
        string? storeDirectory = null,
        SecureStoreReadMonitor? reads = null)
    {
        // Without an explicit directory, every slot lives under the launcher path from
        // LauncherRuntimeOptions.
        _storeDirectory = storeDirectory ?? LauncherRuntimeOptions.GetVellaTorPath();
        _reads = reads ?? new SecureStoreReadMonitor("file-keystore");
    }

    public bool IsAvailable => !_reads.HasFailures;

    /// <summary>
    /// Null fills the two positions where the DPAPI store passes its protect and unprotect
    /// functions, so values are stored without a transform. The final flag is true here, where that
    /// store passes false.
    /// </summary>
    public SecureStoreRead<string?> CreateToken(Func<string> createValue)
    {
        return _reads.Read(LegacyTokenSlot,
            () => SecureFileSlots.Create(SlotPath(LegacyTokenSlot), createValue, null, null, true));
    }
    public SecureStoreRead<string?> ReadTokenState()
    {
        return _reads.Read(LegacyTokenSlot,
            () => SecureFileSlots.Read(SlotPath(LegacyTokenSlot), null, true));
    }
    public SecureStoreRead<string?> ReadSecretState(string name)
    {
        return _reads.Read(SecretSlot(name),
            () => SecureFileSlots.Read(SlotPath(SecretSlot(name)), null, true));
    }
    public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames()
    {
        // $inventory is the monitor key for listing. The .dat suffix matches the one SecretSlot
        // appends.
        return _reads.Read("$inventory",
            () => SecureTokenStore.EnumerateFileSecretNames(_storeDirectory, ".dat"));
    }
    public SecureStoreRead<string?> CreateSecret(string name, Func<string> createValue)
    {
        return _reads.Read(SecretSlot(name),
            () => SecureFileSlots.Create(SlotPath(SecretSlot(name)), createValue, null, null, true));
    }
    public string? ReadToken() => ReadTokenState().Value;
    public bool WriteToken(string token) =>
        SecureFileSlots.Write(SlotPath(LegacyTokenSlot), token, null, null, true);
    public bool ClearToken() => SecureFileSlots.Clear(SlotPath(LegacyTokenSlot), null, true);
    public string? ReadSecret(string name) => ReadSecretState(name).Value;
    public bool WriteSecret(string name, string value) =>
        SecureFileSlots.Write(SlotPath(SecretSlot(name)), value, null, null, true);
    public bool ClearSecret(string name) =>
        SecureFileSlots.Clear(SlotPath(SecretSlot(name)), null, true);

    /// <summary>
    /// The slot name is built from the slug of the name, so the caller's name text never reaches
    /// the file name directly.
    /// </summary>
    private static string SecretSlot(string name) => $"secret-{SecureTokenStore.Slug(name)}.dat";
    private string SlotPath(string slot) => System.IO.Path.Combine(_storeDirectory, slot);
}
