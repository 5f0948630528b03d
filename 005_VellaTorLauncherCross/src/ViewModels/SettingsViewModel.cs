/*
 * Exposes device and UI preferences for binding. DisplayName is seeded from the settings service
 * and overwritten on each later settings change. Theme is seeded from the UI-state service, and
 * later theme edits are written back and saved.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IUiStateService _uiState;

    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private bool _useRelay = true;
    [ObservableProperty] private bool _deltaSync = true;
    [ObservableProperty] private string _bufferCeiling = $"{1.5:0.#} GB";
    [ObservableProperty] private bool _launchOnStartup;
    [ObservableProperty] private bool _trashRecovery = true;
    [ObservableProperty] private string _theme = "dark";

    public SettingsViewModel() : this(ServiceLocator.Get<ISettingsService>(), ServiceLocator.Get<IUiStateService>())
    {
    }

    public SettingsViewModel(ISettingsService settings, IUiStateService uiState)
    {
        _settings = settings;
        _uiState = uiState;
        // Writing backing fields directly raises no notification and skips OnThemeChanged, so
        // construction triggers no save.
        _theme = _uiState.Theme;
        _displayName = _settings.Current.DeviceName ?? string.Empty;
        // The subscription is never detached, so the settings service holds a reference to this
        // view model.
        _settings.Changed += (_, snap) => DisplayName = snap.DeviceName ?? string.Empty;
    }

    [RelayCommand]
    public Task ClearLocalLog() => Task.CompletedTask;

    partial void OnThemeChanged(string value)
    {
        // An unchanged value skips a redundant save; the save is not awaited, so its failures go
        // unobserved here.
        if (_uiState.Theme == value) return;
        _uiState.Theme = value;
        _ = _uiState.SaveAsync();
    }
}
