namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One folder under one account scope (see <see cref="AccountStateScope"/>): the unit a folder
/// operation lease and a deletion intent are kept under. Folder ids compare case-insensitively,
/// as everywhere else in the launcher; the scope is a hash and compares exactly.
/// </summary>
internal readonly record struct FolderOperationKey(string Scope, string FolderId)
{
    public bool Equals(FolderOperationKey other)
        => string.Equals(Scope, other.Scope, StringComparison.Ordinal)
           && string.Equals(FolderId, other.FolderId, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode()
        => HashCode.Combine(
            Scope is null ? 0 : StringComparer.Ordinal.GetHashCode(Scope),
            FolderId is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FolderId));
}
