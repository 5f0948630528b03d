/*
 * Defines the lowercase snake_case strings that name each contact clipboard offer state. Because
 * they are const, each value is compiled into every piece of code that uses it.
 */
namespace VellaTor.Server.ContactClipboard;

internal static class ContactClipboardOfferStates
{
    public const string Staging = "staging";
    public const string Pending = "pending";
    public const string Claimed = "claimed";
    public const string Copied = "copied";
    public const string Declined = "declined";
    public const string Recalled = "recalled";
    public const string Expired = "expired";
    public const string ApplyUnknown = "apply_unknown";
    public const string InvalidatedKey = "invalidated_key";
}
