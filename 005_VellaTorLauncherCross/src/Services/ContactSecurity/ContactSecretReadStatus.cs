/*
 * Results of reading a contact secret, numbered from one, so zero names no member.
 */
namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal enum ContactSecretReadStatus
{
    Missing = 1,
    Found,
    Unavailable,
}
