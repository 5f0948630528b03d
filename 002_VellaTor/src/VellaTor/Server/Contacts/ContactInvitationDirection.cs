/*
 * String values marking a contact invitation as incoming or outgoing.
 */
namespace VellaTor.Server.Contacts;

internal static class ContactInvitationDirection
{
    public const string Incoming = "incoming";
    public const string Outgoing = "outgoing";
}
