namespace VellaTor.Server;

/// <summary>
/// Folder roles on the wire and in storage. Storage keeps "owner", "member" (may write) and
/// "viewer" (read only); only member and viewer can be granted by an invite or a contact grant —
/// ownership moves through its own transfer flow. Clients may also send the presentation words
/// "editor"/"writer" (member) and "reader" (viewer).
/// </summary>
internal static class FolderRoleVocabulary
{
    internal const string Owner = "owner";
    internal const string Member = "member";
    internal const string Viewer = "viewer";

    /// <summary>True only for a stored grantable role, exactly "member" or "viewer".</summary>
    internal static bool IsGrantableStorageRole(string? role) =>
        role is Member or Viewer;

    /// <summary>
    /// The storage role for a requested grant (trimmed, any letter case, presentation words
    /// accepted); null for a blank, unknown or owner role, which callers refuse or default.
    /// </summary>
    internal static string? NormalizeGrantableStorageRole(string? role) =>
        (role ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Member or "editor" or "writer" => Member,
            Viewer or "reader" => Viewer,
            _ => null
        };

    /// <summary>
    /// The role as clients present it: "owner", "editor" for a member, "viewer" for a read-only
    /// member. Anything else is passed on normalized, so clients can show it as unknown.
    /// </summary>
    internal static string ToPresentationRole(string role)
    {
        var normalized = (role ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == Owner
            ? Owner
            : NormalizeGrantableStorageRole(normalized) switch
            {
                Member => "editor",
                Viewer => Viewer,
                _ => normalized
            };
    }
}
