namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// What the setup panel's "Set up" step came to, as the panel words it: ready, ready while this
/// device cannot yet be reached through the relay (it opens other devices' desktops, but none can
/// open its own until it is connected to a server), or why it failed.
/// </summary>
internal enum RemoteDesktopSetupReason
{
    /// <summary>The backend secret is stored and verified, and this device serves sessions over the relay.</summary>
    Ready,

    /// <summary>The backend secret is stored and verified, but no server or relay session lets this device be reached.</summary>
    ReadyDownloadsOnly,

    /// <summary>No signed-in account and device to scope the secret to.</summary>
    SignedOut,

    /// <summary>The port is not a number from 1 to 65535, or the password is empty.</summary>
    InvalidInput,

    /// <summary>No protected store could take (or clear) the secret.</summary>
    ProtectedStoreUnavailable,

    /// <summary>The local backend was unreachable, refused the secret or offered no supported authentication.</summary>
    BackendFailed,

    /// <summary>The configuration file could not be saved.</summary>
    ConfigurationWriteFailed,
}
