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
}
