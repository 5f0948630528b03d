/*
 * Contracts for the folder list with its add, remove and refresh calls, and for persisting pending
 * folder deletion intents and removal ids. Each save reports success as a bool.
 */
namespace VellaTor.Launcher.Cross.Services;

public interface IFolderCatalog
{
    System.Collections.ObjectModel.ReadOnlyObservableCollection<FolderViewModel> Folders { get; }
    Task AddAsync(string localPath, string? displayName = null);
    Task RemoveAsync(string folderId);
    Task RefreshAsync();
}

internal interface IFolderDeletionJournal
{
    bool TryLoad(out IReadOnlyList<FolderDeletionIntent> intents);
    bool TrySave(IReadOnlyCollection<FolderDeletionIntent> intents);
}

internal interface IFolderRemovalIntentStore
{
    IReadOnlyList<string> Load();
    bool TrySave(IReadOnlyCollection<string> folderIds);
}
