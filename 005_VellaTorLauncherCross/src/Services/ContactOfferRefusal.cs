namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// An inbound offer's accept eligibility: with a refusal the offer cannot be accepted, the warning
/// describes why, and a changed contact key is the one refusal the user can resolve by reviewing
/// the contact's security.
/// </summary>
internal readonly record struct ContactOfferRefusal(bool CanAccept, string Warning, bool IsKeyChange)
{
    /// <summary>The line the offer row shows under its title.</summary>
    public string StatusText => Warning;

    /// <summary>A key change is resolved through the contact's security review.</summary>
    public bool SecurityReviewAvailable => IsKeyChange;
}
