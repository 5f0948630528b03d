using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The drawer's state and API for its host: show a folder's loading state, load its access model,
/// report submission, and raise the save, add-people, leave and close requests. All network work
/// stays with the host.
/// </summary>
public partial class FolderAccessDrawer : UserControl
{
    /// <summary>Dialog width in the compact (narrow window) layout, where the sections stack.</summary>
    public const double CompactWidth = 560;

    /// <summary>Dialog width in the wide layout, where devices and people sit side by side.</summary>
    public const double WideWidth = 860;

    private string? _loadingFolderId;
    private string? _pendingInvitationsWarningKey;
    private bool _compact = true;

    public FolderAccessDrawer()
    {
        InitializeComponent();
        DevicesList.ItemTemplate = DeviceRowTemplate;
        PeopleList.ItemTemplate = CreateMemberRowTemplate();
    }

    /// <summary>Raised by Save with the staged edits; an unchanged drawer raises an empty request.</summary>
    public event EventHandler<FolderAccessSaveRequest>? SaveRequested;

    /// <summary>Raised with the folder id when the user asks to add people.</summary>
    public event EventHandler<string>? AddPeopleRequested;

    /// <summary>Raised with the folder id when the user asks to leave the folder.</summary>
    public event EventHandler<string>? LeaveFolderRequested;

    /// <summary>Raised by Cancel and the close button.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The loaded model; null while loading or before the first load.</summary>
    public FolderAccessViewModel? Model { get; private set; }

    /// <summary>The folder shown or being loaded.</summary>
    public string? FolderId => Model?.FolderId ?? _loadingFolderId;

    public bool IsLoading { get; private set; }

    public bool IsSubmitting { get; private set; }

    public bool HasStagedChanges => Model?.HasStagedChanges ?? false;

    /// <summary>Shows the folder's name and a loading state until <see cref="Load"/> arrives.</summary>
    public void ShowLoading(string folderId, string displayName)
    {
        Model = null;
        _loadingFolderId = folderId;
        IsLoading = true;
        TitleText.Text = displayName;
        FolderPathText.Text = string.Empty;
        DevicesList.ItemsSource = null;
        PeopleList.ItemsSource = null;
        BodyScroll.IsVisible = false;
        LoadingPanel.IsVisible = true;
        ApplyActionAvailability();
    }

    /// <summary>Shows a folder's access model, replacing whatever was shown or staged before.</summary>
    public void Load(FolderAccessViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Model = model;
        _loadingFolderId = model.FolderId;
        IsLoading = false;

        TitleText.Text = model.FolderDisplayName;
        FolderPathText.Text = model.LocalPath;
        ToolTip.SetTip(FolderPathText, string.IsNullOrEmpty(model.LocalPath) ? null : model.LocalPath);
        var owner = string.IsNullOrWhiteSpace(model.OwnerDisplayName) ? model.OwnerUserId : model.OwnerDisplayName;
        OwnerName.Text = owner;
        OwnerInitials.Text = FolderStackAvatarViewModel.For(model.OwnerUserId, owner).Initials;
        OwnerDetail.Text = model.IsOwner ? Loc.T("Access_Owner_You") : Loc.T("Access_Owner_Other");

        DevicesList.ItemsSource = model.Devices;
        PeopleList.ItemsSource = model.People;
        DevicesSection.IsVisible = model.CanManageOwnDevices && model.Devices.Count > 0;
        NoPeopleText.IsVisible = model.People.Count == 0;
        RelocalizeText();

        BodyScroll.IsVisible = true;
        LoadingPanel.IsVisible = false;
        ApplyLayout();
        ApplyActionAvailability();
    }

    /// <summary>Shows the host's save in progress; the drawer's actions wait until it ends.</summary>
    public void SetSubmitting(bool submitting)
    {
        IsSubmitting = submitting;
        SubmissionStatus.IsVisible = submitting;
        BodyContent.IsEnabled = !submitting;
        ApplyActionAvailability();
    }

