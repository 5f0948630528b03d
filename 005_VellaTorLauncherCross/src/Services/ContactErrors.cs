/*
 * The vocabulary for contact errors: how the UI responds to an error, how fresh the contact
 * snapshot is, and the error code strings. Each code string is the snake_case form of its
 * constant's name; for example, NotAContact is "not_a_contact".
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The response to an error, from showing it to dropping an unknown one; UnknownError is member
/// zero, so it is the default.
/// </summary>
public enum ContactErrorDisposition
{
    UnknownError,
    FeatureUnavailable,
    StaleWithError,
    ExplainRefusal,
    ShowPending,
    RefreshSnapshot,
    ClientAffordanceBug,
    DropUnknown,
}

/// <summary>
/// Loading and NeverLoaded share the value zero, so a default health reads as both.
/// </summary>
public enum ContactSnapshotHealth
{
    NeverLoaded,
    Fresh,
    StaleWithError,
    Unavailable,
    /// <summary>The refresh callers' name for <see cref="NeverLoaded"/>: the first snapshot is still loading.</summary>
    Loading = NeverLoaded,
}

/// <summary>
/// Each value is const, so it is copied into every assembly that uses it at compile time; changing
/// a value means those callers must be rebuilt.
/// </summary>
public static class ContactWireErrorCodes
{
    public const string ContactsUnavailable = "contacts_unavailable";
    public const string ContactsSnapshotFailed = "contacts_snapshot_failed";
    public const string AcceptSelfOnly = "accept_self_only";
    public const string MemberNotFound = "member_not_found";
    public const string MembershipRevoked = "membership_revoked";
    public const string MembershipInvitationExpired = "membership_invitation_expired";
    public const string LastOwner = "last_owner";
    public const string OwnerRoleImmutable = "owner_role_immutable";
    public const string MemberPending = "member_pending";
    public const string FolderNotFound = "folder_not_found";
    public const string InvalidRole = "invalid_role";
    public const string OwnerAccessRequired = "owner_access_required";
    public const string SelfRoleChangeDenied = "self_role_change_denied";
    public const string CollaboratorLimitReached = "collaborator_limit_reached";
    public const string AlreadyMember = "already_member";
    public const string NotAContact = "not_a_contact";
    public const string SelfInvitation = "self_invitation";
    public const string TargetNotFound = "target_not_found";
    public const string InvalidRequest = "invalid_request";
    public const string ContactInvitationFailed = "contact_invitation_failed";
    public const string TransfersToContactsUnavailable = "transfers_to_contacts_unavailable";
    public const string ContactBlocked = "contact_blocked";
}
