/*
 * Turns wire strings for folder roles, membership states, contact status and presence into enums,
 * and turns enums back into share vocabulary and resource keys. Each parser treats null as empty,
 * then trims and lowercases the input. Any unrecognised string becomes an Unknown value, never a
 * nearby known one.
 */
namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// Late/unknown wire vocabulary must keep deterministic meaning instead of
/// silently downgrading to a plain reader or granting a write-capable role.
/// </summary>
public static class ContactFolderVocabulary
{
    /// <summary>
    /// Three aliases collapse to Editor, so " Writer " parses as Editor, while an unlisted word
    /// such as "admin" becomes Unknown rather than Reader.
    /// </summary>
    public static FolderRole ParseRole(string wire) =>
        (wire ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "owner" => FolderRole.Owner,
            "member" or "editor" or "writer" => FolderRole.Editor,
            "viewer" or "reader" => FolderRole.Reader,
            _ => FolderRole.Unknown,
        };

    /// <summary>
    /// Only this parser gives an empty or whitespace-only string a meaning: it yields None, whereas
    /// the other parsers yield Unknown for it.
    /// </summary>
    public static MembershipState ParseMembershipState(string wire) =>
        (wire ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "active" => MembershipState.Active,
            "pending" => MembershipState.Pending,
            "none" or "" => MembershipState.None,
            _ => MembershipState.Unknown,
        };

    public static ContactStatus ParseContactStatus(string wire) =>
        (wire ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "active" => ContactStatus.Active,
            "removed" => ContactStatus.Removed,
            "blocked" => ContactStatus.Blocked,
            _ => ContactStatus.Unknown,
        };

    public static ContactPresence ParsePresence(string wire) =>
        (wire ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "online" => ContactPresence.Online,
            "offline" => ContactPresence.Offline,
            "unavailable" => ContactPresence.Unavailable,
            _ => ContactPresence.Unknown,
        };

    /// <summary>Only shareable wire vocabulary may leave the app in a share.</summary>
    public static string? ToShareableWireRole(FolderRole role) => role switch
    {
        FolderRole.Editor => "member",
        FolderRole.Reader => "viewer",
        _ => null,
    };

    /// <summary>
    /// Owner and Unknown both drop to Reader, so a share never widens a role. A clamped role always
    /// maps to a non-null string in ToShareableWireRole.
    /// </summary>
    public static FolderRole ClampToShareableRole(FolderRole role) =>
        role is FolderRole.Editor or FolderRole.Reader ? role : FolderRole.Reader;

    /// <summary>
    /// Unknown and any other unlisted value fall to the Role_Unknown key.
    /// </summary>
    public static string RoleResourceKey(FolderRole role) => role switch
    {
        FolderRole.Owner => "Role_Owner",
        FolderRole.Editor => "Role_Editor",
        FolderRole.Reader => "Role_Reader",
        _ => "Role_Unknown",
    };

    public static string MembershipStateResourceKey(MembershipState state) => state switch
    {
        MembershipState.Active => "Access_State_Active",
        MembershipState.Pending => "Access_State_Pending",
        MembershipState.None => "Access_State_None",
        _ => "Access_State_Unknown",
    };
}
