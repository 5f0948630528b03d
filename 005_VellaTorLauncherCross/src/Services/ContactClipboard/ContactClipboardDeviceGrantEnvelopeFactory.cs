using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Seals a device grant against the relay's directory as this launcher reads it
/// (<see cref="ContactClipboardKeySetDto"/>); the sealing itself is <see cref="ContactClipboardDeviceGrant.Seal(ContactClipboardDeviceGrantAuthorization, ContactClipboardKeySet, DeviceKeyPair)"/>.
/// </summary>
internal static class ContactClipboardDeviceGrantEnvelopeFactory
{
    extension(ContactClipboardDeviceGrantEnvelope)
    {
        /// <summary>
        /// Seals <paramref name="keySet"/> to the joining device of <paramref name="transcript"/> at the
        /// directory's grant epoch. The caller has compared the user's code with the transcript's code;
        /// the authorization records that comparison. The directory must serve exactly this key set.
        /// </summary>
        public static ContactClipboardDeviceGrantEnvelope Create(
            ContactClipboardDeviceGrantTranscript transcript,
            ContactClipboardKeySetDto directory,
            DeviceKeyPair grantingDevice,
            ContactClipboardKeySet keySet)
        {
            ArgumentNullException.ThrowIfNull(transcript);
            ArgumentNullException.ThrowIfNull(directory);
            ArgumentNullException.ThrowIfNull(keySet);
            if (directory.GrantEpoch < 1)
                throw new ArgumentOutOfRangeException(nameof(directory), "The directory has no grant epoch yet.");
            if (!directory.ToPublicKeySet().Hash().AsSpan().SequenceEqual(keySet.ExportPublic().Hash()))
                throw new System.Security.Cryptography.CryptographicException(
                    "The directory does not serve the key set being granted.");
            var authorization = ContactClipboardDeviceGrantAuthorization.ConfirmComparedCode(
                transcript, (ulong)directory.GrantEpoch, transcript.SecurityCode());
            return ContactClipboardDeviceGrant.Seal(authorization, keySet, grantingDevice);
        }
    }
}
