/*
 * String values for a contact's presence: online, offline or unavailable.
 */
namespace VellaTor.Server.Contacts;

internal static class ContactPresenceState
{
    public const string Online = "online";
    public const string Offline = "offline";
    public const string Unavailable = "unavailable";
}
