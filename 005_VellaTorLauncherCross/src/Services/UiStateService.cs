using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Window chrome state kept between runs in ui-state.json in the launcher's data folder: the sidebar
/// and log panel state, the theme ("light" or "dark") and when Transfers was last looked at. A
/// missing or unreadable file leaves the defaults; saving replaces the file in one move.
/// </summary>
public sealed class UiStateService : IUiStateService
{
    private const string FileName = "ui-state.json";
    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool SidebarCollapsed { get; set; }
    public bool LogsExpanded { get; set; }
    public string Theme { get; set; } = "dark";
    public string? TransfersSeenUtc { get; set; }

    private static string FilePath => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    public async Task LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath))
                return;
            await using var stream = File.OpenRead(FilePath);
            var stored = await JsonSerializer.DeserializeAsync<StoredState>(stream).ConfigureAwait(false);
            if (stored is null)
                return;
            SidebarCollapsed = stored.SidebarCollapsed;
            LogsExpanded = stored.LogsExpanded;
            Theme = stored.Theme is "light" or "dark" ? stored.Theme : "dark";
            TransfersSeenUtc = stored.TransfersSeenUtc;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagLog.Warn("UI-STATE", "ui state unreadable; using defaults: " + error.GetType().Name);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync()
    {
        var snapshot = new StoredState(SidebarCollapsed, LogsExpanded, Theme, TransfersSeenUtc);
        await _gate.WaitAsync().ConfigureAwait(false);
        string? staged = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            staged = FilePath + ".tmp-" + Guid.NewGuid().ToString("N");
            await using (var stream = File.Create(staged))
                await JsonSerializer.SerializeAsync(stream, snapshot).ConfigureAwait(false);
            File.Move(staged, FilePath, overwrite: true);
            staged = null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("UI-STATE", "ui state not saved: " + error.GetType().Name);
        }
        finally
        {
            if (staged is not null)
            {
                try { File.Delete(staged); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            _gate.Release();
        }
    }

    private sealed record StoredState(bool SidebarCollapsed, bool LogsExpanded, string Theme, string? TransfersSeenUtc);
}
