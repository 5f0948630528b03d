namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Platform protected storage for the Remote Desktop backend secret, one slot per
/// <see cref="RemoteDesktopCredentialScope"/>.
/// </summary>
internal interface IRemoteDesktopCredentialStore
{
    RemoteDesktopCredentialProtection Protection { get; }

    /// <summary>
    /// Any store other than the unavailable one protects the secret.
    /// </summary>
    bool IsProtected => Protection != RemoteDesktopCredentialProtection.Unavailable;

    RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope);

    /// <summary>The stored secret, or null when it is missing or cannot be read.</summary>
    string? Read(RemoteDesktopCredentialScope scope);

    bool Write(RemoteDesktopCredentialScope scope, string credential);

    /// <summary>True when the slot is empty afterwards, including when it was already empty.</summary>
    bool Clear(RemoteDesktopCredentialScope scope);
}
