namespace VellaTor.Core.Crypto;

public enum ContactTrustStatus
{
    /// <summary>
    /// Numbering starts at 1, so default(ContactTrustStatus) names no member.
    /// </summary>
    Current = 1,
    Changed = 2,
    Unavailable = 3,
    RekeyRequired = 4
}
