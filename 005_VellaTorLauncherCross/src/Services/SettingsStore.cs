namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The window's forced writes of the launcher settings record, the local copy of the account's
/// server-side state (relay, account, device, server folder bindings) that the next start and the
/// server reconciliation read back.
/// </summary>
internal sealed class SettingsStore
{
    private readonly ISettingsService _settings;

    public SettingsStore(ISettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Writes the stored record now, even when nothing in it changed since the last write, and
    /// waits until that write and every one queued before it have landed. False when the settings
    /// were never loaded (there is no record to write).
    /// </summary>
    public async Task<bool> ForceSaveServerAsync()
    {
        if (_settings.Raw is not { } record)
        {
            return false;
        }

        await _settings.SaveRawAsync(record).ConfigureAwait(false);
        if (_settings is ISettingsWriteBarrier barrier)
        {
            await barrier.DrainWritesAsync().ConfigureAwait(false);
        }

        return true;
    }
}
