namespace VellaTor.Launcher.Cross.Services;

using System.Security.Cryptography;

/// <summary>
/// Platform-protected device-token storage.
/// </summary>
internal interface ISecureTokenStore
{
    /// <summary>
    /// Null or whitespace reads as absent in ReadTokenState; a CryptographicException reads as
    /// corrupt, and any other exception as unavailable.
    /// </summary>
    string? ReadToken();

    bool WriteToken(string token);

    bool ClearToken();

    string? ReadSecret(string name);

    bool WriteSecret(string name, string value);

    bool ClearSecret(string name);

    /// <summary>
    /// Whether this backend can answer on this platform at all. This says nothing about whether
    /// a particular item exists yet. Callers that must tell "absent" from "no answer" use
    /// <see cref="ReadTokenState"/> / <see cref="ReadSecretState"/> instead.
    /// </summary>
    bool IsAvailable => true;

    /// <summary>
    /// Whether the backend is available to be trusted as the source of a credential. Callers that
    /// require continuity must not accept an unavailable result as if no credential exists.
    /// </summary>
    SecureTokenBackendState BackendState =>
        IsAvailable ? SecureTokenBackendState.Available : SecureTokenBackendState.TemporarilyUnavailable;

    /// <summary>Distinguishes a backend outage followed by recovery.</summary>
    long BackendGeneration => 0;

    /// <summary>
    /// The identity of the device account that owns this credential store, or null when that
    /// could not be determined.
    /// </summary>
    string? DeviceIdentityScope => null;

    /// <summary>
    /// Whether the primary storage backend refuses this executable because of its code signing.
    /// </summary>
    bool PrimaryRefusedByCodeSigning => false;

    /// <summary>
    /// A non-sensitive probe of one primary item. Backends that cannot answer return null.
    /// </summary>
    SecureStoreState? ProbePrimaryItemState(string name) => null;

    /// <summary>
    /// Creates a secret if absent and reports the identity scope observed around the creation,
    /// or "unresolved" when the scope changed meanwhile.
    /// </summary>
    (SecureStoreRead<string> Read, string? Scope) CreateScopedSecret(string name, Func<string> createValue)
    {
        // The scope is sampled before and after the creation, so a change of account during the
        // write reports "unresolved" instead of either scope.
        var observedScope = DeviceIdentityScope;
        var icon = CreateSecret(name, createValue);
        // The null-forgiving operator only asserts; when both samples are null the pair still
        // carries a null scope.
        return (icon, string.Equals(observedScope, DeviceIdentityScope, StringComparison.Ordinal) ? observedScope! : "unresolved");
    }

    /// <summary>
    /// Distinguishes an item that is genuinely not there from a backend that did not answer.
    /// Implemented here once in terms of the untyped read so a store that has no richer model of
    /// its own does not have to write one.
    /// </summary>
    SecureStoreRead<string> ReadTokenState()
    {
        if (!IsAvailable)
        {
            return SecureStoreRead<string>.Unavailable();
        }

        try
        {
            var token = ReadToken();
            return string.IsNullOrWhiteSpace(token)
                ? SecureStoreRead<string>.NotFound()
                : SecureStoreRead<string>.Found(token.Trim());
        }
        // Data that cannot be decrypted is corrupt, not absent.
        catch (CryptographicException)
        {
            return SecureStoreRead<string>.Corrupt();
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }
    }

    SecureStoreRead<string> ReadSecretState(string name)
    {
        // An empty name on an available backend is reported as absent, not as an outage.
        if (!IsAvailable || string.IsNullOrWhiteSpace(name))
        {
            return IsAvailable ? SecureStoreRead<string>.NotFound() : SecureStoreRead<string>.Unavailable();
        }

        try
        {
            var value = ReadSecret(name);
            // A found value is trimmed, so Found never carries surrounding whitespace, and a blank
            // value counts as absent.
            return string.IsNullOrWhiteSpace(value)
                ? SecureStoreRead<string>.NotFound()
                : SecureStoreRead<string>.Found(value.Trim());
        }
        catch (CryptographicException)
        {
            return SecureStoreRead<string>.Corrupt();
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }
    }

    /// <summary>
    /// Enumerates the store's namespace. Implemented as unavailable rather than as an empty
    /// collection for every store: a store that cannot or will not enumerate must not be able to
    /// pass for one whose namespace is genuinely empty, because a caller that conflates the two
    /// would delete by default.
    /// </summary>
    SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames() =>
        SecureStoreRead<IReadOnlyList<string>>.Unavailable();

    SecureStoreRead<string> CreateSecret(string name, Func<string> createValue)
    {
        var existing = ReadSecretState(name);
        // Corrupt, unavailable and found items are all returned unchanged; only a genuinely absent
        // item is ever written.
        if (existing.State != SecureStoreState.NotFound)
        {
            return existing;
        }
        string value;
        try
        {
            value = createValue();
        }
        catch
        {
            // A failing value factory is reported as unavailable so the caller retries instead of
            // treating the item as absent.
            return SecureStoreRead<string>.Unavailable();
        }
        if (string.IsNullOrWhiteSpace(value) || !WriteSecret(name, value))
        {
            // Do not mask a concurrent mutation of the item.
            var afterWrite = ReadSecretState(name);
            // Still absent after a refused or blank write means nothing was stored; any other
            // state is someone else's write and is passed through.
            return afterWrite.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : afterWrite;
        }
        var created = ReadSecretState(name);
        // Do not report the created value when a concurrent writer changed the item immediately
        // after our successful write.
        if (created.State != SecureStoreState.Found || created.Value != value)
        {
            return created.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : created;
        }
        return created;
    }

    /// <summary>
    /// Creates at most one absent device credential. A present value, including an invalid or
    /// unavailable one, is returned unchanged; the caller must not replace it from another branch.
    /// </summary>
    SecureStoreRead<string> CreateToken(Func<string> createValue)
    {
        var existing = ReadTokenState();
        if (existing.State != SecureStoreState.NotFound)
        {
            return existing;
        }
        string value;
        try
        {
            value = createValue();
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }
        if (string.IsNullOrWhiteSpace(value) || !WriteToken(value))
        {
            // Do not mask a concurrent mutation of the item behind "unavailable": a later retry
            // must observe Corrupt / a different token state instead of an artificial outage.
            var afterWrite = ReadTokenState();
            return afterWrite.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : afterWrite;
        }
        var created = ReadTokenState();
        if (created.State != SecureStoreState.Found || created.Value != value)
        {
            return created.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : created;
        }
        return created;
    }
}
