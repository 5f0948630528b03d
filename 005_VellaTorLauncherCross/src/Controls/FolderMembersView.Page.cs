using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The Folders page's behaviour: the loaded folders and the All / Owned / Shared filter (or the
/// folders needing attention), the header and row commands raised to the window, the one open
/// inline action tray, focusing a folder's row, and the row templates built by BuildFolderRow.
/// </summary>
public partial class FolderMembersView
{
    public event EventHandler? JoinFolderRequested;
    public event EventHandler? AddFolderRequested;
    public event EventHandler<string>? FolderOpenFailed;
    // Row commands, raised with the clicked control (its DataContext is the folder).
    public event EventHandler<RoutedEventArgs>? FolderDetailsRequested;
    public event EventHandler<RoutedEventArgs>? ManageMembersRequested;
    public event EventHandler<RoutedEventArgs>? FolderEnableHereClicked;
    public event EventHandler<RoutedEventArgs>? FolderReselectClicked;
    public event EventHandler<RoutedEventArgs>? FolderScopeClicked;
    public event EventHandler<RoutedEventArgs>? FolderShareClicked;
    public event EventHandler<RoutedEventArgs>? FolderRenameClicked;
    public event EventHandler<RoutedEventArgs>? FolderRemoveClicked;

    private readonly InlineActionTrayController _inlineActions = new();
    private IReadOnlyList<FolderViewModel> _folders = Array.Empty<FolderViewModel>();
    private FolderScopeFilter _filter = FolderScopeFilter.All;
    /// <summary>When set, only these folders are listed (the "needs attention" view) until a filter is chosen.</summary>
    private HashSet<string>? _attentionFolderIds;
    private long _folderFocusRequest;

    /// <summary>Shows the account's folders under the current filter.</summary>
    public void LoadFolders(IEnumerable<FolderViewModel> folders)
    {
        _folders = folders.ToList();
        ReapplyFilter();
    }

    public void SetFilter(FolderScopeFilter filter)
    {
        _filter = filter;
        _attentionFolderIds = null;
        ReapplyFilter();
    }

    /// <summary>Lists only the given folders, e.g. those a banner says need attention.</summary>
    public void ShowAttentionFolders(IEnumerable<string> folderIds)
    {
        _filter = FolderScopeFilter.All;
        _attentionFolderIds = new HashSet<string>(folderIds, StringComparer.OrdinalIgnoreCase);
        ReapplyFilter();
    }

    /// <summary>Re-applies the filter after folder ownership or sharing changed.</summary>
    public void ReapplyFilter()
    {
        var shown = _folders.Where(Matches).ToList();
        // The same rows in the same order keep their realized rows, so an open tray stays open across refreshes.
        if (FoldersList.ItemsSource is not IEnumerable<FolderViewModel> listed || !listed.SequenceEqual(shown))
            FoldersList.ItemsSource = shown;
        var any = _folders.Count > 0;
        FoldersListCard.IsVisible = shown.Count > 0;
        FoldersEmptyState.IsVisible = !any;
        FoldersFilterEmpty.IsVisible = any && shown.Count == 0;
        FoldersFilterEmptyOwned.IsVisible = _filter == FolderScopeFilter.Owned;
        FoldersFilterEmptyShared.IsVisible = _filter == FolderScopeFilter.Shared;
        FilterAllButton.Classes.Set("selected", _filter == FolderScopeFilter.All && _attentionFolderIds is null);
        FilterOwnedButton.Classes.Set("selected", _filter == FolderScopeFilter.Owned);
        FilterSharedButton.Classes.Set("selected", _filter == FolderScopeFilter.Shared);
        RefreshFoldersTitle();
    }

    private bool Matches(FolderViewModel folder)
    {
        if (_attentionFolderIds is not null)
            return _attentionFolderIds.Contains(folder.FolderId);
        return _filter switch
        {
            FolderScopeFilter.Owned => folder.OwnershipKnown && folder.IsOwner,
            FolderScopeFilter.Shared => folder.IsShared || folder.IsSharedWithMe,
            _ => true,
        };
    }

    /// <summary>The page title with the number of folders, in the current language.</summary>
    public void RefreshFoldersTitle()
        => FoldersTitle.Text = _folders.Count > 0
            ? Loc.TF("Folders_Page_TitleCount", _folders.Count)
            : Loc.T("Folders_Page_Title");

    /// <summary>While a folder is being added, both header actions wait.</summary>
    public void SetAddFolderBusy(bool busy)
    {
        AddFolderButton.IsEnabled = !busy;
        JoinFolderButton.IsEnabled = !busy;
    }

