namespace VellaTor.Launcher.Cross;

/// <summary>
/// Thrown by a single-collection file send when the collection's note eligibility was turned off
/// after the send was queued (the manual send view no longer accepts the note). It is not
/// transient: waiters and durable rescans must not retry on it.
/// </summary>
public sealed class SingleCollectionNoteUnsupportedException : InvalidOperationException
{
    public SingleCollectionNoteUnsupportedException()
        : base("The collection no longer supports a note on this file send.")
    {
    }
}
