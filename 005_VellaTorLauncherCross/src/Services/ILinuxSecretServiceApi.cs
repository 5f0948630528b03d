using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Linux Secret Service operations used by the secure store.</summary>
internal interface ILinuxSecretServiceApi
{
    /// <summary>
    /// The attributes identify the item in the store.
    /// </summary>
    SecureStoreRead<string> Read(IReadOnlyDictionary<string, string> attributes);
    /// <summary>
    /// When createOnly is true, an existing item is presumably left in place; the return value
    /// reports success.
    /// </summary>
    bool Write(IReadOnlyDictionary<string, string> attributes, string label, string value, bool createOnly);
    bool Clear(IReadOnlyDictionary<string, string> attributes);
    /// <summary>Every application-owned item visible through the Secret Service. Implementations
    /// that cannot enumerate return an Unavailable result rather than an empty read, so a
    /// zero-entry enumeration stays distinct from "cannot enumerate".</summary>
    SecureStoreRead<IReadOnlyList<string>> Enumerate() => SecureStoreRead<IReadOnlyList<string>>.Unavailable();
}
