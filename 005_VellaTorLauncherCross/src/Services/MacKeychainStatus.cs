/*
 * Keychain call results, numbered from one, so zero names no member.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum MacKeychainStatus
{
    Success = 1,
    NotFound,
    Duplicate,
    Unavailable,
    Corrupt,
}
