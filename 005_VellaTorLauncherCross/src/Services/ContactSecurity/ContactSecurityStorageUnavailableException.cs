/*
 * An IOException for unavailable contact-security storage that shows callers a fixed message and
 * keeps the given cause in Cause.
 */
using System.IO;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal sealed class ContactSecurityStorageUnavailableException : IOException
{
    public ContactSecurityStorageUnavailableException(string cause)
        : base("Contact security storage is unavailable.")
    {
        Cause = cause;
    }

    internal string Cause { get; }
}
