/*
 * Contact trust levels; Tofu is one and Verified two, leaving zero unnamed.
 */
namespace VellaTor.Core.Crypto;

public enum ContactTrustLevel
{
    Tofu = 1,
    Verified = 2
}
