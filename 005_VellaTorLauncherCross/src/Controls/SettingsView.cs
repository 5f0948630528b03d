/*
 * Hosts the settings panel and keeps a committed copy of each setting (the _loaded* fields) beside
 * the editable controls. LoadValues fills both copies, Save raises SettingsSaved with the current
 * field text, Revert copies the committed values back into the fields, and MarkSaved re-baselines
 * after the host has persisted a save. Remote access applies as soon as it is toggled and updates
 * its committed value at once. The token is shown as a mask while the real value stays in
 * _loadedToken. Attachment and visibility start and stop a three-second status timer, the
 * culture-change subscription and the received-folder watch, and events carry every outgoing
 * request to the host.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Settings panel: connection, exclude patterns, and account. Server
/// URL / exclude patterns show a saved value and are only updated by Save.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Carries the trimmed field text plus the committed device name and immediate-setting flags,
    /// so the host, not this view, persists the values.
    /// </summary>
    public event EventHandler<SettingsSavedEventArgs>? SettingsSaved;
    public event EventHandler? DeleteAccountRequested;
    public event EventHandler? StartOverRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? UseLinkRequested;
    public event EventHandler? AddEmailRequested;
    public event EventHandler<string>? ProfileNameSaveRequested;
    public event EventHandler<string>? DeviceNameSaveRequested;
    /// <summary>
    /// A Task-returning delegate lets ChangeReceivedFolderClicked await each subscriber in turn
    /// instead of firing and forgetting.
    /// </summary>
    public event Func<object?, string, Task>? ReceivedFolderChosen;
    public event EventHandler<string>? ReceivedFolderOpenFailed;
    public event EventHandler? Reverted;
    public event EventHandler<bool>? RemoteAccessToggled;
    public event EventHandler<RoutedEventArgs>? AddServerFolderRequested;
    public event EventHandler<RoutedEventArgs>? ConnectServerRequested;
    public event EventHandler? SeePlansRequested;
    public event EventHandler? ManageBillingRequested;
    public event EventHandler? CheckSyncStatusRequested;

    /// <summary>
    /// These three flags choose which localized key ApplyCodeDrivenButtonText uses, so they must be
    /// read again after every culture switch.
    /// </summary>
    private bool _planCardManagesBilling;
    private bool _accountStatusShowsSignIn;
    private bool _profileNameResolving;
    /// <summary>
    /// The suppress flags are set around assignments the view makes itself, so their change
    /// handlers ignore those assignments.
    /// </summary>
    private bool _suppressRemoteAccessToggle;
    private bool _suppressLanguageChange;
    /// <summary>
    /// Committed baseline: Revert copies these back, and UpdateDeviceName and UpdateProfileName
    /// compare field text against them to detect unsaved user edits.
    /// </summary>
    private string _loadedServerUrl = "";
    private string _loadedToken = "";
    /// <summary>
    /// While the mask is active the box shows placeholder text. CurrentToken keeps returning
    /// _loadedToken until _tokenEdited is set by real typing.
    /// </summary>
    private bool _tokenMaskActive;
    private bool _tokenEdited;
    private bool _suppressTokenChange;
    private string _loadedPollSeconds = "";
    private string _loadedExcludePatterns = "";
    private string _loadedDeviceName = "";
    private string _loadedProfileName = "";
    private string _loadedBrowseRoots = "";
    private RemoteBrowseListenerStatus _remoteBrowseStatus;
    /// <summary>
    /// The attached flag keeps the culture handler from being subscribed twice. The retired flag
    /// makes detachment permanent.
    /// </summary>
    private bool _codeDrivenTextAttached;
    private bool _codeDrivenTextRetired;
    /// <summary>
    /// When true, RenderBrowseRootStatus appends a notice; any edit of the browse-roots text clears
    /// it again.
    /// </summary>
    private bool _browseRootSelectionRejected;
    private readonly DispatcherTimer _browseStatusTimer;
    private string _loadedReceivedFolder = "";
    private bool _loadedRemoteAccessEnabled;
    private bool _loadedErrorReportingEnabled = true;
    private bool _loadedStartAtLoginEnabled = true;
    private bool _suppressImmediateSettingChange;
    /// <summary>
    /// Incremented on every LoadValues, so its value changes each time a new set of values is
    /// loaded.
    /// </summary>
    private long _immediateSettingsVersion;
    private CancellationTokenSource? _receivedFolderWarningCheck;
    private DispatcherTimer? _receivedFolderWatchTimer;
    public SettingsView()
    {
        InitializeComponent();
        // Ticks re-render the browse status because Format receives the current time.
        // SyncBrowseStatusTimer runs the timer only while the view is visible and attached.
        _browseStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        // Validation runs both while typing and on leaving the field.
        ServerUrlTextBox.TextChanged += (_, _) => RefreshServerUrlValidation();
        ServerUrlTextBox.LostFocus += (_, _) => RefreshServerUrlValidation();

        // Together these form the mask: focus clears the mask, typing marks the token edited, and
        // leaving without typing restores the mask.
        TokenTextBox.GotFocus += TokenTextBoxGotFocus;
        TokenTextBox.LostFocus += TokenTextBoxLostFocus;
        TokenTextBox.TextChanged += TokenTextBoxChanged;

        RemoteAccessCheckBox.IsCheckedChanged += RemoteAccessCheckBoxChanged;
        // Both check boxes share one handler.
        ErrorReportingCheckBox.IsCheckedChanged += ImmediateSettingCheckBoxChanged;
        StartAtLoginCheckBox.IsCheckedChanged += ImmediateSettingCheckBoxChanged;
        BrowseRootsTextBox.TextChanged += (_, _) =>
        {
            // New text invalidates any earlier rejection notice. The status is then re-rendered
            // because it compares the draft text with the committed roots.
            _browseRootSelectionRejected = false;
            RenderBrowseRootStatus();
        };
        _browseStatusTimer.Tick += (_, _) => RenderBrowseRootStatus();
        // The timer follows attachment and visibility, and detaching stops it whatever the
        // visibility.
        AttachedToVisualTree += (_, _) => SyncBrowseStatusTimer();
        DetachedFromVisualTree += (_, _) => _browseStatusTimer.Stop();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty) SyncBrowseStatusTimer();
        };

        // Enter in these fields presses their own save button.
        EnterSubmit.Bind(DisplayNameTextBox, DisplayNameSaveButton);
        EnterSubmit.Bind(DeviceNameTextBox, DeviceNameSaveButton);
        EnterSubmit.Bind(BrowseRootsTextBox, AddBrowseRootButton);
        // Enter in any of the four save-bar fields presses the shared Save button.
        EnterSubmit.BindAll(SaveButton, new[] { ServerUrlTextBox, TokenTextBox, PollSecondsTextBox, ExcludePatternsTextBox });

        // Text is filled in at construction so the view has content before it is attached.
        // Culture-change tracking starts only on attach.
        PopulateLanguages();
        ApplyPlatformChrome();
        ApplyCodeDrivenButtonText();
        AttachedToVisualTree += (_, _) =>
        {
            // Attaching subscribes to culture changes, and the received-folder watch starts only
            // if the view is already visible.
            AttachCodeDrivenText();
            if (IsVisible) StartReceivedFolderWatch();
        };
        PropertyChanged += (_, change) =>
        {
            if (change.Property != IsVisibleProperty) return;
            // A visible but detached view still stops the watch, so both conditions are checked.
            if (IsVisible && VisualRoot is not null) StartReceivedFolderWatch();
            else StopReceivedFolderWatch();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribing from the shared Loc.Instance stops it from calling into a view that
            // has been removed.
            DetachCodeDrivenText();
            StopReceivedFolderWatch();
        };
    }

    private void AttachCodeDrivenText()
    {
        // Retirement is final, and the attached check prevents a second subscription on re-attach,
        // which would run the handler twice per switch.
        if (_codeDrivenTextRetired || _codeDrivenTextAttached) return;
        _codeDrivenTextAttached = true;
        Loc.Instance.CultureChanged += ReapplyCodeDrivenButtonText;
        // Applying the text here picks up any culture change that happened while the view was
        // detached.
        ApplyCodeDrivenButtonText();
    }

    private void DetachCodeDrivenText()
    {
        // The flag is cleared first, so a reapply already posted to the dispatcher finds it false
        // and does nothing.
        _codeDrivenTextAttached = false;
        Loc.Instance.CultureChanged -= ReapplyCodeDrivenButtonText;
    }

    /// <summary>Stops re-applying button text for good.</summary>
    internal void RetireCodeDrivenText()
    {
        // The flag is set before detaching, so a later attach returns early in
        // AttachCodeDrivenText.
        _codeDrivenTextRetired = true;
        DetachCodeDrivenText();
    }

    private void ApplyCodeDrivenButtonText()
    {
        // For example, when _planCardManagesBilling is true the button shows
        // Settings_ManageBilling instead of Upgrade_SeePlans.
        PlanCardSeePlansButton.Content = Loc.T(_planCardManagesBilling ? "Settings_ManageBilling" : "Upgrade_SeePlans");
        AddEmailButton.Content = Loc.T(_accountStatusShowsSignIn ? "Settings_SignIn" : "Settings_AddEmail");
        DisplayNameTextBox.Watermark = Loc.T(_profileNameResolving ? "Settings_ProfileNameResolving" : "Settings_DisplayName_Watermark");
    }

    private void ReapplyCodeDrivenButtonText()
    {
        // The posted action runs later on the UI thread, so the flags are checked again because
        // the view may have been detached or retired meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_codeDrivenTextAttached || _codeDrivenTextRetired) return;
            try
            {
                ApplyCodeDrivenButtonText();
                // forceRefresh re-renders the warning so its text also switches language.
                UpdateReceivedFolderWarning(forceRefresh: true);
            }
            catch (Exception ex)
            {
                // Nothing upstream observes this posted handler.
                Telemetry.CaptureNotice(
                    $"settings button text reapply failed after a language switch: {ex.GetType().Name}",
                    "launcher",
                    new[] { "settings-button-text-reapply-failed" });
            }
        });
    }

    /// <summary>
    /// macOS is tested before Windows, and every other platform falls back to the ~/.config path.
    /// </summary>
    private void ApplyPlatformChrome()
    {
        // Isolated profiles show their own data directory.
        LogDirHintText.Text = LauncherRuntimeOptions.IsIsolatedProfile
            ? LauncherRuntimeOptions.GetVellaTorPath()
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "~/Library/Application Support/VellaTor"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "%APPDATA%\\VellaTor"
            : "~/.config/VellaTor";
        // The watermark shows semicolon-separated example roots in the platform's path form.
        BrowseRootsTextBox.Watermark = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "/Users/me/Documents;/Users/me/Desktop"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? @"C:\Users\me\Documents;C:\Users\me\Desktop"
                : "/home/me/Documents;/home/me/Desktop";
    }

    private void PopulateLanguages()
    {
        // Suppression keeps the ItemsSource and SelectedItem assignments from calling SetCulture.
        _suppressLanguageChange = true;
        var languages = Loc.Instance.AvailableLanguages;
        LanguageComboBox.ItemsSource = languages;
        var current = Loc.Instance.CurrentCode;
        // Codes are compared ignoring case. Without a match the first language is selected, and
        // with an empty list the selection is null.
        LanguageComboBox.SelectedItem =
            languages.FirstOrDefault(l =>
                string.Equals(l.Code, current, StringComparison.OrdinalIgnoreCase)) ??
            languages.FirstOrDefault();
        _suppressLanguageChange = false;
    }

    private void LanguageSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressLanguageChange) return;
        if (LanguageComboBox.SelectedItem is LanguageInfo language)
            Loc.Instance.SetCulture(language.Code, true);
    }

    private void RemoteAccessCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        // LoadValues and Revert set IsChecked themselves under this flag, so only user clicks
        // pass.
        if (_suppressRemoteAccessToggle) return;
        var enabled = RemoteAccessCheckBox.IsChecked == true;
        // Remote access applies immediately, outside the save bar.
        _loadedRemoteAccessEnabled = enabled;
        RemoteAccessToggled?.Invoke(this, enabled);
        RenderBrowseRootStatus();
    }

    /// <summary>Whether the loaded profile was told its folder sharing is discovered read-only (set by each load).</summary>
    public bool ReadonlySharingDiscovered { get; private set; }

    /// <summary>
    /// Baselines are written before the fields so that change handlers, such as the browse-roots
    /// re-render, compare against the new values.
    /// </summary>
    public void LoadValues(string serverUrl, string token, string pollSeconds,
        string excludePatterns, string deviceName, string browseRoots = "", string receivedFolder = "",
        bool remoteAccessEnabled = false, bool errorReportingEnabled = true, string profileName = "",
        bool startAtLoginEnabled = true, string? startAtLoginPreference = null, bool readonlySharingDiscovered = false)
    {
        // A stored start-at-login preference ("true"/"false") wins over the flag; an empty one
        // (first run, nothing stored) keeps it.
        if (bool.TryParse(startAtLoginPreference?.Trim(), out var preferred))
            startAtLoginEnabled = preferred;
        ReadonlySharingDiscovered = readonlySharingDiscovered;
        _immediateSettingsVersion++;
        _loadedServerUrl = serverUrl;
        _loadedToken = token;
        // Clearing the edit flag makes CurrentToken return the newly loaded token.
        _tokenEdited = false;
        _loadedPollSeconds = pollSeconds;
        _loadedExcludePatterns = excludePatterns;
        _loadedDeviceName = deviceName;
        _loadedProfileName = profileName;
        _loadedBrowseRoots = browseRoots;
        _loadedReceivedFolder = receivedFolder;
        _loadedRemoteAccessEnabled = remoteAccessEnabled;
        _loadedErrorReportingEnabled = errorReportingEnabled;
        _loadedStartAtLoginEnabled = startAtLoginEnabled;
        ServerUrlTextBox.Text = serverUrl;
        SetTokenVisual(token);
        PollSecondsTextBox.Text = pollSeconds;
        ExcludePatternsTextBox.Text = excludePatterns;
        DeviceNameTextBox.Text = deviceName;
        DisplayNameTextBox.Text = profileName;
        BrowseRootsTextBox.Text = browseRoots;
        ReceivedFolderTextBox.Text = receivedFolder;
        UpdateReceivedFolderWarning(forceRefresh: true);
        // Suppression keeps loading from raising RemoteAccessToggled.
        _suppressRemoteAccessToggle = true;
        RemoteAccessCheckBox.IsChecked = remoteAccessEnabled;
        _suppressRemoteAccessToggle = false;
        SetImmediateSettingChecks();
        ErrorReportingSaveErrorText.IsVisible = false;
        StartAtLoginSaveErrorText.IsVisible = false;
        RenderBrowseRootStatus();
    }

    /// <summary>
    /// Called after the host has saved. It re-baselines the save-bar values and rewrites only the
    /// server URL field; other fields keep their text.
    /// </summary>
    public void MarkSaved(string serverUrl, string pollSeconds, string excludePatterns,
        string browseRoots = "", string receivedFolder = "", bool remoteAccessEnabled = false,
        bool errorReportingEnabled = true, bool startAtLoginEnabled = true)
    {
        _loadedServerUrl = serverUrl;
        ServerUrlTextBox.Text = serverUrl;
        _loadedPollSeconds = pollSeconds;
        _loadedExcludePatterns = excludePatterns;
        _loadedBrowseRoots = browseRoots;
        _loadedReceivedFolder = receivedFolder;
        _loadedRemoteAccessEnabled = remoteAccessEnabled;
        // The status compares committed and draft roots, so it is re-rendered after the baseline
        // changes.
        RenderBrowseRootStatus();
    }

    /// <summary>
    /// Pushes a freshly registered machine name into the field. Never clobbers unsaved
    /// edits — if the user is mid-typing, their text stays.
    /// </summary>
    public void UpdateDeviceName(string deviceName)
    {
        var incoming = (deviceName ?? string.Empty).Trim();
        // The field is compared before the baseline is replaced. With baseline "Laptop" and field
        // "Laptop", an incoming "Desk" fills the field. With field "Lap", the typed text stays but
        // Revert now gives "Desk".
        var userHasNotEditedField =
            string.Equals(DeviceNameTextBox.Text ?? string.Empty, _loadedDeviceName, StringComparison.Ordinal);

        _loadedDeviceName = incoming;
        if (userHasNotEditedField) DeviceNameTextBox.Text = incoming;
    }

    public void UpdateProfileName(string profileName)
    {
        var incoming = (profileName ?? string.Empty).Trim();
        // An empty name is ignored, so the resolving watermark and the disabled button stay.
        if (incoming.Length == 0) return;
        var userHasNotEditedField = string.Equals(
            DisplayNameTextBox.Text ?? string.Empty,
            _loadedProfileName,
            StringComparison.Ordinal);
        _loadedProfileName = incoming;
        if (userHasNotEditedField) DisplayNameTextBox.Text = incoming;
        // This undoes the resolving state that ResetIdentityForAccountSwitch set.
        _profileNameResolving = false;
        DisplayNameTextBox.Watermark = Loc.T("Settings_DisplayName_Watermark");
        DisplayNameSaveButton.IsEnabled = true;
    }

    /// <summary>
    /// Clears the account identity surface before a delayed profile fetch may belong
    /// to the next sign-in. Device name remains local and machine-specific.
    /// </summary>
    public void ResetIdentityForAccountSwitch()
    {
        // Clearing the baseline too means the next UpdateProfileName sees an empty field equal to
        // an empty baseline and fills it.
        _loadedProfileName = string.Empty;
        DisplayNameTextBox.Text = string.Empty;
        _profileNameResolving = true;
        DisplayNameTextBox.Watermark = Loc.T("Settings_ProfileNameResolving");
        DisplayNameSaveButton.IsEnabled = false;
        PlanCardCurrentText.Text = Loc.T("Settings_PlanResolving");
        PlanCardUsageText.Text = string.Empty;
        PlanCardUsageText.IsVisible = false;
        // The plan button stays hidden until plan data arrives again.
        PlanCardSeePlansButton.IsVisible = false;
    }

    /// <summary>Shows the signed-out identity and plan state.</summary>
    public void ShowSignedOutIdentity()
    {
        ResetIdentityForAccountSwitch();
        // Runs after the reset so the signed-out text replaces the resolving text.
        PlanCardCurrentText.Text = Loc.T("Settings_PlanSignedOut");
    }

    /// <summary>
    /// These read the trimmed current field text, not the committed value.
    /// </summary>
    public string CurrentProfileName => (DisplayNameTextBox.Text ?? string.Empty).Trim();
    public bool IsProfileNameResolving => _profileNameResolving;
    public string CurrentDeviceName => (DeviceNameTextBox.Text ?? string.Empty).Trim();

    public void UpdateRemoteBrowseStatus(RemoteBrowseListenerStatus status)
    {
        // Post moves the update onto the UI thread before the control is touched.
        Dispatcher.UIThread.Post(() =>
        {
            _remoteBrowseStatus = status;
            RenderBrowseRootStatus();
        });
    }

    private void SyncBrowseStatusTimer()
    {
        if (IsVisible && VisualRoot is not null)
        {
            // Rendering before starting the timer shows the status at once instead of after the
            // first three-second tick.
            RenderBrowseRootStatus();
            _browseStatusTimer.Start();
        }
        else
        {
            _browseStatusTimer.Stop();
        }
    }

    private void RenderBrowseRootStatus()
    {
        // Format is given the committed flag and roots, the draft text, the listener status, the
        // current time and platform flags.
        BrowseRootStatusText.Text = RemoteBrowseSettingsPresentation.Format(
            _loadedRemoteAccessEnabled,
            _loadedBrowseRoots,
            BrowseRootsTextBox.Text ?? string.Empty,
            _remoteBrowseStatus,
            DateTimeOffset.UtcNow,
            OperatingSystem.IsMacOS(),
            OperatingSystem.IsWindows());
        // Controls dim to 0.55 opacity whenever the committed remote-access flag is off.
        var off = !_loadedRemoteAccessEnabled;
        BrowseRootStatusBorder.Classes.Set("browseStatusOff", off);
        BrowseRootsTextBox.Opacity = off ? 0.55 : 1.0;
        AddBrowseRootButton.Opacity = off ? 0.55 : 1.0;
        // The rejection notice is appended after Format's text rather than replacing it.
        if (_browseRootSelectionRejected)
        {
            BrowseRootStatusText.Text +=
                Environment.NewLine + Loc.T("Settings_Browse_SelectionUnrepresentable");
        }
    }

    private void SaveClicked(object? sender, RoutedEventArgs e)
    {
        // Save is ignored until the pending immediate change completes, so the flags sent reflect
        // its result.
        if (!PendingImmediateSettingChange.IsCompleted) return;
        // The device name sent is the committed one. The device-name field uses
        // DeviceNameSaveRequested instead.
        SettingsSaved?.Invoke(this, new SettingsSavedEventArgs(
            ServerUrlTextBox.Text?.Trim() ?? "",
            CurrentToken,
            PollSecondsTextBox.Text?.Trim() ?? "",
            ExcludePatternsTextBox.Text?.Trim() ?? "",
            _loadedDeviceName,
            BrowseRootsTextBox.Text?.Trim() ?? "",
            ReceivedFolderTextBox.Text?.Trim() ?? "",
            RemoteAccessCheckBox.IsChecked == true,
            _loadedErrorReportingEnabled,
            _loadedStartAtLoginEnabled));
    }

    /// <summary>
    /// Revert restores every save-bar field and the device name, but leaves the display name as it
    /// is.
    /// </summary>
    private void RevertClicked(object? sender, RoutedEventArgs e)
    {
        if (!PendingImmediateSettingChange.IsCompleted) return;
        ServerUrlTextBox.Text = _loadedServerUrl;
        // The edit flag is cleared before the mask is redrawn, so CurrentToken falls back to the
        // loaded token.
        _tokenEdited = false;
        SetTokenVisual(_loadedToken);
        PollSecondsTextBox.Text = _loadedPollSeconds;
        ExcludePatternsTextBox.Text = _loadedExcludePatterns;
        DeviceNameTextBox.Text = _loadedDeviceName;
        BrowseRootsTextBox.Text = _loadedBrowseRoots;
        ReceivedFolderTextBox.Text = _loadedReceivedFolder;
        UpdateReceivedFolderWarning(forceRefresh: true);
        // Suppression keeps the restore from raising RemoteAccessToggled.
        _suppressRemoteAccessToggle = true;
        RemoteAccessCheckBox.IsChecked = _loadedRemoteAccessEnabled;
        _suppressRemoteAccessToggle = false;
        SetImmediateSettingChecks();
        RenderBrowseRootStatus();
        // Subscribers are told only after every field holds its committed value again.
        Reverted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-baselines the committed Received folder after it was saved elsewhere,
    /// so a later Revert or unrelated save does not restore a stale path.
    /// </summary>
    public void MarkReceivedFolderSaved(string path)
    {
        // A null path becomes empty and the value is trimmed before it becomes the baseline.
        _loadedReceivedFolder = (path ?? string.Empty).Trim();
        ReceivedFolderTextBox.Text = _loadedReceivedFolder;
        UpdateReceivedFolderWarning(forceRefresh: true);
    }

    /// <summary>
    /// The exclude-patterns value as last committed (set at LoadValues and
    /// rebaselined by MarkSaved).
    /// </summary>
    public string CommittedExcludePatterns => _loadedExcludePatterns;

    public string CommittedReceivedFolder => _loadedReceivedFolder;

    /// <summary>
    /// Puts the committed server URL and poll interval back in the editable fields.
    /// </summary>
    public void RestoreCommittedNetworkValues()
    {
        // Only the text changes; the baselines stay as they are.
        ServerUrlTextBox.Text = _loadedServerUrl;
        PollSecondsTextBox.Text = _loadedPollSeconds;
    }

    /// <summary>
    /// For example, with "abc" loaded the box shows the mask and this returns "abc". After focusing
    /// and typing " xyz ", it returns "xyz".
    /// </summary>
    public string CurrentToken
    {
        get
        {
            if (!_tokenEdited)
                return _loadedToken;

            return (TokenTextBox.Text ?? string.Empty).Trim();
        }
    }

    public void SetToken(string token)
    {
        // This replaces the committed token and discards any typed edit.
        _loadedToken = (token ?? string.Empty).Trim();
        _tokenEdited = false;
        SetTokenVisual(_loadedToken);
    }

    public void ClearToken()
    {
        SetToken(string.Empty);
    }

    private void SetTokenVisual(string token)
    {
        // Suppression stops these writes from marking the token edited. A whitespace-only or empty
        // token is shown as-is rather than masked.
        _suppressTokenChange = true;
        _tokenMaskActive = !string.IsNullOrWhiteSpace(token);
        TokenTextBox.Text = _tokenMaskActive ? "••••••••••••" : token;
        _suppressTokenChange = false;
    }

    private void TokenTextBoxGotFocus(object? sender, GotFocusEventArgs e)
    {
        // The box is cleared only when it shows the mask, so text the user typed survives
        // refocusing.
        if (!_tokenMaskActive) return;

        _suppressTokenChange = true;
        TokenTextBox.Text = string.Empty;
        _suppressTokenChange = false;
        _tokenMaskActive = false;
        _tokenEdited = false;
    }

    private void TokenTextBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        // The mask returns only if nothing was typed and a token exists. Typed text stays visible.
        if (!_tokenEdited && !string.IsNullOrWhiteSpace(_loadedToken))
            SetTokenVisual(_loadedToken);
    }

    private void TokenTextBoxChanged(object? sender, TextChangedEventArgs e)
    {
        // Neither assignments made by the view nor the mask placeholder text count as user edits.
        if (!_suppressTokenChange && !_tokenMaskActive)
            _tokenEdited = true;
    }

    /// <summary>
    /// The whole body sits in the try block because an exception from this async void handler would
    /// otherwise go to the dispatcher.
    /// </summary>
    private async void ChangeReceivedFolderClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            string? path;
            // A path queued in QaPickerBridge is used in place of the system picker.
            if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var bridged))
            {
                path = bridged;
            }
            else
            {
                var top = TopLevel.GetTopLevel(this);
                // Without a top level there is no storage provider, so the click does nothing.
                if (top is null) return;
                var folders = await top.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = Loc.T("Settings_Picker_ReceivedTitle"),
                    AllowMultiple = false
                });
                // Null when the picker is cancelled or the folder has no local path.
                path = folders.FirstOrDefault()?.TryGetLocalPath();
            }

            // A null or blank result leaves the field and the subscribers untouched.
            if (!string.IsNullOrWhiteSpace(path))
            {
                ReceivedFolderTextBox.Text = path;
                if (ReceivedFolderChosen is not null)
                {
                    // Invoking a multicast Func directly would return only the last task, so each
                    // handler is taken from the invocation list and awaited in order.
                    foreach (Func<object?, string, Task> handler in
                             ReceivedFolderChosen.GetInvocationList().Cast<Func<object?, string, Task>>())
                    {
                        // Handlers receive the trimmed path, while the text box shows it as
                        // picked.
                        await handler(this, path.Trim());
                    }
                }
            }
        }
        catch
        {
            // boundary: a folder-picker failure must not escape the Avalonia tap.
        }
    }
}
