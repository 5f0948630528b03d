using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Current is a snapshot and Raw the stored record; each has its own save method.
/// </summary>
public interface ISettingsService
{
    LauncherSettingsSnapshot Current { get; }
    LauncherSettings Raw { get; }
    event EventHandler<LauncherSettingsSnapshot>? Changed;

    Task LoadAsync();
    Task SaveRawAsync(LauncherSettings record);
    Task SaveAsync(LauncherSettingsSnapshot snapshot);
}

internal interface ISettingsWriteBarrier
{
    /// <summary>
    /// Awaits writes already queued so a caller can act only after they finish.
    /// </summary>
    Task DrainWritesAsync();
}

internal enum ImmediateSetting
{
    Diagnostics,
    StartAtLogin,
}
