/*
 * Secure token store states: the result of a read, the condition of the backend, and the store
 * kind, from a plain file to each platform's secret store.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum SecureStoreState
{
    Unavailable,
    Found,
    NotFound,
    Corrupt,
    Empty,
    Missing,
}

internal enum SecureTokenStoreKind
{
    File,
    WindowsDpapi,
    MacKeychain,
    LinuxSecretService,
    Unsupported,
}

internal enum SecureTokenBackendState
{
    Available,
    TemporarilyUnavailable,
    RecoveryBackend,
    Primary,
    RecoveryNamespace,
    Unavailable,
}
