using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

internal static class FolderProjectionRowPolicy
{
    // A folder becomes a row only when it has an id and the user
    // either owns it or is an active member of it.
    internal static bool ShouldInclude(FolderAccessItem folder)
    {
        // Pending, None and Unknown memberships are excluded here, although FolderActionPolicy
        // still gives them non-owner management availability.
        return !string.IsNullOrWhiteSpace(folder.FolderId) &&
            (folder.IsOwner || folder.MyState == MembershipState.Active);
    }
}
