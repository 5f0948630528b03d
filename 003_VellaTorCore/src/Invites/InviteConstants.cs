namespace VellaTor.Core.Invites;

/// <summary>
/// The policy is referenced by its string name, so this value must stay fixed.
/// </summary>
public static class InviteConstants
{
    /// <summary>
    /// Rate-limit policy name applied to the consume endpoint to defend against
    /// scanning attempts.
    /// </summary>
    public const string ConsumeRateLimitPolicy = "invite-consume";
}
