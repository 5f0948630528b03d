using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The transfer limits the manual send surface checks a clipboard payload against before it is
/// built or offered.
/// </summary>
public static class TransferController
{
    /// <summary>
    /// The largest file a manual send may carry: the relay's upload cap less the multipart
    /// overhead, as learned from the relay (RelayTransferLimits), so the pre-check and the relay agree.
    /// </summary>
    public static long MaxSendBytes => RelayTransferLimits.EffectiveMaxUploadBytes;
}
