namespace VellaTor.Launcher.Cross;

/// <summary>Avatar initiale iz imena stack člana (bez Avalonia ovisnosti u VM-u).</summary>
public sealed record FolderStackAvatarViewModel(string Id, string Initials, string FullName)
{
    /// <summary>
    /// Takes only the first character of the trimmed name, so "  ana horvat" gives "a"; an empty,
    /// blank or null name gives "?".
    /// </summary>
    public static FolderStackAvatarViewModel For(string id, string fullName)
    {
        var trimmed = (fullName ?? string.Empty).Trim();
        var initials = trimmed.Length > 0 ? trimmed[..1] : "?";
        return new FolderStackAvatarViewModel(id, initials, trimmed);
    }
}
