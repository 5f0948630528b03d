/*
 * Device states with two members; zero, the default value, is Active.
 */
namespace VellaTor.Core.Accounts;

public enum DeviceStatus
{
    Active = 0,
    Revoked = 1
}
