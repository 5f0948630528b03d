namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Server-derived truths about whether the folders this device belongs to are shared.
/// </summary>
internal static class FolderSharedness
{
    /// <summary>True when the folder roster shows more than one member.</summary>
    public static bool FromActiveMemberRoster(int activeMemberCount) => activeMemberCount > 1;

    /// <summary>
    /// True when the account does not own the folder, or when it owns it and the projection
    /// counts at least one other active person.
    /// </summary>
    public static bool FromProjection(bool isOwner, int activePeopleCount) => !isOwner || activePeopleCount > 0;
}
