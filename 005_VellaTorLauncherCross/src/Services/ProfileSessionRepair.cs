using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Whether a stored session may be replaced by another one: only when both belong to the same device and
/// carry the same refresh token.
/// </summary>
internal static class ProfileSessionRepair
{
    public static bool CanReplace(AgentAuthSessionFile candidate, AgentAuthSessionFile source)
    {
        // A source with no refresh token never authorises replacement, even when the candidate's
        // token is blank as well.
        if (candidate == null || string.IsNullOrWhiteSpace(source.RefreshToken))
            return false;

        // Device ids are compared after trimming, but refresh tokens must match exactly.
        return string.Equals(candidate.DeviceId?.Trim(), source.DeviceId?.Trim(), StringComparison.Ordinal)
               && string.Equals(candidate.RefreshToken, source.RefreshToken, StringComparison.Ordinal);
    }
}
