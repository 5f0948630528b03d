using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher's process-wide in-memory queue of transfers waiting for their turn, behind the one
/// shared Transfers screen. It belongs to the signed-in account: an account change forgets it, so
/// the next account's refresh alone rebuilds what is queued.
/// </summary>
internal sealed class TransferQueue
{
    private readonly object _gate = new();
    private readonly List<TransferViewModel> _waiting = new();
    // Bumped by every account change, so work queued before it can tell it is stale.
    private long _accountEpoch;

    /// <summary>Forgets every queued transfer of the retiring account.</summary>
    public void ResetForAccountChange()
    {
        lock (_gate)
        {
            _waiting.Clear();
            _accountEpoch++;
        }
    }
}
