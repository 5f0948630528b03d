namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Whether the launched viewer connected to the loopback gateway; a failure carries the reason
/// code the session reports.
/// </summary>
internal sealed record RemoteDesktopViewerAttachResult(bool Attached, string ReasonCode)
{
    public static RemoteDesktopViewerAttachResult Success { get; } = new(true, "ok");

    public static RemoteDesktopViewerAttachResult Failed(string reasonCode) => new(false, reasonCode);
}
