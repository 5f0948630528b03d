using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using VellaTor.Core.Data;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// "Add a server folder" dialog. The user picks an agent (PC) from their own fleet
/// and browses its filesystem; the result is a server folder bound to a path on that agent.
/// Optionally also maps a local folder.
/// </summary>
public partial class AddServerFolderDialog : Window
{
    private Func<string, string, Task<RemoteBrowseResult>>? _browse;
    private Func<string, string, string, Task<RemoteBrowseResult>>? _mkdir;
    private Func<string, string, string?>? _existingBinding;
    private Func<string, string, string, Task<RemoteBrowseResult>>? _rename;
    private Func<string, string, Task<RemoteBrowseResult>>? _delete;
    private Func<string, string, string?>? _createLocalFolder;

    /// <summary>Target of the armed delete. Deleting is destructive, so the first click arms it and a second click confirms.</summary>
    private string? _pendingDeletePath;

    /// <summary>Folder the browse listing was taken from. Mutable — descending navigates here.</summary>
    private string _currentPath = string.Empty;

    /// <summary>Navigated-down hierarchy: crumb label and full path.</summary>
    private readonly List<(string Label, string Path)> _crumbs = new();

    public bool Confirmed { get; private set; }
    public string? SelectedDeviceId { get; private set; }
    public string? VirtualPath { get; private set; }
    public string? LocalPath { get; private set; }
    public string? DisplayName { get; private set; }

