using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The settings page's visual tree, built in code: account and plan, profile and device names,
/// connection (server, token, poll interval, exclude patterns), received folder, remote access
/// roots, the two immediate settings (error reporting, start at login) and the language, with the
/// save bar. Also the page's commands that raise its events, the committed values the window
/// reads, the server address check, the received-folder warning and the immediate settings.
/// </summary>
public partial class SettingsView
{
    private static readonly TimeSpan ReceivedFolderWatchInterval = TimeSpan.FromSeconds(5);

    public event EventHandler? QuitRequested;

    private Task _pendingImmediateSettingChange = Task.CompletedTask;
    private TextBlock _serverUrlErrorText = null!;
    private TextBlock _receivedFolderWarningText = null!;
    private TextBlock _accountTitleText = null!;
    private TextBlock _accountDetailText = null!;

    // Named controls of the page.
    private TextBox ServerUrlTextBox = null!;
    private TextBox TokenTextBox = null!;
    private TextBox PollSecondsTextBox = null!;
    private TextBox ExcludePatternsTextBox = null!;
    private TextBox DeviceNameTextBox = null!;
    private TextBox DisplayNameTextBox = null!;
    private TextBox BrowseRootsTextBox = null!;
    private TextBox ReceivedFolderTextBox = null!;
    private CheckBox RemoteAccessCheckBox = null!;
    private CheckBox ErrorReportingCheckBox = null!;
    private CheckBox StartAtLoginCheckBox = null!;
    private Button DisplayNameSaveButton = null!;
    private Button DeviceNameSaveButton = null!;
    private Button AddBrowseRootButton = null!;
    private Button SaveButton = null!;
    private Button PlanCardSeePlansButton = null!;
    private Button AddEmailButton = null!;
    private ComboBox LanguageComboBox = null!;
    private TextBlock LogDirHintText = null!;
    private TextBlock BrowseRootStatusText = null!;
    private TextBlock PlanCardCurrentText = null!;
    private TextBlock PlanCardUsageText = null!;
    private TextBlock ErrorReportingSaveErrorText = null!;
    private TextBlock StartAtLoginSaveErrorText = null!;
    private Border BrowseRootStatusBorder = null!;

    /// <summary>The immediate-setting change still being applied; Save, Revert and closing wait for it.</summary>
    public Task PendingImmediateSettingChange => _pendingImmediateSettingChange;

    public string CommittedServerUrl => _loadedServerUrl;
    public string CommittedToken => _loadedToken;
    public string CommittedPollSeconds => _loadedPollSeconds;

    /// <summary>Shows who this device is signed in as, and offers adding an e-mail or signing in.</summary>
    public void SetAccountStatus(AccountIdentityStatus status)
    {
        _accountTitleText.Text = status.Title;
        _accountDetailText.Text = status.Detail;
        _accountDetailText.IsVisible = !string.IsNullOrWhiteSpace(status.Detail);
        _accountDetailText.Bind(TextBlock.ForegroundProperty,
            new DynamicResourceExtension(status.IsWarning ? "WaitingBrush" : "Fg2Brush"));
        _accountStatusShowsSignIn = status.ShowSignIn;
        AddEmailButton.IsVisible = status.ShowAddEmail || status.ShowSignIn;
        AddEmailButton.Content = Loc.T(_accountStatusShowsSignIn ? "Settings_SignIn" : "Settings_AddEmail");
    }

    /// <summary>The plan card: the plan line, its usage detail, and "See plans" or "Manage billing".</summary>
    public void RenderPlan(string planLine, string? detail, bool showSeePlans, bool showManageBilling)
    {
        PlanCardCurrentText.Text = planLine;
        PlanCardUsageText.Text = detail ?? string.Empty;
        PlanCardUsageText.IsVisible = !string.IsNullOrWhiteSpace(detail);
        _planCardManagesBilling = showManageBilling;
        PlanCardSeePlansButton.IsVisible = showSeePlans || showManageBilling;
        PlanCardSeePlansButton.Content = Loc.T(_planCardManagesBilling ? "Settings_ManageBilling" : "Upgrade_SeePlans");
    }

