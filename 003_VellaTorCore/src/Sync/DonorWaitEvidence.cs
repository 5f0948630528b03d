namespace VellaTor.Core.Sync;

/// <summary>
/// What a subscribed richer device last proved while an initial sync peer is missing.
/// Only <see cref="CheckedSourcesMissing"/> is native proof that the richer device checked
/// its enum-backed local/trusted comparison source kinds and found no candidate. Older clients, backlog, tombstones,
/// storage problems, and ordinary offline states remain <see cref="Unknown"/>.
/// </summary>
public enum DonorWaitEvidence
{
    /// <summary>
    /// Unknown is 0, so an evidence field that was never set can never claim CheckedSourcesMissing.
    /// </summary>
    Unknown,
    TemporaryUnavailable,
    AccessRequired,
    CheckedSourcesMissing,

    /// <summary>The launcher's name: the wait ran out with every source checked and none found.</summary>
    Expired = CheckedSourcesMissing,

    /// <summary>A donor answered but gave only part of what the wait needs (the launcher's attention rule reads it).</summary>
    PartialResponse = 4,

    /// <summary>The projector's name: no other source holds the files, so this copy is the only one.</summary>
    OnlyCopy = CheckedSourcesMissing,

    /// <summary>The row classifier's name: the richer device verified that no candidate exists.</summary>
    Verified = CheckedSourcesMissing,
}
