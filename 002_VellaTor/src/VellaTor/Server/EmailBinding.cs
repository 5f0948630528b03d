using System.Security.Claims;
using VellaTor.Core;

namespace VellaTor.Server;

/// <summary>
/// Pure authority proof inputs for issuing or reporting a device's BIP39
/// email address.  The caller tests key possession only for the key retained
/// by that authenticated session.
/// </summary>
internal sealed record EmailDeviceBindingProof(string DeviceId, string TargetUserId, string? AccessTokenHash, TimeSpan RotationGrace, Func<string, bool>? KeyPossession = null, bool KeyProofPresented = false, string? ContactRelayDomain = null);

/// <summary>
/// The durable owner/address decision, not merely a claim extracted from a
/// bearer that happens to still validate.
/// </summary>
internal sealed record EmailDeviceBindingDecision(bool Allowed, string OwnerUserId, string? RefusalCode = null, bool LiveRowUnproven = false, bool ProvenByKey = false, bool ProvenByBearer = false, bool CustodySuspended = false, string? ProvenKey = null, string? UnprovenReason = null, string? StoredKey = null)
{
    /// <summary>
    /// A version-3 bearer can recover ownership from its signed claims after
    /// expiry; that is authentication continuity, not possession of the
    /// encrypted kind-2 claim key. While a legacy key is explicitly
    /// suspended, a normal bearer must not merely prove continued ownership of
    /// the address for which the account user ID still substitutes.  Require a
    /// fresh login/recovery, which is the state that can prove the selector
    /// and reinstate a token-bound key without inventing one from a possibly
    /// poisoned address.
    /// </summary>
    public bool RequiresFreshSession => LiveRowUnproven || (ProvenByBearer && !ProvenByKey && CustodySuspended);
}

/// <summary>The refusal message carries no caller identifier.</summary>
internal sealed class EmailDeviceBindingDeniedException(EmailDeviceBindingDecision? decision = null) : Exception("Email device binding requires its current owner's session.")
{
    /// <summary>
    /// Carries the refusing decision, or null when none was supplied, so the handler can read the
    /// refusal code and whether a fresh login is required without that detail entering the
    /// exception message. The message stays the same for every refusal and names no device, user or
    /// address. Being get-only and set from the constructor, the decision cannot be swapped after
    /// the exception is thrown.
    /// </summary>
    public EmailDeviceBindingDecision? Decision { get; } = decision;
}
