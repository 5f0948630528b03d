using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Request DTO describing the batch of device-access changes the user wants to apply
/// to a folder.
/// </summary>
public sealed record FolderAccessSaveRequest(
    string FolderId,
    IReadOnlyList<(string DeviceId, bool Grant)> DeviceChanges,
    IReadOnlyList<(string DeviceId, string Role)> RoleChanges,
    IReadOnlyList<(string DeviceId, bool Remove)> Removals,
    IReadOnlyList<string> RevokedInviteIds)
{
    /// <summary>
    /// Counts list entries, not distinct devices, so a device with both a grant and a role change
    /// counts twice; 1+1+0+0 gives 2.
    /// </summary>
    public int ChangeCount => DeviceChanges.Count + RoleChanges.Count + Removals.Count + RevokedInviteIds.Count;
}
