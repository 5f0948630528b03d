namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The session under which this window may add folders. Signing out (or losing the device's session)
/// begins a signed-out session: adds admitted under the session that ended belong to it and no longer
/// carry authority, and no add has authority until the next sign-in.
/// </summary>
internal sealed class FolderAddAuthority
{
    private readonly object _gate = new();
    private long _session;
    private bool _signedOut;

    /// <summary>Ends the current session's authority: the session number moves on and adds are refused while signed out.</summary>
    internal void BeginSignedOutSession()
    {
        lock (_gate)
        {
            _session++;
            _signedOut = true;
        }
    }
}