    /// <summary>Shows every folder and moves keyboard focus to the row of <paramref name="folderId"/> once it is laid out.</summary>
    public void FocusFolderById(string folderId)
    {
        if (_attentionFolderIds is not null || _filter != FolderScopeFilter.All)
            SetFilter(FolderScopeFilter.All);
        var request = ++_folderFocusRequest;
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => FocusFolderOverflowButton(request, folderId),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The "…" toggle of the realized row showing <paramref name="folderId"/>, if any.</summary>
    public ToggleButton? FindFolderOverflowButton(string folderId)
        => FoldersList.GetVisualDescendants()
            .OfType<ToggleButton>()
            .FirstOrDefault(toggle => toggle.Name == "FolderActionsToggle"
                && toggle.DataContext is FolderViewModel folder
                && string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));

    internal bool CloseInlineActions() => _inlineActions.Close(true);

    internal bool CloseInlineActionsOnPointerPressed(object? source) => _inlineActions.CloseOnPointerPressed(source);

    private IDataTemplate BuildWideFolderRow() => new FuncDataTemplate<object>((item, scope) => BuildFolderRow(item, scope));

    /// <summary>The narrow-window row: the same row, styled compact.</summary>
    private IDataTemplate BuildCompactFolderRow() => new FuncDataTemplate<object>((item, scope) =>
    {
        var row = BuildFolderRow(item, scope);
        row.Classes.Add("compact");
        return row;
    });

    private static Control BuildFolderItem()
    {
        var name = new TextBlock();
        name.Classes.Add("folderName");
        name.Bind(TextBlock.TextProperty, new Binding(nameof(FolderViewModel.DisplayName)));
        return name;
    }

    private void JoinFolderClicked(object? sender, RoutedEventArgs e) => JoinFolderRequested?.Invoke(this, EventArgs.Empty);

    private void AddFolderClicked(object? sender, RoutedEventArgs e) => AddFolderRequested?.Invoke(this, EventArgs.Empty);

    private void FilterClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag } && Enum.TryParse<FolderScopeFilter>(tag, out var filter))
            SetFilter(filter);
    }

    private void FilterResetClicked(object? sender, RoutedEventArgs e) => SetFilter(FolderScopeFilter.All);

    /// <summary>A double-click on a folder card (not on its buttons) opens the folder.</summary>
    private void FolderCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount < 2 || IsOnButton(e.Source))
            return;
        OpenFolder(sender, e);
    }

    private void OpenFolderClicked(object? sender, RoutedEventArgs e) => OpenFolder(sender, e);

    private void MenuOpenClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        OpenFolder(sender, e);
    }

    private void FolderDetailsClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderDetailsRequested?.Invoke(sender, e);
    }

    private void ManageMembersClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        ManageMembersRequested?.Invoke(sender, e);
    }

    private void InlineActionsOpened(object? sender, RoutedEventArgs e)
    {
        // The row's tray is passed so a press inside it (Stop sync...) does not close it before the click lands.
        if (sender is ToggleButton toggle)
            _inlineActions.Open(toggle, toggle.GetVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("folderRow"))
                ?.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("inlineActions")));
    }

    private void InlineActionsClosed(object? sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton toggle)
            _inlineActions.Closed(toggle);
    }

    private void EnableHereClicked(object? sender, RoutedEventArgs e) => CloseAndRaise(FolderEnableHereClicked, sender, e);
    private void ReselectFolderClicked(object? sender, RoutedEventArgs e) => CloseAndRaise(FolderReselectClicked, sender, e);
    private void ScopeClicked(object? sender, RoutedEventArgs e) => CloseAndRaise(FolderScopeClicked, sender, e);
    private void ShareFolderClicked(object? sender, RoutedEventArgs e) => CloseAndRaise(FolderShareClicked, sender, e);
    private void RenameFolderClicked(object? sender, RoutedEventArgs e) => CloseAndRaise(FolderRenameClicked, sender, e);
    private void RemoveFolderClicked(object? sender, RoutedEventArgs e) => CloseAndRaise(FolderRemoveClicked, sender, e);

    private void CloseAndRaise(EventHandler<RoutedEventArgs>? handler, object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        handler?.Invoke(sender, e);
    }

    private void OpenFolder(object? source, RoutedEventArgs e)
    {
        var folder = (source as Control)?.DataContext as FolderViewModel
            ?? (source as Visual)?.GetVisualAncestors().OfType<Control>().Select(c => c.DataContext).OfType<FolderViewModel>().FirstOrDefault();
        if (folder is null || string.IsNullOrWhiteSpace(folder.LocalPath))
            return;
        if (FolderOpener.TryOpen(folder.LocalPath))
        {
            e.Handled = true;
            return;
        }

        Telemetry.CaptureNotice(
            "Could not open folder from the folders page: " + folder.LocalPath,
            "folder-open-ui",
            new[] { "folder-open-failed-folders-page" });
        FolderOpenFailed?.Invoke(this, folder.LocalPath);
    }

    private static bool IsOnButton(object? source)
        => source is Button or ToggleButton
            || (source is Visual visual && visual.GetVisualAncestors().Any(a => a is Button or ToggleButton));
}
