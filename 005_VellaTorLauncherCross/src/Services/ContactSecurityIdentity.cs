namespace VellaTor.Launcher.Cross.Services;

/// <summary>The locally-held account's own key identity for a contact-key ceremony ‚Äî both ids
/// together gate the ceremony (a half identity cannot verify).</summary>
internal readonly record struct ContactSecurityIdentity(string? AccountId, string? LocalAccountId)
{
    /// <summary>
    /// An empty string still counts as present; only null blocks verification.
    /// </summary>
    internal bool CanVerify => AccountId is not null && LocalAccountId is not null;
}
