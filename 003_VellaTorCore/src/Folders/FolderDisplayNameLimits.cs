namespace VellaTor.Core.Folders;

/// <summary>
/// The rule for a folder's display name, shared by the relay (which refuses others) and the
/// launcher (which explains the refusal before sending): 1 to <see cref="MaxLength"/> characters,
/// not blank, with no path separators and no control characters.
/// </summary>
public static class FolderDisplayNameLimits
{
    public const int MaxLength = 100;

    public static bool IsValid(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxLength) return false;
        foreach (var character in name)
        {
            if (character is '/' or '\\' || char.IsControl(character)) return false;
        }
        return true;
    }
}
