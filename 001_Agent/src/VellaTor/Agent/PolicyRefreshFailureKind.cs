namespace VellaTor.Agent;

/// <summary>
/// Why a refresh of the folder's E2E policy failed. Authentication and authorization failures
/// are answers from the relay, not an outage, so they do not count toward a stale policy.
/// </summary>
internal enum PolicyRefreshFailureKind
{
    /// <summary>The relay could not be reached or did not answer usefully.</summary>
    Unavailable,
    /// <summary>The session was refused (401).</summary>
    Authentication,
    /// <summary>The device may not read the folder's policy (403).</summary>
    Authorization
}
