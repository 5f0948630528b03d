namespace VellaTor.Launcher.Cross;

/// <summary>
/// The relay's answer to a folder-share acceptance: the membership is active, with the
/// authoritative role the launcher hands to the folder's agent. AlreadyActive is true for a repeat.
/// </summary>
public sealed record AcceptMembershipResponse(
    string Status,
    string FolderId,
    string UserId,
    string Role,
    bool AlreadyActive = false);
