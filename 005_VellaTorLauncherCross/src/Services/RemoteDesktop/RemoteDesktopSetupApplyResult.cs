namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Outcome of <see cref="RemoteDesktopBackendConfigurationService.ApplyAsync"/>: the panel's
/// reason, and the setup result behind it (null when the input was refused before any setup).
/// </summary>
internal sealed record RemoteDesktopSetupApplyResult(
    RemoteDesktopSetupReason Reason,
    RemoteDesktopSetupResult? Setup);
