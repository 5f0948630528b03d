/*
 * Holds the fixed snake_case error code strings reported by contact, membership, folder and
 * invitation operations. Because each is a const string, its value is copied into the referencing
 * code at compile time, so renaming a value here changes only code that is rebuilt. Values are
 * matched as exact, case-sensitive strings.
 */
namespace VellaTor.Server.Contacts;

internal static class ContactErrorCodes
{
    /// <summary>
    /// The feature as a whole being unavailable is kept apart from the transfers-to-contacts code
    /// below.
    /// </summary>
    public const string ContactsUnavailable = "contacts_unavailable";
    public const string TransfersToContactsUnavailable = "transfers_to_contacts_unavailable";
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
    public const string AlreadyMember = "already_member";
    public const string NotAContact = "not_a_contact";
    public const string ContactBlocked = "contact_blocked";
    public const string SelfInvitation = "self_invitation";
    public const string TargetNotFound = "target_not_found";
    public const string InvalidRequest = "invalid_request";
    public const string ContactInvitationFailed = "contact_invitation_failed";
    /// <summary>
    /// Separate from MembershipInvitationExpired above, so the two expiry cases stay
    /// distinguishable by their codes.
    /// </summary>
    public const string InvitationExpired = "invitation_expired";
    public const string CollaboratorLimitReached = "collaborator_limit_reached";
}
