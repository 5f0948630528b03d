namespace VellaTor.Core.Operations;

/// <summary>
/// Kinds of change a sync operation can represent against a shared folder's file table.
/// Wire values are stable: they are persisted on relay operations and mirrored in the
/// OpenAPI schemas, so do not reorder, renumber, or rename existing members.
///
/// CreateFolder is deliberately absent. Introducing folders is a membership change, not a
/// file-table change: it rides in explicit <c>folders</c> entries on invite, accept,
/// replacement publish, and roster responses (see TB-GV4.2) and never reaches this classifier.
/// </summary>
public enum SyncOperationType
{
    /// <summary>A file or folder appeared at a sync-root-relative path.</summary>
    Upsert = 1,
    /// <summary>A file or folder was deleted or moved out of the sync root.</summary>
    Delete = 2,
    /// <summary>
    /// A resolved local same-file move. Exchanges never emit this: GV1.6 adds it to the
    /// wire vocabulary, keeps it inert in durable exchange ingest until GV3.3's rename
    /// semantics, and teaches older applications to ignore it. The BN2.0 watcher is the
    /// first bounded producer.
    /// </summary>
    Rename = 3,
}
