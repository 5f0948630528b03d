namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// A remote desktop session step ran out of time (the viewer never attached); carries the reason
/// code the session reported.
/// </summary>
internal sealed class RemoteDesktopSessionTimeoutException : TimeoutException
{
    public RemoteDesktopSessionTimeoutException(string reasonCode)
        : base("The remote desktop session timed out (" + reasonCode + ").")
    {
        ReasonCode = reasonCode;
    }

    public string ReasonCode { get; }
}
