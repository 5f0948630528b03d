using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Makes this device ready for encrypted clipboard exchange before a caller relies on it (a
    /// device's own clipboard switch turned on). With <paramref name="allowRegisterIfMissing"/> the
    /// pass runs now, past the preparation throttle, so a device key that is not published yet is
    /// published (the maintenance step the preparation runs) before the relay is asked again;
    /// without it a pass throttled a moment ago is not repeated. True once the relay lists this
    /// device as ready; false for any failure, never an exception.
    /// </summary>
    public Task<bool> PrepareE2eReadinessAsync(bool allowRegisterIfMissing = false)
    {
        var generation = Interlocked.Read(ref _clipboardSessionGeneration);
        return PrepareClipboardE2eReadinessAsync(
            generation,
            () => generation == Interlocked.Read(ref _clipboardSessionGeneration),
            allowRegisterIfMissing);
    }

    /// <summary>
    /// Sends one clipboard snapshot to a single device of the account (the send panel's
    /// "send clipboard to a device"); answers once that device applied it, or with the failure.
    /// </summary>
    internal Task<TargetedClipboardPublishResult> PublishSnapshotToDeviceAsync(
        ClipboardBundle bundle,
        string targetDeviceId,
        string clientEventId,
        CancellationToken cancellationToken)
        => PublishTargetedAsync(bundle, targetDeviceId, clientEventId, cancellationToken);
}
