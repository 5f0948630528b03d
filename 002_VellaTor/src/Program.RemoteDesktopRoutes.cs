internal partial class Program
{
    /// <summary>
    /// The managed Remote Desktop relay's routes (Program.EndpointHandlers's EndpointHandlers over
    /// RemoteDesktopSessionBroker), under /remote-desktop like the frames path
    /// RemoteDesktopChunkedHttpTransport names and laid out like the tunnel's: a target device holds
    /// /remote-desktop/control open, a viewer reads /remote-desktop/target?target={deviceId} before
    /// it mints an offer and opens the session with /remote-desktop/open?target={deviceId}, and the
    /// target dials back on /remote-desktop/data?session={sessionId} (the session query name
    /// RemoteDesktopProtocol.SessionQueryParameter holds).
    /// </summary>
    static void MapRemoteDesktopRoutes(WebApplication app)
    {
        var remoteDesktop = new EndpointHandlers();
        app.MapGet("/remote-desktop/target", remoteDesktop.GetRemoteDesktopInfoAsync);
        app.MapGet("/remote-desktop/control", remoteDesktop.HandleRemoteDesktopControlAsync);
        app.MapGet("/remote-desktop/open", remoteDesktop.HandleRemoteDesktopOpenAsync);
        app.MapGet("/remote-desktop/data", remoteDesktop.HandleRemoteDesktopDataAsync);
    }
}
