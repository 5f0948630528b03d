namespace VellaTor.Launcher.Cross.State;

public enum DevicesScreenState
{
    /// <summary>
    /// Loading is the default value, shown before any device list has arrived.
    /// </summary>
    Loading,
    Populated,
    Empty,
    Error,
    NotSignedIn,
    Revoked,
}
