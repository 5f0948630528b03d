/*
 * Remembers which batch IDs were already reported under one TransferOperationContext, so each
 * batch reports once until dropped. Every call first runs SetOwner, which empties the set when no
 * owner is held yet or the context no longer matches.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class BatchLocalCopyChangeEpisodes
{
    private readonly HashSet<string> _batches = new(StringComparer.Ordinal);
    private TransferOperationContext? _owner;

    internal bool ShouldReport(TransferOperationContext context, string batchId)
    {
        SetOwner(context);
        // HashSet.Add returns false for an ID already present, so a repeat ShouldReport returns
        // false until Clear or Retain removes that ID.
        return _batches.Add(batchId);
    }

    internal void Clear(TransferOperationContext context, string batchId)
    {
        SetOwner(context);
        _batches.Remove(batchId);
    }

    internal void Retain(TransferOperationContext context, IEnumerable<string> activeBatchIds)
    {
        SetOwner(context);
        _batches.IntersectWith(activeBatchIds);
    }

    private void SetOwner(TransferOperationContext context)
    {
        if (_owner is not { } owner || !owner.Matches(context))
        {
            // Identity rotation is not behaviourally equivalent to undoing a
            // folder move once; the old owner's episodes are discarded pre-I/O.
            _batches.Clear();
            _owner = context;
        }
    }
}
