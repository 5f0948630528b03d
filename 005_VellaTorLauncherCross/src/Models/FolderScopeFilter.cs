/*
 * Narrows a folder list to owned or shared folders by IsOwner and names the resource key for each
 * filter. Any other filter value falls through to the full list and the All key.
 */
namespace VellaTor.Launcher.Cross.Models;

public static class FolderScopeFilterReducer
{
    public static IReadOnlyList<FolderAccessItem> Apply(
        IReadOnlyList<FolderAccessItem> folders,
        FolderScopeFilter filter)
    {
        // ToList returns a new list even for All, so callers never get back the input list itself.
        return filter switch
        {
            FolderScopeFilter.Owned => folders.Where(f => f.IsOwner).ToList(),
            FolderScopeFilter.Shared => folders.Where(f => !f.IsOwner).ToList(),
            _ => folders.ToList(),
        };
    }

    public static string ResourceKey(FolderScopeFilter filter) => filter switch
    {
        FolderScopeFilter.Owned => "Folders_Filter_Owned",
        FolderScopeFilter.Shared => "Folders_Filter_Shared",
        _ => "Folders_Filter_All",
    };
}
