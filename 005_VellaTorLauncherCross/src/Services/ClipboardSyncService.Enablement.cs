namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>Whether automatic clipboard sync runs: the tick timer and the long-poll wake.</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>Raised after <see cref="Enable"/> or <see cref="Disable"/> changed <see cref="IsEnabled"/>.</summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Starts automatic sync. The generation bump under the consent lock fences off any run of an
    /// earlier enable; the post-enable baseline is armed so the clipboard content that is already
    /// there when sync turns on is recorded, not published.
    /// </summary>
    public void Enable()
    {
        lock (_automaticConsentGate)
        {
            if (IsEnabled)
                return;
            Interlocked.Increment(ref _automaticRunGeneration);
            IsEnabled = true;
            ArmPostEnableBaseline();
            // The first tick is due at once rather than one interval after enabling.
            _nextClipboardTickDueUtc = DateTime.MinValue;
            AppNapGuard.SetHeld(true);
        }
        _timer.Start();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops automatic sync: runs in flight see themselves stale, pending local work is dropped and
    /// the long-poll wake is cancelled. The HTTP clients stay, so a later <see cref="Enable"/> reuses
    /// them.
    /// </summary>
    public void Disable()
    {
        lock (_automaticConsentGate)
        {
            if (!IsEnabled)
                return;
            Interlocked.Increment(ref _automaticRunGeneration);
            IsEnabled = false;
            _readyMaintenanceCancellation?.Cancel();
            _pendingLocalPublish = null;
            _senderNotReadySince = null;
            _baselineLocalClipboardOnNextRead = false;
            _baselineArmedRevision = null;
            _postEnableBaseline = null;
            Interlocked.Increment(ref _postEnableArmingEpoch);
            AppNapGuard.SetHeld(false);
        }
        _timer.Stop();
        CancelLongPollWake();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
