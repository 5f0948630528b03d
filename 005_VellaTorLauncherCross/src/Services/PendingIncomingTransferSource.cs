/*
 * Holds the latest pending incoming transfer list with the context that captured it. Reads and
 * removals act only when the caller's current context matches that owner, and otherwise return an
 * empty list or do nothing.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class PendingIncomingTransferSource
{
    private ManualTransferDto[] _items = [];
    private TransferOperationContext? _owner;

    internal bool TryReplace(
        TransferOperationContext captured,
        TransferOperationContext current,
        IEnumerable<ManualTransferDto> items)
    {
        // A stale capture is refused and leaves the previous list and owner in place.
        if (!captured.Matches(current))
        {
            return false;
        }
        _owner = captured;
        // For duplicate IDs the first item is kept, compared ordinally.
        _items = items.DistinctBy(item => item.Id, StringComparer.Ordinal).ToArray();
        return true;
    }

    internal IReadOnlyList<ManualTransferDto> ItemsFor(TransferOperationContext current)
    {
        return _owner is { } owner && owner.Matches(current) ? _items : [];
    }

    internal void Remove(TransferOperationContext current, IEnumerable<string> ids)
    {
        if (_owner is not { } owner || !owner.Matches(current))
        {
            return;
        }
        var removed = ids.ToHashSet(StringComparer.Ordinal);
        _items = _items.Where(item => !removed.Contains(item.Id)).ToArray();
    }
}
