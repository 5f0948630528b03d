using System;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Session aggregator for the nine progressively arriving transfer entries. It returns the latest
/// settled entry for every source that is still Loading. Any other unsettled state clears the remembered entry.
/// </summary>
internal sealed class TransferSourceSettledMemory
{
    /// <summary>
    /// Slot order matches the nine properties in the order Apply reads them and rebuilds the
    /// result; reordering either side swaps sources.
    /// </summary>
    private readonly TransferSourceRefreshState?[] _settled = new TransferSourceRefreshState?[9];
    private TransferOperationContextKey? _context;

    /// <summary>Clears the context and settled history.</summary>
    public void Reset()
    {
        _context = null;
        Array.Clear(_settled);
    }

    /// <summary>Returns <paramref name="current"/>, joined to any prior settled sentinel only for Loading properties.</summary>
    public TransferRefreshSources Apply(
        TransferOperationContextKey context,
        TransferRefreshSources current)
    {
        // Record struct equality compares every component, so a change of relay, account, device
        // or generation drops all remembered entries before this call uses them.
        if (_context != context)
        {
            Reset();
            _context = context;
        }

        var values = new[]
        {
            current.Manual, current.Clipboard, current.ShareLinks, current.ContactSent,
            current.ContactIncoming, current.ContactOffers, current.OwnBatches, current.ContactBatches,
            current.BatchRecovery,
        };
        for (var i = 0; i < values.Length; i++)
        {
            // Only Ready is remembered. Loading with a remembered entry shows that entry instead;
            // Loading with none, or any other state, clears the slot, so a later Loading stays
            // Loading until Ready returns.
            if (values[i] == TransferSourceRefreshState.Ready)
            {
                _settled[i] = values[i];
            }
            else if (values[i] == TransferSourceRefreshState.Loading && _settled[i] is { } settled)
            {
                values[i] = settled;
            }
            else
            {
                _settled[i] = null;
            }
        }

        return new TransferRefreshSources(
            values[0],
            values[1],
            values[2],
            values[3],
            values[4],
            values[5],
            values[6],
            values[7],
            values[8]);
    }

    /// <summary>Proven operation context. Every identity component must match before memory survives.</summary>
    internal readonly record struct TransferOperationContextKey(
        string Relay,
        string Account,
        string Device,
        long Generation);
}
