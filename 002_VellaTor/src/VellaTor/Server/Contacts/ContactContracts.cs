/*
 * Defines the string values used for contact relationships, invitations, folder memberships and
 * folder roles. Each set has an ordinal, case-sensitive membership check. For membership status
 * and role, Normalize maps any unrecognised value to "unknown".
 */
namespace VellaTor.Server.Contacts;

internal static class ContactRelationshipStatus
{
    public const string Active = "active";
    public const string Removed = "removed";
    public const string Blocked = "blocked";

    public static bool IsKnown(string value)
    {
        return value == Active || value == Removed || value == Blocked;
    }
}

internal static class ContactInvitationStatus
{
    public const string Pending = "pending";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    public const string Revoked = "revoked";
    public const string Expired = "expired";

    public static bool IsKnown(string value)
    {
        return value == Pending ||
               value == Accepted ||
               value == Declined ||
               value == Revoked ||
               value == Expired;
    }

    /// <summary>
    /// Every known status except pending is terminal.
    /// </summary>
    public static bool IsTerminal(string value)
    {
        return value == Accepted ||
               value == Declined ||
               value == Revoked ||
               value == Expired;
    }
}

internal static class FolderMembershipStatus
{
    public const string Pending = "pending";
    public const string Active = "active";
    public const string Expired = "expired";
    public const string Unknown = "unknown";

    public static bool IsKnown(string value)
    {
        // "unknown" is not itself a known status, though Normalize returns it unchanged.
        return value == Pending || value == Active || value == Expired;
    }

    public static string Normalize(string value)
    {
        return IsKnown(value) ? value : Unknown;
    }
}

internal static class FolderMemberRole
{
    public const string Owner = "owner";
    public const string Member = "member";
    public const string Viewer = "viewer";
    public const string Unknown = "unknown";

    public static bool IsKnown(string value)
    {
        return value == Owner || value == Member || value == Viewer;
    }

    /// <summary>
    /// Owner is a known role but cannot be shared. These two roles are the ones the seat queries in
    /// CollaboratorCapacity count.
    /// </summary>
    public static bool IsShareable(string value)
    {
        return value == Member || value == Viewer;
    }

    public static string Normalize(string value)
    {
        return IsKnown(value) ? value : Unknown;
    }
}
