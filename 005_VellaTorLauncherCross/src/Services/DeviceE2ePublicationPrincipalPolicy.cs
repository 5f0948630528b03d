namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The account principal a device E2E key publication is made for: the user id the relay verified
/// for this window, else the owner of the account session, else the owner of the agent's session.
/// Empty when none is known, so no publication binds to a guessed account.
/// </summary>
internal static class DeviceE2ePublicationPrincipalPolicy
{
    public static string Resolve(string? accountSessionOwner, string? agentSessionOwner, string? verifiedUserId)
    {
        foreach (var candidate in new[] { verifiedUserId, accountSessionOwner, agentSessionOwner })
        {
            if (!string.IsNullOrWhiteSpace(candidate))
                return candidate.Trim();
        }
        return string.Empty;
    }
}
