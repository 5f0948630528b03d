/*
 * Trust mutation results numbered one to six; the default zero matches no member.
 */
namespace VellaTor.Core.Crypto;

public enum ContactTrustMutation
{
    Created = 1,
    Unchanged = 2,
    Changed = 3,
    Accepted = 4,
    Stale = 5,
    Blocked = 6
}
