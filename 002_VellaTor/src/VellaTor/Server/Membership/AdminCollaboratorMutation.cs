/*
 * Declares outcome enums for three membership operations: accepting a folder membership, changing
 * a member's role and removing a member. In each enum the first member is its default value.
 */
namespace VellaTor.Server.Membership;

internal enum MembershipAcceptOutcome
{
    Activated,
    AlreadyActive,
    FolderUnavailable,
    MemberNotFound,
    MembershipRevoked,
    InvitationExpired,
    CollaboratorLimitReached
}

internal enum MembershipRoleChangeOutcome
{
    Changed,
    MemberNotFound,
    OwnerRoleImmutable,
    MemberPending,
    Forbidden,
    Applied
}

internal enum MembershipRemoveOutcome
{
    Removed,
    AlreadyRemoved,
    LastOwner,
    Forbidden,
    LastOwnerCannotBeRemoved,
    OwnerRequired
}
