/*
 * A single const string naming the contacts capability, compiled into callers as a literal.
 */
namespace VellaTor.Server.Contacts;

internal static class ContactCapability
{
    public const string Name = "contacts-v1";
}
