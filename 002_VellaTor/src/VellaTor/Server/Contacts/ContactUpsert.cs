namespace VellaTor.Server.Contacts;

/// <summary>
/// Written is the zero member, so default(ContactUpsertOutcome) reports a write.
/// </summary>
internal enum ContactUpsertOutcome
{
    Written,
    SkippedSelfContact,
    RefusedBlocked
}

public enum ContactBlockUndoOutcome
{
    NotFound,
    Restored,
    Expired,
    Mismatch
}
