/*
 * Invite states; Active is zero, so an unset InviteStatus reads as Active.
 */
namespace VellaTor.Core.Accounts;

public enum InviteStatus
{
    Active = 0,
    Consumed = 1,
    Expired = 2,
    Revoked = 3
}
