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
    Upgraded,
    // The names the send and apply gates use for a pinned (trusted on first use) and a verified
    // contact key, the two states the security inspection gives a usable contact.
    LocalAccepted = Tofu,
    Mutual = Verified,
}
