namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>The outcome of admitting a session and opening its native viewer: the status it ended in.</summary>
internal sealed record RemoteDesktopViewerAdmission(RemoteDesktopSessionStatus Status);
