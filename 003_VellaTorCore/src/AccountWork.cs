using System.Security.Cryptography;

namespace VellaTor.Core;

/// <summary>
/// Account-level work a device runs in the foreground (reset, delete): what it is for, and the
/// e-mail tag that marks the account generation it produces.
/// </summary>
public static class AccountWork
{
    public enum Purpose
    {
        Reset,
        Delete,
    }

    /// <summary>
    /// A random tag minted before any reset state changes; it names the generation the reset
    /// starts, so state stamped with another tag is known to belong to an older one.
    /// </summary>
    public sealed record EmailTag(string Value)
    {
        public static EmailTag Create() =>
            new(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());

        public override string ToString() => Value;
    }
}
