using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher token and named secrets as Secret Service (libsecret) items, one item a slot,
/// identified by application=VellaTor and account=the slugged slot name. Every read goes through
/// the read monitor, and every create/write/clear runs under the slot's cross-process mutex.
/// </summary>
internal sealed class LinuxSecretServiceTokenStore : ISecureTokenStore
{
    internal const string Application = "VellaTor";
    private const string Label = "VellaTor Launcher";
    private const string LegacyTokenAccount = "api-token";
    private readonly ILinuxSecretServiceApi _api;
    private readonly SecureStoreReadMonitor _reads;

    public LinuxSecretServiceTokenStore()
        : this(new NativeLinuxSecretServiceApi())
    {
    }

    internal LinuxSecretServiceTokenStore(ILinuxSecretServiceApi api, SecureStoreReadMonitor? reads = null)
    {
        _api = api;
        _reads = reads ?? new SecureStoreReadMonitor("linux-secret-service");
    }

    public bool IsAvailable => !_reads.HasFailures;

    public SecureStoreRead<string> CreateToken(Func<string> createValue) =>
        CreateAccount(LegacyTokenAccount, createValue);
    public SecureStoreRead<string> ReadTokenState() => ReadAccount(LegacyTokenAccount);
    public SecureStoreRead<string> ReadSecretState(string name) => ReadAccount(SecretAccount(name));
    public SecureStoreRead<string> CreateSecret(string name, Func<string> createValue) =>
        CreateAccount(SecretAccount(name), createValue);

    /// <summary>
    /// Lists the logical names of the VellaTor items. Accounts that do not map back to a managed
    /// secret name (the token item, foreign items) are left out, never guessed.
    /// </summary>
    public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames()
    {
        return _reads.Read("$inventory", () =>
        {
            var accounts = _api.Enumerate();
            if (accounts.State != SecureStoreState.Found)
                return accounts.State == SecureStoreState.NotFound
                    ? SecureStoreRead<IReadOnlyList<string>>.Found(Array.Empty<string>())
                    : accounts;
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var account in accounts.Value!)
            {
                var logical = SecureTokenStore.LogicalSecretNameFromFile("secret-" + account, string.Empty);
                if (logical != null) names.Add(logical);
            }
            return SecureStoreRead<IReadOnlyList<string>>.Found(new List<string>(names));
        });
    }

    public string? ReadToken() => ReadTokenState().Value;
    public bool WriteToken(string token) => WriteAccount(LegacyTokenAccount, token);
    public bool ClearToken() => ClearAccount(LegacyTokenAccount);
    public string? ReadSecret(string name) => ReadSecretState(name).Value;
    public bool WriteSecret(string name, string value) => WriteAccount(SecretAccount(name), value);
    public bool ClearSecret(string name) => ClearAccount(SecretAccount(name));

    private SecureStoreRead<string> ReadAccount(string account) =>
        _reads.Read(account, () => ReadItem(account));

    /// <summary>
    /// A present but blank item is Corrupt, never absent, as in the file stores.
    /// </summary>
    private SecureStoreRead<string> ReadItem(string account)
    {
        var read = _api.Read(Attributes(account));
        if (read.State != SecureStoreState.Found) return read;
        var value = read.Value!.Trim();
        return string.IsNullOrEmpty(value)
            ? SecureStoreRead<string>.Corrupt()
            : SecureStoreRead<string>.Found(value);
    }

    private SecureStoreRead<string> CreateAccount(string account, Func<string> createValue)
    {
        return _reads.Read(account, () =>
        {
            using var mutex = SecureStoreMutex.TryAcquire(MutexScope(account));
            if (mutex is null) return SecureStoreRead<string>.Unavailable();
            var existing = ReadItem(account);
            // Only a proven absence lets a new value be made.
            if (existing.State != SecureStoreState.NotFound) return existing;
            string value;
            try
            {
                value = createValue();
            }
            catch
            {
                return SecureStoreRead<string>.Unavailable();
            }
            var normalized = value?.Trim();
            if (string.IsNullOrEmpty(normalized) ||
                !_api.Write(Attributes(account), Label, normalized, createOnly: true))
            {
                var persisted = ReadItem(account);
                return persisted.State == SecureStoreState.NotFound
                    ? SecureStoreRead<string>.Unavailable()
                    : persisted;
            }
            // What was persisted is returned, not the in-memory value.
            var created = ReadItem(account);
            return created.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : created;
        });
    }

    private bool WriteAccount(string account, string? value)
    {
        using var mutex = SecureStoreMutex.TryAcquire(MutexScope(account));
        if (mutex is null) return false;
        var existing = ReadItem(account);
        // An item that cannot be read is never treated as absent and replaced.
        if (existing.IsFailure) return false;
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return existing.State == SecureStoreState.NotFound || ClearItem(account);
        if (!_api.Write(Attributes(account), Label, normalized,
                createOnly: existing.State == SecureStoreState.NotFound))
            return false;
        var read = ReadItem(account);
        return read.State == SecureStoreState.Found &&
               string.Equals(read.Value, normalized, StringComparison.Ordinal);
    }

    private bool ClearAccount(string account)
    {
        using var mutex = SecureStoreMutex.TryAcquire(MutexScope(account));
        if (mutex is null) return false;
        var existing = ReadItem(account);
        if (existing.IsFailure) return false;
        return existing.State == SecureStoreState.NotFound || ClearItem(account);
    }

    /// <summary>
    /// Deletion counts only when a fresh lookup proves the item is now absent.
    /// </summary>
    private bool ClearItem(string account) =>
        _api.Clear(Attributes(account)) && ReadItem(account).State == SecureStoreState.NotFound;

    private static string SecretAccount(string name) => SecureTokenStore.Slug(name);

    private static string MutexScope(string account) => "linux-secret-service:" + Application + ":" + account;

    private static IReadOnlyDictionary<string, string> Attributes(string account) =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["application"] = Application,
            ["account"] = account,
        };
}
