using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Request body for an email invite to a folder.
/// </summary>
public sealed record EmailInviteRequest(
    string FolderId,
    string Email,
    FolderRole Role);
