namespace VellaTor.Core.Transfers;

/// <summary>Outcome of validating a transfer note.</summary>
public enum TransferNoteStatus
{
    /// <summary>No note, or only whitespace.</summary>
    Absent,
    Valid,
    TooLong,
}
