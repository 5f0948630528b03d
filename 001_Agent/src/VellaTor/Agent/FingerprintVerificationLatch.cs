namespace VellaTor.Agent;

/// <summary>
/// Marks that the local folder may differ from its last verified fingerprint. Watcher events set it
/// before their authorization is checked, so even a held event asks for the next verification.
/// Safe to set from any watcher thread.
/// </summary>
internal sealed class FingerprintVerificationLatch
{
    private int _pending;

    /// <summary>Sets the latch, whether or not it was already set.</summary>
    internal void SetPending()
    {
        Volatile.Write(ref _pending, 1);
    }

    /// <summary>
    /// Sets the latch and tells whether this call was the one that set it (false when it was
    /// already pending).
    /// </summary>
    internal bool TryMarkPending()
    {
        return Interlocked.Exchange(ref _pending, 1) == 0;
    }
}