    private void InitializeComponent()
    {
        var root = new StackPanel { Spacing = 14, Margin = new Thickness(24, 20, 24, 24), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        Content = new ScrollViewer { Content = root };

        // Account and plan.
        var account = Section(root, "Settings_Account");
        _accountTitleText = new TextBlock { FontSize = 14, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap };
        _accountDetailText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        account.Children.Add(_accountTitleText);
        account.Children.Add(_accountDetailText);
        AddEmailButton = ActionButton("Settings_AddEmail", (_, _) =>
        {
            if (_accountStatusShowsSignIn) UseLinkRequested?.Invoke(this, EventArgs.Empty);
            else AddEmailRequested?.Invoke(this, EventArgs.Empty);
        });
        PlanCardCurrentText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        PlanCardUsageText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        PlanCardSeePlansButton = ActionButton("Upgrade_SeePlans", (_, _) =>
        {
            if (_planCardManagesBilling) ManageBillingRequested?.Invoke(this, EventArgs.Empty);
            else SeePlansRequested?.Invoke(this, EventArgs.Empty);
        });
        account.Children.Add(Row(AddEmailButton,
            ActionButton("Settings_SignOut", (_, _) => SignOutRequested?.Invoke(this, EventArgs.Empty))));
        account.Children.Add(PlanCardCurrentText);
        account.Children.Add(PlanCardUsageText);
        account.Children.Add(PlanCardSeePlansButton);

        // Names.
        var names = Section(root, "Settings_Names");
        DisplayNameTextBox = new TextBox { MaxLength = 50 };
        DisplayNameSaveButton = ActionButton("Settings_Save", (_, _) =>
        {
            if (!_profileNameResolving && CurrentProfileName.Length > 0)
                ProfileNameSaveRequested?.Invoke(this, CurrentProfileName);
        });
        names.Children.Add(Labeled("Settings_DisplayName", DisplayNameTextBox, DisplayNameSaveButton));
        DeviceNameTextBox = new TextBox { MaxLength = 50 };
        DeviceNameSaveButton = ActionButton("Settings_Save", (_, _) =>
        {
            if (CurrentDeviceName.Length > 0)
                DeviceNameSaveRequested?.Invoke(this, CurrentDeviceName);
        });
        names.Children.Add(Labeled("Settings_DeviceName", DeviceNameTextBox, DeviceNameSaveButton));

        // Connection.
        var connection = Section(root, "Settings_Connection");
        ServerUrlTextBox = new TextBox();
        _serverUrlErrorText = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        _serverUrlErrorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerTextBrush"));
        connection.Children.Add(Labeled("Settings_ServerUrl", ServerUrlTextBox));
        connection.Children.Add(_serverUrlErrorText);
        TokenTextBox = new TextBox { PasswordChar = '\0' };
        connection.Children.Add(Labeled("Settings_Token", TokenTextBox));
        PollSecondsTextBox = new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        connection.Children.Add(Labeled("Settings_PollSeconds", PollSecondsTextBox));
        ExcludePatternsTextBox = new TextBox { AcceptsReturn = false };
        connection.Children.Add(Labeled("Settings_ExcludePatterns", ExcludePatternsTextBox));

        // Received folder.
        var received = Section(root, "Settings_ReceivedFolder");
        ReceivedFolderTextBox = new TextBox { IsReadOnly = true };
        received.Children.Add(Labeled("Settings_ReceivedFolder", ReceivedFolderTextBox,
            ActionButton("Settings_ChangeReceivedFolder", ChangeReceivedFolderClicked),
            ActionButton("Settings_OpenReceivedFolder", OpenReceivedFolderClicked)));
        _receivedFolderWarningText = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        _receivedFolderWarningText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WaitingBrush"));
        received.Children.Add(_receivedFolderWarningText);

        // Remote access.
        var remote = Section(root, "Settings_RemoteAccess");
        RemoteAccessCheckBox = new CheckBox();
        RemoteAccessCheckBox.Bind(ContentControl.ContentProperty, TrExtension.Binding("Settings_RemoteAccessEnabled"));
        remote.Children.Add(RemoteAccessCheckBox);
        BrowseRootsTextBox = new TextBox();
        AddBrowseRootButton = ActionButton("Settings_AddBrowseRoot", AddBrowseRootClicked);
        remote.Children.Add(Labeled("Settings_BrowseRoots", BrowseRootsTextBox, AddBrowseRootButton));
        BrowseRootStatusText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        BrowseRootStatusBorder = new Border { Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(6), Child = BrowseRootStatusText };
        BrowseRootStatusBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink1Brush"));
        remote.Children.Add(BrowseRootStatusBorder);
        remote.Children.Add(Row(
            ActionButton("AddServerFolder_Title", (s, e) => AddServerFolderRequested?.Invoke(s, e)),
            ActionButton("ConnectServer_Title", (s, e) => ConnectServerRequested?.Invoke(s, e))));

        // Privacy and start-up: applied at once, outside the save bar.
        var privacy = Section(root, "Settings_PrivacyStartup");
        ErrorReportingCheckBox = new CheckBox();
        ErrorReportingCheckBox.Bind(ContentControl.ContentProperty, TrExtension.Binding("Settings_ErrorReporting"));
        ErrorReportingSaveErrorText = ErrorLine();
        StartAtLoginCheckBox = new CheckBox();
        StartAtLoginCheckBox.Bind(ContentControl.ContentProperty, TrExtension.Binding("Settings_StartAtLogin"));
        StartAtLoginSaveErrorText = ErrorLine();
        privacy.Children.Add(ErrorReportingCheckBox);
        privacy.Children.Add(ErrorReportingSaveErrorText);
        privacy.Children.Add(StartAtLoginCheckBox);
        privacy.Children.Add(StartAtLoginSaveErrorText);
        LogDirHintText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        LogDirHintText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
        privacy.Children.Add(Labeled("Settings_LogDirectory", LogDirHintText));

        // Language.
        var language = Section(root, "Settings_Language");
        LanguageComboBox = new ComboBox { MinWidth = 200, DisplayMemberBinding = new Avalonia.Data.Binding("NativeName") };
        LanguageComboBox.SelectionChanged += LanguageSelectionChanged;
        language.Children.Add(LanguageComboBox);

        // Account maintenance.
        var maintenance = Section(root, "Settings_Maintenance");
        maintenance.Children.Add(Row(
            ActionButton("Settings_CheckSyncStatus", (_, _) => CheckSyncStatusRequested?.Invoke(this, EventArgs.Empty)),
            ActionButton("Settings_StartOver", (_, _) => StartOverRequested?.Invoke(this, EventArgs.Empty)),
            ActionButton("Settings_DeleteAccount", (_, _) => DeleteAccountRequested?.Invoke(this, EventArgs.Empty)),
            ActionButton("Settings_Quit", (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty))));

        // Save bar for the connection, received folder and remote access fields.
        SaveButton = ActionButton("Settings_Save", SaveClicked);
        SaveButton.Classes.Remove("ghost");
        SaveButton.Classes.Add("primary");
        root.Children.Add(Row(SaveButton, ActionButton("Settings_Revert", RevertClicked)));

        var scope = new NameScope();
        foreach (var (name, control) in new (string, Control)[]
        {
            ("ServerUrlTextBox", ServerUrlTextBox), ("TokenTextBox", TokenTextBox), ("PollSecondsTextBox", PollSecondsTextBox),
            ("ExcludePatternsTextBox", ExcludePatternsTextBox), ("DeviceNameTextBox", DeviceNameTextBox),
            ("DisplayNameTextBox", DisplayNameTextBox), ("BrowseRootsTextBox", BrowseRootsTextBox),
            ("ReceivedFolderTextBox", ReceivedFolderTextBox), ("RemoteAccessCheckBox", RemoteAccessCheckBox),
            ("ErrorReportingCheckBox", ErrorReportingCheckBox), ("StartAtLoginCheckBox", StartAtLoginCheckBox),
            ("DisplayNameSaveButton", DisplayNameSaveButton), ("DeviceNameSaveButton", DeviceNameSaveButton),
            ("AddBrowseRootButton", AddBrowseRootButton), ("SaveButton", SaveButton),
            ("PlanCardSeePlansButton", PlanCardSeePlansButton), ("AddEmailButton", AddEmailButton),
            ("LanguageComboBox", LanguageComboBox), ("LogDirHintText", LogDirHintText),
            ("BrowseRootStatusText", BrowseRootStatusText), ("PlanCardCurrentText", PlanCardCurrentText),
            ("PlanCardUsageText", PlanCardUsageText), ("ErrorReportingSaveErrorText", ErrorReportingSaveErrorText),
            ("StartAtLoginSaveErrorText", StartAtLoginSaveErrorText), ("BrowseRootStatusBorder", BrowseRootStatusBorder),
        })
        {
            control.Name = name;
            scope.Register(name, control);
        }

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>Marks the server box when its text is not an absolute http(s) address; a blank box is left unmarked.</summary>
    private void RefreshServerUrlValidation()
    {
        var text = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        var invalid = text.Length > 0 && !ServerUrlResolution.TryNormalizeBaseUrl(text, out _);
        _serverUrlErrorText.Text = invalid ? Loc.T("Main_ServerUrlInvalid") : string.Empty;
        _serverUrlErrorText.IsVisible = invalid;
    }

    /// <summary>
    /// Re-checks, off the UI thread, that the received folder still exists and can be written, and
    /// shows a warning under it when not. A newer check cancels an older one; without
    /// <paramref name="forceRefresh"/> an unchanged path keeps its last answer.
    /// </summary>
    private void UpdateReceivedFolderWarning(bool forceRefresh = false)
    {
        var path = (ReceivedFolderTextBox.Text ?? string.Empty).Trim();
        if (!forceRefresh && _receivedFolderWarningCheck is not null && Equals(_receivedFolderWarningCheck.Token, _receivedFolderCheckedToken)
            && string.Equals(path, _receivedFolderCheckedPath, StringComparison.Ordinal))
            return;

        _receivedFolderWarningCheck?.Cancel();
        var check = new CancellationTokenSource();
        _receivedFolderWarningCheck = check;
        _receivedFolderCheckedToken = check.Token;
        _receivedFolderCheckedPath = path;
        if (path.Length == 0)
        {
            ShowReceivedFolderWarning(null);
            return;
        }

        _ = Task.Run(() => ReceivedFolderProblem(path), check.Token).ContinueWith(task =>
        {
            if (task.IsCompletedSuccessfully && !check.IsCancellationRequested)
                Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_receivedFolderWarningCheck, check))
                        ShowReceivedFolderWarning(task.Result);
                });
        }, TaskScheduler.Default);
    }

    private CancellationToken _receivedFolderCheckedToken;
    private string? _receivedFolderCheckedPath;

    /// <summary>The warning key for a received folder that is missing or not writable; null when usable.</summary>
    private static string? ReceivedFolderProblem(string path)
    {
        if (!Directory.Exists(path))
            return "Settings_ReceivedFolderMissing";
        try
        {
            var probe = Path.Combine(path, ".vellator-write-check-" + Guid.NewGuid().ToString("N"));
            using (File.Create(probe, 1, FileOptions.DeleteOnClose))
            {
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Settings_ReceivedFolderNotWritable";
        }
    }

    private void ShowReceivedFolderWarning(string? key)
    {
        _receivedFolderWarningText.Text = key is null ? string.Empty : Loc.T(key);
        _receivedFolderWarningText.IsVisible = key is not null;
    }

    /// <summary>While the page is shown, the received folder is re-checked every few seconds.</summary>
    private void StartReceivedFolderWatch()
    {
        if (_receivedFolderWatchTimer is null)
        {
            _receivedFolderWatchTimer = new DispatcherTimer { Interval = ReceivedFolderWatchInterval };
            _receivedFolderWatchTimer.Tick += (_, _) => UpdateReceivedFolderWarning(forceRefresh: true);
        }

        UpdateReceivedFolderWarning(forceRefresh: true);
        _receivedFolderWatchTimer.Start();
    }

    private void StopReceivedFolderWatch()
    {
        _receivedFolderWatchTimer?.Stop();
        _receivedFolderWarningCheck?.Cancel();
    }

    /// <summary>Shows the committed immediate settings without raising their change handler.</summary>
    private void SetImmediateSettingChecks()
    {
        _suppressImmediateSettingChange = true;
        ErrorReportingCheckBox.IsChecked = _loadedErrorReportingEnabled;
        StartAtLoginCheckBox.IsChecked = _loadedStartAtLoginEnabled;
        _suppressImmediateSettingChange = false;
    }

    /// <summary>
    /// Error reporting and start at login apply at once: the device first (telemetry consent, the
    /// login item), then the stored settings. A failure puts the box back and shows why.
    /// </summary>
    private void ImmediateSettingCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressImmediateSettingChange || sender is not CheckBox box)
            return;
        var isErrorReporting = ReferenceEquals(box, ErrorReportingCheckBox);
        var requested = box.IsChecked == true;
        var previous = isErrorReporting ? _loadedErrorReportingEnabled : _loadedStartAtLoginEnabled;
        if (requested == previous)
            return;

        var version = _immediateSettingsVersion;
        var errorText = isErrorReporting ? ErrorReportingSaveErrorText : StartAtLoginSaveErrorText;
        errorText.IsVisible = false;
        box.IsEnabled = false;
        _pendingImmediateSettingChange = ApplyImmediateSettingAsync(isErrorReporting, previous, requested, version, box, errorText);
    }

    private async Task ApplyImmediateSettingAsync(bool isErrorReporting, bool previous, bool requested, long version, CheckBox box, TextBlock errorText)
    {
        try
        {
            var result = await ImmediateSettingChange.ApplyAsync(
                previous,
                requested,
                value => isErrorReporting
                    ? Task.FromResult(ApplyErrorReporting(value))
                    : StartupRegistration.TryApplyAsync(value),
                () => PersistImmediateSettingAsync(isErrorReporting, requested),
                () => _immediateSettingsVersion == version);
            if (_immediateSettingsVersion != version)
                return;
            if (result.Saved)
            {
                if (isErrorReporting) _loadedErrorReportingEnabled = requested;
                else _loadedStartAtLoginEnabled = requested;
                return;
            }

            SetImmediateSettingChecks();
            errorText.Text = Loc.T(result.Restored ? "Settings_ImmediateSaveFailed" : "Settings_ImmediateRestoreFailed");
            errorText.IsVisible = true;
        }
        finally
        {
            box.IsEnabled = true;
        }
    }

    private static bool ApplyErrorReporting(bool enabled)
    {
        Telemetry.SetEnabled(enabled);
        return true;
    }

    private static async Task<bool> PersistImmediateSettingAsync(bool isErrorReporting, bool value)
    {
        var settings = ServiceLocator.GetOptional<ISettingsService>();
        var raw = settings?.Raw;
        if (settings is null || raw is null)
            return false;
        await settings.SaveRawAsync(isErrorReporting
            ? raw with { ErrorReportingEnabled = value }
            : raw with { StartAtLoginEnabled = value }).ConfigureAwait(false);
        return true;
    }

    private void OpenReceivedFolderClicked(object? sender, RoutedEventArgs e)
    {
        var path = (ReceivedFolderTextBox.Text ?? string.Empty).Trim();
        if (path.Length == 0)
            return;
        if (!FolderOpener.TryOpen(path))
            ReceivedFolderOpenFailed?.Invoke(this, path);
    }

    /// <summary>Appends a picked folder to the remote browse roots (";"-separated); a path holding ";" cannot be listed.</summary>
    private async void AddBrowseRootClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Loc.T("Settings_AddBrowseRoot"),
                AllowMultiple = false,
            });
            var path = folders.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) return;
            if (path.Contains(';'))
            {
                _browseRootSelectionRejected = true;
                RenderBrowseRootStatus();
                return;
            }

            var roots = (BrowseRootsTextBox.Text ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            if (!roots.Contains(path, StringComparer.Ordinal))
                roots.Add(path);
            BrowseRootsTextBox.Text = string.Join(';', roots);
        }
        catch
        {
            // boundary: a folder-picker failure must not escape the Avalonia tap.
        }
    }

    private static StackPanel Section(Panel root, string titleKey)
    {
        var card = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink2Brush"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
        var stack = new StackPanel { Spacing = 8 };
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.Medium };
        title.Bind(TextBlock.TextProperty, TrExtension.Binding(titleKey));
        stack.Children.Add(title);
        card.Child = stack;
        root.Children.Add(card);
        return stack;
    }

    private static Control Labeled(string labelKey, Control field, params Control[] trailing)
    {
        var stack = new StackPanel { Spacing = 4 };
        var label = new TextBlock { FontSize = 12 };
        label.Bind(TextBlock.TextProperty, TrExtension.Binding(labelKey));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));
        stack.Children.Add(label);
        if (trailing.Length == 0)
        {
            stack.Children.Add(field);
            return stack;
        }

        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        line.Children.Add(field);
        for (var i = 0; i < trailing.Length; i++)
        {
            line.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Grid.SetColumn(trailing[i], i + 1);
            line.Children.Add(trailing[i]);
        }

        stack.Children.Add(line);
        return stack;
    }

    private static WrapPanel Row(params Control[] children)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
        foreach (var child in children)
            row.Children.Add(child);
        return row;
    }

    private static Button ActionButton(string key, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button();
        button.Classes.Add("ghost");
        button.Bind(ContentControl.ContentProperty, TrExtension.Binding(key));
        button.Click += onClick;
        return button;
    }

    private static TextBlock ErrorLine()
    {
        var text = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerTextBrush"));
        return text;
    }
}