    public AddServerFolderDialog()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CancelButton);
        AddButton.Click += OnAdd;
        ChooseLocalButton.Click += OnChooseLocal;
        EntriesList.DoubleTapped += async (_, _) => await OpenSelectedAsync();
        // Any selection change disarms a pending delete and restores the button label. Without
        // this, a delete armed on one folder could be confirmed after the user moved away and came
        // back.
        EntriesList.SelectionChanged += (_, _) => { _pendingDeletePath = null; DeleteButton.Content = Loc.T("AddServerFolder_DeleteButton"); UpdatePreview(); UpdateAddEnabled(); UpdateNewFolderEnabled(); UpdateManageEnabled(); };
        RenameButton.Click += async (_, _) => await RenameSelectedAsync();
        DeleteButton.Click += async (_, _) => await DeleteSelectedAsync();
        AgentCombo.SelectionChanged += async (_, _) => await OnAgentChangedAsync();
        NewSubfolderBox.TextChanged += (_, _) => { UpdatePreview(); UpdateAddEnabled(); UpdateNewFolderEnabled(); };
        NewFolderButton.Click += OnNewFolder;
        DisplayNameBox.TextChanged += (_, _) => UpdateAddEnabled();
        EnterSubmit.Bind(NewSubfolderBox, NewFolderButton);
        EnterSubmit.Bind(DisplayNameBox, AddButton);
        AlsoSyncCheck.IsCheckedChanged += (_, _) =>
        {
            LocalSection.IsVisible = AlsoSyncCheck.IsChecked == true;
            UpdateAddEnabled();
        };
    }

    /// <summary>
    /// <paramref name="browse"/> lists (deviceId, path) on that agent — an empty path is the
    /// agent's top level.
    /// <paramref name="mkdir"/> creates a subfolder under (deviceId, path) and is offered only
    /// when provided, so callers without a create-round-trip get no create affordance.
    /// </summary>
    public void Configure(IReadOnlyList<AgentChoice> agents, Func<string, string, Task<RemoteBrowseResult>> browse,
                          Func<string, string, string, Task<RemoteBrowseResult>>? mkdir = null,
                          Func<string, string, string?>? existingBinding = null,
                          Func<string, string, string, Task<RemoteBrowseResult>>? rename = null,
                          Func<string, string, Task<RemoteBrowseResult>>? delete = null)
    {
        _browse = browse;
        _mkdir = mkdir;
        _existingBinding = existingBinding;
        _rename = rename;
        _delete = delete;
        // Create, rename and delete controls appear only for the callbacks the caller supplied.
        NewFolderButton.IsVisible = mkdir != null;
        ManageRow.IsVisible = rename != null || delete != null;
        RenameButton.IsVisible = rename != null;
        DeleteButton.IsVisible = delete != null;
        AgentCombo.ItemsSource = agents;
        // Selecting the first agent raises SelectionChanged, which starts the first browse.
        if (agents.Count > 0) AgentCombo.SelectedIndex = 0;
        else SetStatus(Loc.T("AddServerFolder_NoAgents"));
        RebuildBreadcrumb();
        UpdatePreview();
        UpdateAddEnabled();
        UpdateNewFolderEnabled();
        UpdateManageEnabled();
    }

    /// <summary>
    /// The form the server-folder flow uses: the agent's top level lists its shared fields through
    /// <paramref name="browseFields"/>; inside a field the agent's own disk is listed through
    /// <paramref name="browseLocal"/> (device, path on its disk, the field it lies under).
    /// <paramref name="createLocalFolder"/> (parent, name) makes the chosen local folder again when it
    /// vanished between picking it and confirming.
    /// </summary>
    public void Configure(IReadOnlyList<AgentChoice> agents,
                          Func<string, string, Task<RemoteBrowseResult>> browseFields,
                          Func<string, string?, string, Task<RemoteBrowseResult>> browseLocal,
                          Func<string, string, string?> createLocalFolder)
    {
        _createLocalFolder = createLocalFolder;
        Configure(agents, (deviceId, path) => string.IsNullOrEmpty(path)
            ? browseFields(deviceId, path)
            : browseLocal(deviceId, path, path.Split('/')[0]));
    }

    private AgentChoice? CurrentAgent => AgentCombo.SelectedItem as AgentChoice;

    /// <summary>The highlighted entry, when it is a directory.</summary>
    private RemoteBrowseEntry? SelectedEntry =>
        EntriesList.SelectedItem is RemoteBrowseEntry e && e.IsDirectory ? e : null;

    /// <remarks>
    /// A path without a separator is a top-level share; the browse dialog never renames or deletes one.
    /// </remarks>
    private static bool IsTopLevelRoot(RemoteBrowseEntry entry) => !entry.Path.Contains('/');

    /// <summary>
    /// Browsing path, extended by the highlighted folder when there is one. Clicking a bare
    /// top-level root therefore anchors that root itself. The breadcrumb and entry list remain
    /// navigable, so descending is still possible.
    /// </summary>
    private string EffectiveBasePath() => SelectedEntry?.Path ?? _currentPath;

    /// <summary>
    /// This is an async void event handler; exceptions from the create call are not observed by the
    /// caller.
    /// </summary>
    private async void OnNewFolder(object? sender, RoutedEventArgs e) => await CreateNewFolderAsync();

    /// <summary>Creates the typed subfolder under the current folder-context on the selected agent, then descends into it and re-pulls the listing.</summary>
    internal async Task CreateNewFolderAsync()
    {
        var agent = CurrentAgent;
        // Whitespace is trimmed before slashes, so " /reports/ " becomes "reports". A name made
        // only of slashes ends up empty and is rejected below.
        var name = (NewSubfolderBox.Text ?? string.Empty).Trim().Trim('/');
        if (agent == null || _mkdir == null) return;
        // Create under the folder the user has clicked, which can be nested: extend the context
        // with the highlighted child first, so the create lands inside that child.
        var highlighted = SelectedEntry;
        // Skip the push when the highlighted folder already is the current path, so the breadcrumb
        // never gets a duplicate crumb.
        if (highlighted != null && highlighted.Path != _currentPath)
        {
            _crumbs.Add((highlighted.Name, highlighted.Path));
            _currentPath = highlighted.Path;
        }
        // An empty path is the agent's top level, and nothing is created there; the user must
        // first enter or highlight a root.
        if (string.IsNullOrEmpty(_currentPath)) { SetStatus(Loc.T("AddServerFolder_PickRootFirst")); return; }
        if (string.IsNullOrEmpty(name)) { SetStatus(Loc.T("AddServerFolder_NameNeededForNew")); return; }
        NewFolderButton.IsEnabled = false;
        SetStatus(Loc.T("AddServerFolder_Creating"));
        var result = await _mkdir(agent.DeviceId, _currentPath, name);
        NewFolderButton.IsEnabled = true;
        // The create call must return the new folder as its first entry. An empty list is treated
        // as a failure even when Ok is set.
        if (!result.Ok || result.Entries.Count == 0) { SetStatus(Loc.TF("AddServerFolder_CreateFailed", result.Error ?? string.Empty)); return; }
        var created = result.Entries[0];
        // Descend into the new folder so the user lands inside the share they are about to use.
        _crumbs.Add((created.Name, created.Path));
        _currentPath = created.Path;
        NewSubfolderBox.Text = string.Empty;
        await RefreshAsync();
        SetStatus(Loc.TF("AddServerFolder_Created", created.Name));
    }

    private async Task OnAgentChangedAsync()
    {
        _currentPath = string.Empty;
        _crumbs.Clear();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var agent = CurrentAgent;
        if (agent == null || _browse == null) return;
        RebuildBreadcrumb();
        SetStatus(Loc.T("AddServerFolder_Browsing"));
        // The old listing is cleared before the await, so stale entries cannot be opened or
        // managed while the browse is in flight.
        EntriesList.ItemsSource = null;
        var result = await _browse(agent.DeviceId, _currentPath);
        if (!result.Ok)
        {
            SetStatus(Loc.TF("AddServerFolder_BrowseFailed", result.Error ?? string.Empty));
            EntriesList.ItemsSource = Array.Empty<RemoteBrowseEntry>();
            UpdatePreview();
            UpdateAddEnabled();
            return;
        }
        SetStatus(string.Empty);
        // Only directories are listed; files returned by the agent are dropped.
        EntriesList.ItemsSource = result.Entries.Where(e => e.IsDirectory).ToList();
        // A refreshed listing may no longer contain the armed folder, so the armed delete is
        // dropped.
        _pendingDeletePath = null;
        UpdatePreview();
        UpdateAddEnabled();
        UpdateNewFolderEnabled();
        UpdateManageEnabled();
    }

    private async Task OpenSelectedAsync()
    {
        if (EntriesList.SelectedItem is not RemoteBrowseEntry e || !e.IsDirectory) return;
        _crumbs.Add((e.Name, e.Path));
        _currentPath = e.Path;
        await RefreshAsync();
    }

    private void RebuildBreadcrumb()
    {
        BreadcrumbPanel.Children.Clear();
        BreadcrumbPanel.Children.Add(MakeCrumbButton(Loc.T("AddServerFolder_RootCrumb"), -1));
        for (int i = 0; i < _crumbs.Count; i++)
        {
            BreadcrumbPanel.Children.Add(new TextBlock { Text = "/", Opacity = 0.4, VerticalAlignment = VerticalAlignment.Center });
            BreadcrumbPanel.Children.Add(MakeCrumbButton(_crumbs[i].Label, i));
        }
    }

    private Button MakeCrumbButton(string text, int index)
    {
        // The root crumb uses index -1, so with no crumbs -1 == 0 - 1 makes the root the bold,
        // current crumb.
        var isLast = index == _crumbs.Count - 1;
        var btn = new Button
        {
            Content = text,
            Padding = new Avalonia.Thickness(4, 1),
            FontWeight = isLast ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal
        };
        btn.Classes.Add("ghost");
        btn.Classes.Add("sm");
        btn.Click += async (_, _) => await NavigateToCrumbAsync(index);
        return btn;
    }

    private async Task NavigateToCrumbAsync(int index)
    {
        // The root crumb resets to the agent's top level, which is browsed with an empty path.
        if (index < 0)
        {
            _crumbs.Clear();
            _currentPath = string.Empty;
        }
        else if (index < _crumbs.Count)
        {
            _currentPath = _crumbs[index].Path;
            // This keeps crumbs 0..index. Example: with 4 crumbs and index 1, the count is 4 - 2 =
            // 2, which removes entries 2 and 3.
            _crumbs.RemoveRange(index + 1, _crumbs.Count - (index + 1));
        }
        await RefreshAsync();
    }

    private async void OnChooseLocal(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new()
        {
            Title = Loc.T("AddServerFolder_ChooseLocal"),
            AllowMultiple = false
        });
        var folder = folders.FirstOrDefault();
        if (folder == null) return;
        var path = folder.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            // Unusable selection (e.g. the platform exposes the folder as a non-local URI): reject it.
            DiagLog.Warn("FOLDERS", $"server-folder picker returned no local path for '{folder.Name}'");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "The folder picker returned an item with no usable local path, so the server-folder dialog could not fill in a local destination.",
                "folders",
                new[] { "folder-picker-no-local-path-server-folder" });
            LocalPathText.Text = Loc.TF("Send_Reject_NoLocalPath", folder.Name);
            LocalPathText.Opacity = 1;
            return;
        }
        LocalPath = path;
        LocalPathText.Text = LocalPath;
        LocalPathText.Opacity = 1;
        if (string.IsNullOrWhiteSpace(DisplayNameBox.Text))
        {
            // Trailing separators are stripped first, otherwise GetFileName of "C:\Data\Photos\"
            // would return an empty string instead of "Photos". This only fills the name when the
            // user has not typed one.
            DisplayNameBox.Text = System.IO.Path.GetFileName(LocalPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        }
        UpdateAddEnabled();
    }

    private string ComputeVirtualPath()
    {
        var basePath = EffectiveBasePath();
        if (string.IsNullOrEmpty(basePath)) return string.Empty;
        var sub = (NewSubfolderBox.Text ?? string.Empty).Trim().Trim('/');
        // Remote paths always use '/'. Example: a base of "share/docs" with the subfolder
        // "reports" gives "share/docs/reports".
        if (!string.IsNullOrEmpty(sub)) return basePath + "/" + sub;
        return basePath;
    }

    /// <summary>Human-readable path for the status line: crumbs (top-to-bottom), plus the highlighted entry, plus the new subfolder if any.</summary>
    private string ComputeDisplayPath()
    {
        var parts = _crumbs.Select(c => c.Label).ToList();
        var sel = SelectedEntry;
        if (sel != null) parts.Add(sel.Name);
        var sub = (NewSubfolderBox.Text ?? string.Empty).Trim().Trim('/');
        if (!string.IsNullOrEmpty(sub)) parts.Add(sub);
        // Built from labels, not paths. Example: crumbs "share" and "docs" plus the highlighted
        // "reports" show "/share/docs/reports".
        return parts.Count == 0 ? string.Empty : "/" + string.Join("/", parts);
    }

    private string? LeafName()
    {
        var sub = (NewSubfolderBox.Text ?? string.Empty).Trim().Trim('/');
        if (!string.IsNullOrEmpty(sub)) return sub;
        if (SelectedEntry != null) return SelectedEntry.Name;
        // This falls back to the last crumb's label. It is null at the top level, and then
        // DisplayName stays null.
        return _crumbs.Count > 0 ? _crumbs[^1].Label : null;
    }

    /// <summary>The share this folder would bind if added, or null, so the dialog can say so before the button is pressed.</summary>
    private string? ExistingBindingName()
    {
        if (_existingBinding == null || CurrentAgent == null) return null;
        var v = ComputeVirtualPath();
        // Checks the exact path Add would submit, including a typed subfolder, so the warning
        // matches what would be bound.
        return string.IsNullOrEmpty(v) ? null : _existingBinding(CurrentAgent.DeviceId, v);
    }

    private void UpdatePreview()
    {
        // With no folder context there is nothing to preview, so the user is prompted to pick a
        // root.
        if (string.IsNullOrEmpty(EffectiveBasePath()))
        {
            SelectedPathText.Text = Loc.T("AddServerFolder_PickRootFirst");
            return;
        }
        var existing = ExistingBindingName();
        SelectedPathText.Text = existing != null
            ? Loc.TF("AddServerFolder_AlreadySynced", existing)
            : ComputeDisplayPath();
    }

    private void UpdateAddEnabled()
    {
        // A local folder is required only while the sync option is checked.
        var localOk = AlsoSyncCheck.IsChecked != true || !string.IsNullOrWhiteSpace(LocalPath);
        // Add stays disabled until there is an agent and a non-empty remote path; a top-level path
        // alone never qualifies.
        AddButton.IsEnabled = CurrentAgent != null && !string.IsNullOrEmpty(ComputeVirtualPath()) && localOk;
    }

    /// <summary>Needs create support, an agent, a folder context and a typed name.</summary>
    private void UpdateNewFolderEnabled()
    {
        NewFolderButton.IsEnabled = _mkdir != null
            && CurrentAgent != null
            && !string.IsNullOrEmpty(EffectiveBasePath())
            && !string.IsNullOrWhiteSpace(NewSubfolderBox.Text);
    }

    /// <summary>Top-level roots cannot be managed from here, so the buttons stay off even with a directory highlighted.</summary>
    private void UpdateManageEnabled()
    {
        var sel = SelectedEntry;
        var manageable = sel != null && !IsTopLevelRoot(sel);
        RenameButton.IsEnabled = _rename != null && CurrentAgent != null && manageable;
        DeleteButton.IsEnabled = _delete != null && CurrentAgent != null && manageable;
        // When a root is highlighted, the status line explains why Rename and Delete are disabled.
        // It only does so when at least one of those actions is offered.
        if (sel != null && IsTopLevelRoot(sel) && (_rename != null || _delete != null))
            SetStatus(Loc.TF("AddServerFolder_RootNotManageable", sel.Name));
    }

    /// <summary>Asks the selected agent to rename the highlighted folder to the name typed in New subfolder.</summary>
    internal async Task RenameSelectedAsync()
    {
        var agent = CurrentAgent;
        var sel = SelectedEntry;
        if (agent == null || _rename == null || sel == null || IsTopLevelRoot(sel)) return;
        var name = (NewSubfolderBox.Text ?? string.Empty).Trim().Trim('/');
        if (string.IsNullOrEmpty(name)) { SetStatus(Loc.T("AddServerFolder_RenameNeedsName")); return; }
        RenameButton.IsEnabled = false;
        SetStatus(Loc.T("AddServerFolder_Renaming"));
        var result = await _rename(agent.DeviceId, sel.Path, name);
        // On failure the buttons are re-evaluated instead of simply re-enabled, since the
        // selection may have changed during the await.
        if (!result.Ok || result.Entries.Count == 0) { SetStatus(Loc.TF("AddServerFolder_RenameFailed", result.Error ?? string.Empty)); UpdateManageEnabled(); return; }
        // The box doubles as the rename target, so it is cleared to keep the old name from
        // becoming a new-subfolder path.
        NewSubfolderBox.Text = string.Empty;
        await RefreshAsync();
        SetStatus(Loc.TF("AddServerFolder_Renamed", result.Entries[0].Name));
    }

    /// <summary>
    /// First click arms the delete, the second performs it. Deleting a directory deletes its
    /// contents, so this is never a single click; the armed state is cleared when the selection
    /// changes or the listing is refreshed.
    /// </summary>
    internal async Task DeleteSelectedAsync()
    {
        var agent = CurrentAgent;
        var sel = SelectedEntry;
        if (agent == null || _delete == null || sel == null || IsTopLevelRoot(sel)) return;
        // Arming is keyed by path. A second click confirms only if it is still on the same folder;
        // any other folder re-arms instead of deleting.
        if (_pendingDeletePath != sel.Path)
        {
            _pendingDeletePath = sel.Path;
            DeleteButton.Content = Loc.T("AddServerFolder_DeleteConfirm");
            SetStatus(Loc.TF("AddServerFolder_DeleteArmed", sel.Name));
            return;
        }
        _pendingDeletePath = null;
        DeleteButton.Content = Loc.T("AddServerFolder_DeleteButton");
        DeleteButton.IsEnabled = false;
        SetStatus(Loc.T("AddServerFolder_Deleting"));
        var result = await _delete(agent.DeviceId, sel.Path);
        if (!result.Ok) { SetStatus(Loc.TF("AddServerFolder_DeleteFailed", result.Error ?? string.Empty)); UpdateManageEnabled(); return; }
        // The name is captured before refreshing, because the refresh replaces the list the entry
        // came from.
        var name = sel.Name;
        await RefreshAsync();
        SetStatus(Loc.TF("AddServerFolder_Deleted", name));
    }

    private void OnAdd(object? sender, RoutedEventArgs e)
    {
        var agent = CurrentAgent;
        if (agent == null) return;
        var vp = ComputeVirtualPath();
        if (string.IsNullOrEmpty(vp)) { SetStatus(Loc.T("AddServerFolder_PickPath")); return; }
        SelectedDeviceId = agent.DeviceId;
        VirtualPath = vp;
        var typedName = (DisplayNameBox.Text ?? string.Empty).Trim();
        // A blank typed name falls back to the subfolder, highlighted, or last crumb name, in that
        // order.
        DisplayName = string.IsNullOrWhiteSpace(typedName) ? LeafName() : typedName;
        // A path picked earlier is discarded if the option was unchecked afterwards.
        LocalPath = AlsoSyncCheck.IsChecked == true ? LocalPath : null;
        // A picked local folder that has since vanished is made again, or the add stops here.
        if (LocalPath != null && _createLocalFolder != null && !System.IO.Directory.Exists(LocalPath))
        {
            var trimmed = LocalPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            var recreated = _createLocalFolder(
                System.IO.Path.GetDirectoryName(trimmed) ?? string.Empty, System.IO.Path.GetFileName(trimmed));
            if (recreated == null)
            {
                SetStatus(Loc.TF("AddServerFolder_CreateFailed", LocalPath));
                return;
            }
            LocalPath = recreated;
        }
        Confirmed = true;
        Close();
    }

    private void SetStatus(string text) => StatusText.Text = text;

    /// <summary>An agent the operator can browse.</summary>
#pragma warning disable CA1050
    public sealed record AgentChoice(string DeviceId, string Name);
#pragma warning restore CA1050
}
