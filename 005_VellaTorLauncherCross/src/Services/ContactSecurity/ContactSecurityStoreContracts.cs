/*
 * A contact secret store keyed by name, and its load statuses, numbered from one so zero names no
 * member.
 */
namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal interface IContactSecretStore
{
    ContactSecretReadResult Read(string name);
    bool Write(string name, string value);
    bool Clear(string name);
}

internal enum ContactSecurityLoadStatus
{
    Missing = 1,
    Ready,
    Unavailable,
}
