/*
 * User states with two members; zero, the default value, is Active.
 */
namespace VellaTor.Core.Accounts;

public enum UserStatus
{
    Active = 0,
    Disabled = 1
}