    /// <summary>
    /// Tells that an invitation went out from this drawer: the status line names the person, and
    /// carries the same text as its accessible name so a screen reader announces it.
    /// </summary>
    public void AnnounceInviteSent(string person)
    {
        var text = string.IsNullOrWhiteSpace(person)
            ? Loc.T("Contacts_InviteSent")
            : Loc.T("Contacts_InviteSent") + " · " + person.Trim();
        SubmissionStatus.Text = text;
        Avalonia.Automation.AutomationProperties.SetName(SubmissionStatus, text);
        SubmissionStatus.IsVisible = true;
    }

    /// <summary>Narrow windows stack the sections in one column of <see cref="CompactWidth"/>.</summary>
    public void SetCompact(bool compact)
    {
        _compact = compact;
        ApplyLayout();
    }

    /// <summary>Shows (or, for null, hides) the warning about the folder's pending invitations.</summary>
    public void SetPendingInvitationsWarning(string? resourceKey)
    {
        _pendingInvitationsWarningKey = string.IsNullOrWhiteSpace(resourceKey) ? null : resourceKey;
        RelocalizePendingInvitationsWarning();
    }

    public void RelocalizePendingInvitationsWarning()
    {
        PendingInvitationsWarning.Text = _pendingInvitationsWarningKey is null
            ? string.Empty
            : Loc.T(_pendingInvitationsWarningKey);
        PendingInvitationsWarning.IsVisible = _pendingInvitationsWarningKey is not null;
    }

    public void UpdateFolderDisplayName(string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
            TitleText.Text = displayName;
    }

    /// <summary>Moves focus into the drawer once it has been laid out.</summary>
    public void FocusInitialControl() =>
        Dispatcher.UIThread.Post(FocusFirstInteractiveControl, DispatcherPriority.Loaded);

    private void RelocalizeText()
    {
        DevicesTitle.Text = Loc.T("Access_Devices_Title");
        PeopleTitle.Text = Loc.T("Access_People_Title");
        NoPeopleText.Text = Loc.T("Access_NoPeople");
        if (Model is null) return;
        foreach (var device in Model.Devices) device.RelocalizeText();
        foreach (var person in Model.People) person.RelocalizeText();
    }

    private void ApplyLayout()
    {
        DialogPanel.Width = _compact ? CompactWidth : WideWidth;
        var devicesShown = DevicesSection.IsVisible;
        // Side by side only when wide and both sections show; otherwise people take the full row
        // under (or instead of) the devices.
        var sideBySide = !_compact && devicesShown;
        Grid.SetColumnSpan(DevicesSection, sideBySide ? 1 : 2);
        Grid.SetColumn(PeopleSection, sideBySide ? 1 : 0);
        Grid.SetColumnSpan(PeopleSection, sideBySide ? 1 : 2);
        Grid.SetRow(PeopleSection, sideBySide || !devicesShown ? 0 : 1);
    }

    private void ApplyActionAvailability()
    {
        var ready = Model is not null && !IsLoading && !IsSubmitting;
        AddPeopleButton.IsVisible = Model?.CanManagePeople ?? false;
        AddPeopleButton.IsEnabled = ready;
        LeaveFolderButton.IsVisible = Model?.CanLeave ?? false;
        LeaveFolderButton.IsEnabled = ready;
        // Save needs a loaded, idle drawer; Cancel only waits out a submission.
        foreach (var button in FooterActions.Children.OfType<Button>())
            button.IsEnabled = button.Classes.Contains("primary") ? ready : !IsSubmitting;
    }

    private void CancelClicked(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void AddPeopleClicked(object? sender, RoutedEventArgs e)
    {
        if (FolderId is { Length: > 0 } folderId && !IsSubmitting)
            AddPeopleRequested?.Invoke(this, folderId);
    }

    private void LeaveFolderClicked(object? sender, RoutedEventArgs e)
    {
        if (FolderId is { Length: > 0 } folderId && !IsSubmitting)
            LeaveFolderRequested?.Invoke(this, folderId);
    }

    private void SaveClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is null || IsLoading || IsSubmitting) return;
        SaveRequested?.Invoke(this, Model.BuildSaveRequest());
    }

    /// <summary>A person row's remove button stages (or un-stages) that row's removal.</summary>
    private void RemoveToggled(object? sender, RoutedEventArgs e)
    {
        if (IsSubmitting) return;
        if ((sender as Control)?.DataContext is FolderAccessPersonViewModel person && person.CanRemove)
            person.IsPendingRemoval = !person.IsPendingRemoval;
    }
}
