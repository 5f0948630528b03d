namespace VellaTor.Server.Contacts;

/// <summary>Whether an idempotent contact upsert saw a save, a refused block, or a self-pair.</summary>
public enum ContactUpsertOutcome
{
    /// <summary>The contact was written.</summary>
    Written,
    /// <summary>The pair is blocked; nothing was written.</summary>
    RefusedBlocked,
    /// <summary>Owner equals contact; nothing was written.</summary>
    SkippedSelfContact
}

/// <summary>Why an undo did or did not release a block.</summary>
public enum ContactBlockUndoOutcome
{
    /// <summary>The block was lifted; <see cref="ContactBlockUndoResult.StatusAfter"/> holds the restored status.</summary>
    Restored,
    /// <summary>No such relationship exists.</summary>
    NotFound,
    /// <summary>The relationship changed since the undo was requested.</summary>
    Mismatch,
    /// <summary>The block was already lifted.</summary>
    AlreadyNotBlocked,
    /// <summary>The block is older than the undo window, or its previous status cannot be restored.</summary>
    Expired
}
