namespace VellaTor.Core.Crypto;

public enum ContactTrustStatus
{
    /// <summary>
    /// Numbering starts at 1, so default(ContactTrustStatus) names no member.
    /// </summary>
    Current = 1,
    Changed = 2,
    Unavailable = 3,
    RekeyRequired = 4,
    /// <summary>The launcher's name for Current: the pinned key set is the one in use.</summary>
    Pinned = Current,
    /// <summary>The launcher's name for Changed: a new key set waits for review and blocks use.</summary>
    Blocked = Changed
}
