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

    /// <summary>Throws when the settings were never loaded; <paramref name="purpose"/> names the caller.</summary>
    void EnsureReady(string purpose);

    /// <summary>Writes <see cref="Raw"/> (mutated in place) and waits for the write.</summary>
    bool Save();

    /// <summary>Like <see cref="Save"/>, then restricts the settings file to the current user.</summary>
    bool SaveAndProtect();

    /// <summary>
    /// Reloads the settings from disk; true only when the reloaded record still belongs to
    /// <paramref name="facts"/> and <paramref name="isCurrent"/> still holds.
    /// </summary>
    Task<bool> LoadIntoAsync(LauncherSettingsAccountFacts facts, Func<bool> isCurrent);

    /// <summary>Saves <paramref name="record"/> unless <paramref name="canWrite"/> turns false before the write.</summary>
    Task<bool> SaveRecordGatedAsync(LauncherSettings record, Func<bool> canWrite);
}

/// <summary>The account and device a settings reload must still belong to.</summary>
public sealed record LauncherSettingsAccountFacts(string? UserId, string? DeviceId);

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
