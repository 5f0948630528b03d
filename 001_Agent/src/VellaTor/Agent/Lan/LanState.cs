using VellaTor.Core.Sync;

namespace VellaTor.Agent.Lan;

/// <summary>
/// Static runtime state for the LAN transfer subsystem.
/// Accessed from multiple threads (change polling, UDP listener, timers).
/// </summary>
internal static class LanState
{
    public static volatile bool Enabled;
    public static volatile LanTransferClient? TransferClient;
    public static volatile string? DeviceId;

    /// <summary>
    /// Notifies all known LAN peers about a locally-written file, fire and forget.
    /// Does nothing if LAN transfer is disabled or TransferClient is not set.
    /// </summary>
    public static void NotifyPeersFireAndForget(string relativePath, string contentHash, long size)
    {
        // Fields are copied to locals once so the check and the call use the same values even if
        // another thread changes them.
        var client = TransferClient;
        var deviceId = DeviceId;
        if (!Enabled || client is null || deviceId is null)
            return;

        // The task is not awaited; exceptions are caught and logged so none go unobserved, and
        // CancellationToken.None means shutdown does not stop it.
        _ = Task.Run(async () =>
        {
            try
            {
                await client.NotifyPeersAsync(relativePath, contentHash, size, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[sync][LAN] Notify peers failed: {LogValue.Escape(ex.Message)}");
            }
        });
    }
}
