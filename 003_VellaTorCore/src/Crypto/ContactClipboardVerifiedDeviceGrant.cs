using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>
/// A device grant whose binding to the account's current directory was checked
/// (<see cref="ContactClipboardDeviceGrantEnvelope.ValidateAuthenticator"/>). It shows the compared
/// code and opens the grant on the joining device it was sealed to.
/// </summary>
public sealed class ContactClipboardVerifiedDeviceGrant
{
    internal ContactClipboardVerifiedDeviceGrant(ContactClipboardDeviceGrantEnvelope envelope) => Envelope = envelope;

    public ContactClipboardDeviceGrantEnvelope Envelope { get; }

    public ContactClipboardDeviceGrantTranscript Transcript => Envelope.Transcript;

    public string GrantingDeviceId => Envelope.Transcript.GrantingDeviceId;

    /// <summary>The code both devices show for this grant's transcript.</summary>
    public string SecurityCode() => Envelope.Transcript.SecurityCode();

    /// <summary>
    /// Opens the grant as <paramref name="joiningDevice"/>: the device id and key the relay claims for
    /// the new device must be the transcript's joining device, and the local device key must be that
    /// key. Returns the granted key set (the caller disposes it); throws
    /// <see cref="CryptographicException"/> when anything does not match or the grant does not open.
    /// </summary>
    public ContactClipboardKeySet ValidateClaimedNewDevice(
        string claimedDeviceId,
        string claimedPublicKeyBase64,
        DeviceKeyPair joiningDevice)
    {
        ArgumentNullException.ThrowIfNull(joiningDevice);
        var transcript = Envelope.Transcript;
        if (!string.Equals(claimedDeviceId, transcript.JoiningDeviceId, StringComparison.Ordinal) ||
            !Convert.FromBase64String(claimedPublicKeyBase64 ?? string.Empty).AsSpan()
                .SequenceEqual(transcript.JoiningDevicePublicSpki))
            throw new CryptographicException("The claimed new device is not the grant's joining device.");
        var authorization = ContactClipboardDeviceGrantAuthorization.ConfirmComparedCode(
            transcript, Envelope.GrantEpoch, transcript.SecurityCode());
        return ContactClipboardDeviceGrant.OpenCarried(Envelope, joiningDevice, authorization);
    }
}
