namespace VellaTor.Launcher.Cross.ViewModels;

// A single, immutable, fully-resolved choice of "who to send the active deck to":
// EITHER a specific device OR a contact.

/// <summary>Discriminator for <see cref="ManualSendTarget"/>.</summary>
public enum ManualSendTargetKind
{
    /// <summary>No target selected.</summary>
    None,

    /// <summary>A specific device (<see cref="ManualSendTarget.Id"/> is its DeviceId).</summary>
    Device,

    /// <summary>A contact (<see cref="ManualSendTarget.Id"/> is its ContactUserId).</summary>
    Contact
}

/// <summary>
/// The resolved target of a manual send from the in-app panel: a device or a contact.
/// </summary>
public readonly record struct ManualSendTarget(
    ManualSendTargetKind Kind,
    string Id,
    string DisplayName)
{
    /// <summary>Whether this target is a real device/contact (i.e. <see cref="Kind"/> is not None).</summary>
    public bool IsSet => Kind != ManualSendTargetKind.None && !string.IsNullOrWhiteSpace(Id);

    /// <summary>True when this targets a contact.</summary>
    public bool IsContact => Kind == ManualSendTargetKind.Contact;

    /// <summary>The inbox <c>ReceiverDeviceId</c> (the DeviceId) for a Device target; empty otherwise.</summary>
    public string ReceiverDeviceId => Kind == ManualSendTargetKind.Device ? Id : string.Empty;

    /// <summary>The recipient's UserId for a Contact target; null otherwise.</summary>
    public string? RecipientUserId => Kind == ManualSendTargetKind.Contact ? Id : null;

    /// <summary>The "nothing selected" sentinel.</summary>
    public static readonly ManualSendTarget None = new(ManualSendTargetKind.None, string.Empty, string.Empty);

    /// <summary>Named factory — reads as a choice (<c>Device(id, name)</c>) at the use site.</summary>
    public static ManualSendTarget Device(string deviceId, string displayName) =>
        new(ManualSendTargetKind.Device, deviceId, displayName);

    /// <summary>Named factory — reads as a choice (<c>Contact(contactUserId, name)</c>) at the use site.</summary>
    public static ManualSendTarget Contact(string contactUserId, string displayName) =>
        new(ManualSendTargetKind.Contact, contactUserId, displayName);
}
