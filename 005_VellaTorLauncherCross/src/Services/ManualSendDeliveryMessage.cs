using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The status line after a manual send was accepted by the relay: what is known about delivery
/// now, from the offer state first and the receiver's presence second.
/// </summary>
internal static class ManualSendDeliveryMessage
{
    /// <summary>A file offered to a contact waits for the contact to accept it.</summary>
    internal static string OfferedToContact(string fileName, string? contactName)
    {
        var line = fileName + ": " + Loc.T("Send_BatchWaitingAccept");
        return string.IsNullOrWhiteSpace(contactName) ? line : line + " (" + contactName.Trim() + ")";
    }

    /// <summary>
    /// A file sent to one of the user's own devices waits on the relay for that device: an offline
    /// device or one whose key store is locked says so; an online device shows its presence text.
    /// </summary>
    internal static string Waiting(
        string fileName,
        string? deviceName,
        bool isOnline,
        string? statusText,
        string? statusLabel,
        bool keyStoreBlocked)
    {
        var line = fileName + ": " + Loc.T("Send_BatchWaitingDevice");
        if (!string.IsNullOrWhiteSpace(deviceName))
            line += " (" + deviceName.Trim() + ")";
        if (keyStoreBlocked)
            return line + " — " + Loc.T("Send_ClipboardKeyStoreUnavailable");
        if (!isOnline)
            return line + " — " + Loc.T("Main_Offline");
        var presence = string.IsNullOrWhiteSpace(statusText) ? statusLabel : statusText;
        return string.IsNullOrWhiteSpace(presence) ? line : line + " — " + presence.Trim();
    }
}
