namespace VellaTor.Launcher.Cross.State;

public enum DevicesScreenState
{
    /// <summary>
    /// Loading is the default value, shown before any device list has arrived.
    /// </summary>
    Loading,
    Populated,

    /// <summary>The roster path's name for a list with devices to show.</summary>
    Content = Populated,
    Empty,
    Error,
    NotSignedIn,
    Revoked,
}
