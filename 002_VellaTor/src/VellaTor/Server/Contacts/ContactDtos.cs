namespace VellaTor.Server.Contacts;

internal static class ContactRelationshipStatus
{
    public const string Active = "active";
    public const string Removed = "removed";
    public const string Blocked = "blocked";

    public static bool IsKnown(string value) =>
        value == Active || value == Removed || value == Blocked;
}

internal static class ContactInvitationStatus
{
    public const string Pending = "pending";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    public const string Revoked = "revoked";
    public const string Expired = "expired";

    public static bool IsKnown(string value) =>
        value == Pending || value == Accepted || value == Declined || value == Revoked || value == Expired;

    /// <summary>
    /// Pending is the only non-terminal invitation status.
    /// </summary>
    public static bool IsTerminal(string value) =>
        value == Accepted || value == Declined || value == Revoked || value == Expired;
}

internal static class FolderMemberRole
{
    public const string Owner = "owner";
    public const string Member = "member";
    public const string Viewer = "viewer";
    public const string Unknown = "unknown";

    public static bool IsKnown(string value) =>
        value == Owner || value == Member || value == Viewer;

    /// <summary>
    /// Owner is known but not shareable, so it can never be granted through sharing.
    /// </summary>
    public static bool IsShareable(string value) =>
        value == Member || value == Viewer;

    /// <summary>
    /// Any unrecognized value, including different casing, collapses to Unknown rather than
    /// failing.
    /// </summary>
    public static string Normalize(string value) => IsKnown(value) ? value : Unknown;
}

internal static class FolderMembershipStatus
{
    public const string Pending = "pending";
    public const string Active = "active";
    public const string Expired = "expired";
    public const string Unknown = "unknown";

    /// <summary>
    /// Only Pending and Active are counted toward collaborator usage; Expired members free their
    /// seat.
    /// </summary>
    public static bool IsKnown(string value) =>
        value == Pending || value == Active || value == Expired;

    public static string Normalize(string value) => IsKnown(value) ? value : Unknown;
}

internal sealed record ContactPresenceDto(
    string State,
    string? LastSeenBucket)
{
    /// <summary>
    /// A single shared instance used when presence cannot be reported; LastSeenBucket stays null.
    /// </summary>
    public static ContactPresenceDto Unavailable { get; } = new("unavailable", null);
}

internal sealed record ContactSummaryDto(
    string ContactUserId,
    string DisplayName,
    string? Nickname,
    string Status,
    string CreatedAtUtc,
    string AcceptedAtUtc,
    long Revision,
    ContactPresenceDto Presence,
    string? Email = null,
    string? ParticipantId = null,
    bool? CanSendFiles = null);
