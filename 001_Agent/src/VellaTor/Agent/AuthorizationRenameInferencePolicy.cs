using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Decides whether a rename inferred from local observation (a vanished file and a new arrival
/// with the same content) may name a destination path. A destination held in the authorization
/// quarantine was observed while this agent could not publish mutations, so no rename onto it is
/// inferred; nor onto a path that is not a plain relative path.
/// </summary>
internal static class AuthorizationRenameInferencePolicy
{
    internal static bool CanUseDestination(string relativePath, Func<string, bool> isMutationQuarantined)
    {
        if (!PreservedLocalResolution.IsSafeRelativePath(relativePath))
            return false;
        return !isMutationQuarantined(relativePath);
    }
}
