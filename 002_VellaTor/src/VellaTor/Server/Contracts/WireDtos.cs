/*
 * Declares request records for consuming an invite and publishing clipboard content; the invite
 * record can report whether its four joining-device fields are all filled or only some are.
 */
namespace VellaTor.Server.Contracts;

internal sealed record ConsumeInviteRequest(
    string InviteId,
    string InviteSecret,
    string JoiningDeviceId,
    string JoiningDeviceName,
    string JoiningPlatform,
    string JoiningPublicKey,
    string? JoiningUserId = null,
    string? Code = null,
    string? JoiningE2ePublicKey = null,
    string? ExpectScope = null,
    bool? IsServerAgent = null)
{
    /// <summary>
    /// True only when all four fields hold non-whitespace text; blank or whitespace-only values
    /// count as missing.
    /// </summary>
    public bool HasJoiningDeviceFields()
        => !string.IsNullOrWhiteSpace(JoiningDeviceId) &&
           !string.IsNullOrWhiteSpace(JoiningDeviceName) &&
           !string.IsNullOrWhiteSpace(JoiningPlatform) &&
           !string.IsNullOrWhiteSpace(JoiningPublicKey);

    /// <summary>
    /// Example: a device id alone gives true; all four blank or all four filled gives false.
    /// </summary>
    public bool HasPartialJoiningDeviceFields()
        => !HasJoiningDeviceFields() &&
           (!string.IsNullOrWhiteSpace(JoiningDeviceId) ||
            !string.IsNullOrWhiteSpace(JoiningDeviceName) ||
            !string.IsNullOrWhiteSpace(JoiningPlatform) ||
            !string.IsNullOrWhiteSpace(JoiningPublicKey));
}

/// <summary>
/// Fields after PayloadBase64 are optional and default to null.
/// </summary>
internal sealed record ClipboardPublishRequest(
    string Text,
    string OriginPlatform,
    string OriginDeviceId,
    string ContentType,
    string PayloadBase64,
    bool? Encrypted = null,
    string? ClientEventId = null,
    int? KeyVersion = null,
    IReadOnlyList<string>? RecipientDeviceIds = null,
    bool? SaveToHistory = null,
    string? NoteCiphertext = null,
    string? Note = null,
    string? NoteText = null,
    string? Comment = null);
