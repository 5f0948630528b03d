namespace VellaTor.Agent;

/// <summary>
/// Thrown when the agent's mutation authorization (epoch or authorized state) changed between
/// preparing an upload and dispatching it; no request was sent, and the entry is left for a later
/// pass under the new authorization.
/// </summary>
internal sealed class UploadMutationAuthorizationChangedException : Exception
{
    public UploadMutationAuthorizationChangedException()
        : base("Mutation authorization changed before dispatch; no request was sent.")
    {
    }
}
