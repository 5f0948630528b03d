using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The send panel's and toasts' wording for a sent file's delivery state.</summary>
internal static class ManualSendDeliveryMessage
{
    /// <summary>The contact declined the offered file.</summary>
    internal static string Declined(string fileName, string? contactName) =>
        Compose(Loc.T("Transfers_Outcome_Declined"), fileName, contactName);

    /// <summary>The file expired on the relay before the recipient fetched it.</summary>
    internal static string Expired(string fileName, string? recipientName) =>
        Compose(Loc.T("Transfers_Outcome_Expired"), fileName, recipientName);

    /// <summary>The offer was withdrawn before the contact took it.</summary>
    internal static string Withdrawn(string fileName, string? contactName) =>
        Compose(Loc.T("Transfers_Outcome_Withdrawn"), fileName, contactName);

    /// <summary>The file is offered to a contact and waits for them to accept it.</summary>
    internal static string OfferedToContact(string fileName, string? contactName) =>
        Compose(Loc.T("Send_BatchWaitingAccept"), fileName, contactName);

    /// <summary>
    /// The file waits for one of this account's devices: offline when the device is, unable to take
    /// the file while its key store is blocked, else waiting, with the device's own status when it
    /// has one.
    /// </summary>
    internal static string Waiting(
        string fileName,
        string? deviceName,
        bool isOnline,
        string? statusText,
        string? statusLabel,
        bool keyStoreBlocked)
    {
        var state = keyStoreBlocked
            ? Loc.T("Send_DeviceKeysBlocked")
            : isOnline ? Loc.T("Send_BatchWaitingDevice") : Loc.T("Main_Offline");
        var message = Compose(state, fileName, deviceName);
        var detail = !string.IsNullOrWhiteSpace(statusLabel) ? statusLabel!.Trim()
            : !string.IsNullOrWhiteSpace(statusText) ? statusText!.Trim() : null;
        return detail is null || keyStoreBlocked || !isOnline ? message : message + " (" + detail + ")";
    }

    private static string Compose(string state, string fileName, string? who) =>
        string.IsNullOrWhiteSpace(who)
            ? $"{state}: {fileName}"
            : $"{state}: {fileName} - {who.Trim()}";
}
