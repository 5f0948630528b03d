/*
 * Results of creating an invitation: created, already pending, or one of several reasons it was
 * refused.
 */
namespace VellaTor.Server.Contacts;

internal enum InvitationOutcomeKind
{
    Created,
    AlreadyPending,
    OriginatingInviteClosed,
    InvitationExpired,
    AlreadyMember,
    FolderNotFound,
    NotOwner,
    TargetNotFound,
    NotAContact,
    Blocked,
    CollaboratorLimitReached
}
