/*
 * Chooses where contact secrets are kept. Given a usable root directory, it returns an
 * OwnerOnlyFileContactSecretStore under a "secrets" subfolder. Otherwise it returns a store that
 * reports every read as Unavailable and every write or clear as failed. Read results pair a status
 * with a value that only Found fills in.
 */
using System.IO;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal readonly record struct ContactSecretReadResult(
    ContactSecretReadStatus Status,
    string? Value)
{
    public static ContactSecretReadResult Missing() => new(ContactSecretReadStatus.Missing, null);

    public static ContactSecretReadResult Found(string value) => new(ContactSecretReadStatus.Found, value);

    public static ContactSecretReadResult Unavailable() => new(ContactSecretReadStatus.Unavailable, null);
}

internal static class ContactSecretStore
{
    public static IContactSecretStore Create()
    {
        var root = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        return root is null
            ? new UnavailableContactSecretStore()
            : new OwnerOnlyFileContactSecretStore(Path.Combine(root, "secrets"));
    }

    internal static IContactSecretStore Create(string profileRoot)
    {
        // A blank or whitespace path counts as unusable, and so does a relative path such as
        // "data".
        return string.IsNullOrWhiteSpace(profileRoot) || !Path.IsPathFullyQualified(profileRoot)
            ? new UnavailableContactSecretStore()
            : new OwnerOnlyFileContactSecretStore(
                Path.Combine(profileRoot, "VellaTor", "contact-security-v2", "secrets"));
    }
}

internal sealed class UnavailableContactSecretStore : IContactSecretStore
{
    public ContactSecretReadResult Read(string name) => ContactSecretReadResult.Unavailable();

    public bool Write(string name, string value) => false;

    public bool Clear(string name) => false;
}
