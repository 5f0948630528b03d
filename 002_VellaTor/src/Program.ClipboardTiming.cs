using System.Globalization;

internal partial class Program
{
    /// <summary>
    /// How long an addressed clipboard event stays deliverable to its recipients: five minutes,
    /// the window after which the launcher shows an unconfirmed addressed send as history
    /// (TransferActivityProjection.AddressedClipboardHistoryWindow).
    /// </summary>
    internal static int AddressedClipboardDeliveryWindowSecondsValue() => (int)TimeSpan.FromMinutes(5).TotalSeconds;

    /// <summary>
    /// Seconds by which stored clipboard creation times are shifted when reported back: the QA
    /// clipboard clock offset (VELLATOR_QA_CLIPBOARD_CLOCK_OFFSET_MS, at most 31 days, as the
    /// launcher reads it), so an isolated QA run sees creation times on its shifted clock.
    /// 0 when the variable is unset or invalid.
    /// </summary>
    internal static double ClipboardCreatedAtOffsetSeconds()
    {
        const long MaxOffsetMs = 31L * 24 * 60 * 60 * 1000;
        return long.TryParse(
                   Environment.GetEnvironmentVariable("VELLATOR_QA_CLIPBOARD_CLOCK_OFFSET_MS"),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var offsetMs)
               && offsetMs <= MaxOffsetMs
            ? offsetMs / 1000d
            : 0d;
    }
}
