/*
 * Tenant states; zero, the default value, is Active, then Suspended and Disabled.
 */
namespace VellaTor.Core.Accounts;

public enum TenantStatus
{
    Active = 0,
    Suspended = 1,
    Disabled = 2
}
