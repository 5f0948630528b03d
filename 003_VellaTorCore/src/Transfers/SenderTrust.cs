namespace VellaTor.Core.Transfers;

/// <summary>How far a sender's or recipient's key may be trusted when it is not pinned yet.</summary>
public enum SenderTrust
{
    /// <summary>Only a key this device already pinned is accepted (the default).</summary>
    PinnedOnly = 0,

    /// <summary>An unpinned key may be shown for review but is not pinned.</summary>
    FirstUsePreview = 1,

    /// <summary>An unpinned key is accepted and pinned on this first use.</summary>
    FirstUsePin = 2,

    /// <summary>A fresh contact batch admission: the chosen recipient's key is pinned on first use.</summary>
    Eligible = FirstUsePin,

    /// <summary>A resumed batch offer: an unpinned key may be reviewed, not pinned.</summary>
    Offer = FirstUsePreview,

    /// <summary>An admitted batch binding: only the key pinned at admission is accepted.</summary>
    AdminAdmitted = PinnedOnly,
}
