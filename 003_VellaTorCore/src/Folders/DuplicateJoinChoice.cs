namespace VellaTor.Core.Folders;

/// <summary>
/// The user's choice when joining a shared folder would otherwise create a second
/// logical path pointing to the same folder id on this device.
/// </summary>
public enum DuplicateJoinChoice
{
    /// <summary>Join using the suggested alternate local location.</summary>
    UseSuggestedLocation,
    /// <summary>Join using a location the user picks themselves.</summary>
    ChooseDifferentLocation,
    /// <summary>Abort the join without changing anything.</summary>
    CancelJoin,

    // The launcher's names for the same choices (its Keep both button joins at the suggested
    // sibling location).
    KeepBothAtSuggestedSibling = UseSuggestedLocation,
    OverwriteThisSession = UseSuggestedLocation,
    ChoseDifferentLocation = ChooseDifferentLocation,
    Cancel = CancelJoin,
}
