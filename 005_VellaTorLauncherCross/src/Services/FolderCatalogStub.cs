/*
 * Implements IFolderCatalog by holding whatever snapshot Sync supplies and exposing it as a
 * read-only observable list. Add, remove and refresh complete at once without changing anything.
 */
using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Stub catalog that only mirrors a synced snapshot.</summary>
public sealed class FolderCatalogStub : IFolderCatalog
{
    public ReadOnlyObservableCollection<FolderViewModel> Folders { get; }
    private readonly ObservableCollection<FolderViewModel> _folders = new();

    public FolderCatalogStub()
    {
        // The wrapper views _folders directly, so each Sync change reaches bound observers.
        Folders = new ReadOnlyObservableCollection<FolderViewModel>(_folders);
    }

    public void Sync(System.Collections.Generic.IEnumerable<FolderViewModel> snapshot)
    {
        // Clearing raises a reset, followed by one add notification per snapshot item.
        _folders.Clear();
        foreach (var f in snapshot) _folders.Add(f);
    }

    public System.Threading.Tasks.Task AddAsync(string localPath, string? displayName = null)
        => System.Threading.Tasks.Task.CompletedTask;

    public System.Threading.Tasks.Task RemoveAsync(string folderId)
        => System.Threading.Tasks.Task.CompletedTask;

    public System.Threading.Tasks.Task RefreshAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
