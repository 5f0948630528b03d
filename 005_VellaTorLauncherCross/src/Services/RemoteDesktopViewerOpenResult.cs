namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The outcome of starting a desktop viewer: <see cref="Ok"/> once the viewer is running (or exited
/// cleanly), otherwise false with the reason in <see cref="Message"/>. Deconstructs as (success, error).
/// </summary>
internal sealed record RemoteDesktopViewerOpenResult(bool Ok, string? Message);
