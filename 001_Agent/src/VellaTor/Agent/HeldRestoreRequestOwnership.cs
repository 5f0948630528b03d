namespace VellaTor.Agent;

/// <summary>
/// Whether a held-restore request (by its group id) may still be taken on. The quarantine store
/// answers Accept, Queued or Unavailable; the admission path reads the same answers under the
/// names NotOwned and AlreadyOwned.
/// </summary>
internal enum HeldRestoreRequestOwnership
{
    /// <summary>No completion receipt or successor link holds the group: the request may be taken on.</summary>
    Accept,
    /// <summary>A completion receipt or successor link already holds the group.</summary>
    Queued,
    /// <summary>Receipt storage is unavailable, so ownership cannot be decided.</summary>
    Unavailable,
    /// <summary>The admission path's name for <see cref="Accept" />: nothing owns the request yet.</summary>
    NotOwned = Accept,
    /// <summary>The admission path's name for <see cref="Queued" />: the request is already owned.</summary>
    AlreadyOwned = Queued
}
