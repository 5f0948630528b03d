namespace VellaTor.Server;

/// <summary>Current-user proof requested before an email device is bound.</summary>
internal sealed record EmailDeviceBindingProof(
    string DeviceId,
    string TargetUserId,
    string AccessTokenHash,
    TimeSpan RotationGrace,
    Func<string, bool>? KeyPossession = null,
    bool KeyProofPresented = false,
    string? ContactRelayDomain = null);

/// <summary>Bind/rotate/revoke decision; denials expose only a safe client code.</summary>
internal sealed record EmailDeviceBindingDecision(
    bool Allowed,
    string OwnerUserId,
    string? RefusalCode = null,
    bool LiveRowUnproven = false,
    bool ProvenByKey = false,
    bool ProvenByBearer = false,
    bool CustodySuspended = false,
    string? ProvenKey = null,
    string? UnprovenReason = null,
    string? StoredKey = null,
    bool ProvenBySelfLift = false)
{
    /// <summary>True when the live row is unproven, or when a binding proven only by
    /// bearer targets a device whose custody is suspended.</summary>
    public bool RequiresFreshSession => LiveRowUnproven || (ProvenByBearer && !ProvenByKey && CustodySuspended);
}

/// <summary>No distinct client message: one refusal prevents device enumeration.</summary>
internal sealed class EmailDeviceBindingDeniedException(
    EmailDeviceBindingDecision? decision = null) :
    Exception("Email device binding requires its current owner's session.")
{
    /// <summary>
    /// Decision is null when none was passed. The message is the same fixed text whatever the
    /// decision holds, so refusal details such as RefusalCode or UnprovenReason travel only on this
    /// property, never in the message.
    /// </summary>
    public EmailDeviceBindingDecision? Decision { get; } = decision;
}
