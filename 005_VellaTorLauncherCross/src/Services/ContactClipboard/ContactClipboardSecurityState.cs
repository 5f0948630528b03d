namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// FirstUse is the zero default.
/// </summary>
internal enum ContactClipboardSecurityState
{
    FirstUse,
    Tofu,
    Verified,
    Changed,
    RekeyRequired,
    AuthenticationRequired,
    Unavailable,
    PeerNotProvisioned,
    TemporarilyUnavailable,
    TrustBindingRejected,
    LocalAccepted,
    Mutual,
    Upgraded,
}
