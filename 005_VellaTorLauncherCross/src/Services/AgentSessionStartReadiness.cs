/*
 * Decides whether the auth session file read back from disk is the exact session the launcher
 * meant to give an agent before spawning it. IsReady first requires the intended session to pass
 * IsIntendedCandidate, then checks that the on-disk session has the same access token, is
 * unexpired, and has the same device id and owner. DiagnosticFlags reports these checks one by one
 * for logging. Normalize trims values and turns blank ones into null, so surrounding whitespace
 * never causes a mismatch.
 */
namespace VellaTor.Launcher.Cross.Services;

internal static class AgentSessionStartReadiness
{
    /// <summary>The intended mint's access token must exist before spawn.
    /// Matching the access token, device id and owner is the semantic proof
    /// that a TOCTOU swap or a same-token different-device disk update did
    /// not occur.</summary>
    internal static bool IsReady(
        AgentAuthSessionFile? actual,
        AgentAuthSessionFile? intended,
        string? expectedDeviceId,
        string? expectedOwnerUserId,
        DateTimeOffset now)
    {
        // The null-forgiving intended! is sound because IsIntendedCandidate already returned false
        // for a null intended session. An expiry exactly equal to now counts as expired.
        if (actual is null
            || !IsIntendedCandidate(intended, expectedDeviceId, expectedOwnerUserId, now)
            || string.IsNullOrWhiteSpace(actual.AccessToken)
            || actual.AccessTokenExpiresAtUtc <= now
            || !string.Equals(
                actual.AccessToken, intended!.AccessToken, StringComparison.Ordinal))
            return false;

        // Cannot be null here, because IsIntendedCandidate rejects a blank expected device id.
        string? expected = Normalize(expectedDeviceId)!;
        if (!string.Equals(actual.DeviceId?.Trim(), expected, StringComparison.Ordinal))
            return false;

        string? expectedOwner = Normalize(expectedOwnerUserId);
        // With no expected owner, the stored owner must also be blank. Otherwise the trimmed
        // values must match, so an expected " u1 " matches a stored "u1 ".
        return expectedOwner is null
            ? string.IsNullOrWhiteSpace(actual.OwnerUserId)
            : string.Equals(
                actual.OwnerUserId?.Trim(), expectedOwner, StringComparison.Ordinal);
    }

    internal static bool IsIntendedCandidate(
        AgentAuthSessionFile? candidate,
        string? expectedDeviceId,
        string? expectedOwnerUserId,
        DateTimeOffset now)
    {
        string? expected = Normalize(expectedDeviceId);
        // A blank expected device id rejects every candidate.
        if (candidate is null
            || expected is null
            || string.IsNullOrWhiteSpace(candidate.AccessToken)
            || candidate.AccessTokenExpiresAtUtc <= now
            || !string.Equals(
                candidate.DeviceId?.Trim(), expected, StringComparison.Ordinal))
            return false;

        string? expectedOwner = Normalize(expectedOwnerUserId);
        return expectedOwner is null
            ? string.IsNullOrWhiteSpace(candidate.OwnerUserId)
            : string.Equals(
                candidate.OwnerUserId?.Trim(), expectedOwner, StringComparison.Ordinal);
    }

    internal static string DiagnosticFlags(
        AgentAuthSessionFile? session,
        string? expectedDeviceId,
        string? expectedOwnerUserId,
        DateTimeOffset now)
    {
        string? expectedOwner = Normalize(expectedOwnerUserId);
        bool ownerMatches = session is not null && (expectedOwner is null
            ? string.IsNullOrWhiteSpace(session.OwnerUserId)
            : string.Equals(
                session.OwnerUserId?.Trim(), expectedOwner, StringComparison.Ordinal));
        // Each flag is computed on its own, so a null session gives false for everything except
        // owner-matches, which is also false because it needs a session.
        return $"session-present={session is not null} " +
            $"access-present={!string.IsNullOrWhiteSpace(session?.AccessToken)} " +
            $"access-expired=" +
            $"{session is not null && session.AccessTokenExpiresAtUtc <= now} " +
            $"device-matches={session is not null && Normalize(expectedDeviceId) is { } e && string.Equals(session.DeviceId?.Trim(), e, StringComparison.Ordinal)} " +
            $"owner-matches={ownerMatches}";
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
