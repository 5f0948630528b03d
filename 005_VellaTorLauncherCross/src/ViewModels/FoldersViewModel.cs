/*
 * Exposes a folder catalog to the UI by passing its folder list straight through and turning add
 * and remove into commands that call the catalog's async methods.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public partial class FoldersViewModel : ObservableObject
{
    private readonly IFolderCatalog _catalog;
    /// <summary>
    /// Reads the catalog's collection on every access, since nothing is cached in this view model.
    /// </summary>
    public ReadOnlyObservableCollection<FolderViewModel> Folders => _catalog.Folders;

    public FoldersViewModel() : this(ServiceLocator.Get<IFolderCatalog>()) { }
    public FoldersViewModel(IFolderCatalog catalog) { _catalog = catalog; }

    /// <summary>
    /// The generated command always passes null as the second AddAsync argument.
    /// </summary>
    [RelayCommand]
    public Task Add(string localPath) => _catalog.AddAsync(localPath, null);

    [RelayCommand]
    public Task Remove(string folderId) => _catalog.RemoveAsync(folderId);
}
