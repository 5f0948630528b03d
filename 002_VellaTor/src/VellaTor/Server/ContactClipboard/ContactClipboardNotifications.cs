/*
 * Builds a high-priority, data-only push message for a clipboard offer and sends it to each device
 * that the lookup delegate returns for the offer's recipient. After the argument checks, failures
 * are passed to the optional reportFailure callback instead of being thrown. Per-device failures
 * carry the device and offer ids, and lookup failures carry a "fan-out" tag.
 */
using VellaTor.Core.Push;

namespace VellaTor.Server.ContactClipboard;

internal static class ContactClipboardNotifications
{
    internal const string EventType = "contact_clipboard_offer";

    /// <summary>
    /// Notification is null and ContentAvailable is true, so the title and body exist only as Data
    /// entries; event_id is the offer GUID in "D" form (hyphenated, no braces).
    /// </summary>
    internal static PushMessage CreateOfferMessage(Guid offerId) => new(
        Priority: PushPriority.High,
        Notification: null,
        Data: new Dictionary<string, string>
        {
            ["event_type"] = EventType,
            ["event_id"] = offerId.ToString("D"),
            ["title"] = "New clipboard item in VellaTor",
            ["body"] = "Open VellaTor to review it"
        },
        ContentAvailable: true);

    internal static async Task NotifyOfferCreatedAsync(
        string metadataDbPath,
        ContactClipboardOfferRecord offer,
        IPushSender pushSender,
        Func<string, string, string, Task<IReadOnlyList<string>>> getDevicesWithPushTokens,
        Action<Exception, string>? reportFailure = null)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(pushSender);
        ArgumentNullException.ThrowIfNull(getDevicesWithPushTokens);

        try
        {
            // The third lookup argument is passed as an empty string.
            var tokenedDevices = await getDevicesWithPushTokens(
                metadataDbPath,
                offer.RecipientUserId,
                string.Empty);
            // One message instance is built once and sent to every device.
            var message = CreateOfferMessage(offer.OfferId);
            foreach (var deviceId in tokenedDevices)
            {
                // Blank or whitespace device ids are skipped without reporting.
                if (string.IsNullOrWhiteSpace(deviceId))
                    continue;
                // The inner try lets one failing device be reported without stopping delivery to
                // the remaining devices.
                try
                {
                    await pushSender.SendAsync(deviceId, message);
                }
                catch (Exception deviceException)
                {
                    reportFailure?.Invoke(
                        deviceException,
                        $"device={deviceId} offer={offer.OfferId:D}");
                }
            }

            return;
        }
        catch (Exception ex)
        {
            // Reached when the token lookup fails; the exception is reported and swallowed, so the
            // caller sees a completed task.
            reportFailure?.Invoke(ex, $"fan-out offer={offer.OfferId:D}");
        }
    }
}
