namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Result of one Data Protection Keychain read. Unavailable is deliberately distinct from both a missing
/// item and secret bytes that are not valid UTF-8, so a transient platform fault cannot destroy an
/// otherwise valid local identity and generate a replacement.
/// </summary>
internal readonly record struct MacKeychainReadResult(MacKeychainStatus Status, string? Value, int OsStatus = 0)
{
    public static MacKeychainReadResult Found(string value) => new(MacKeychainStatus.Success, value);
    public static MacKeychainReadResult Missing() => new(MacKeychainStatus.NotFound, null);
    public static MacKeychainReadResult Corrupt() => new(MacKeychainStatus.Corrupt, null);
    /// <summary>
    /// OsStatus defaults to 0 when no platform status code is available.
    /// </summary>
    public static MacKeychainReadResult Failed(int osStatus = 0) => new(MacKeychainStatus.Unavailable, null, osStatus);
}
