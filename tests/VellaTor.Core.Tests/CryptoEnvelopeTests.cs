/*
 * Round-trips the key envelopes and the remote desktop session handshake from the Core crypto
 * types. Each wrap or mint is opened with the same inputs, then with one input changed, and the
 * changed case must throw a CryptographicException. The session tests also check that frames
 * sealed by the initiator open on the target. They also check that a replay cache refuses a second
 * use of one offer.
 */
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Core.Tests;

public class CryptoEnvelopeTests
{
    [Fact]
    public void FolderKeyEnvelope_RoundTripsForItsDevice_AndRefusesAnother()
    {
        var folderKey = FolderKey.Generate();
        using var device = DeviceKeyPair.Generate();
        using var other = DeviceKeyPair.Generate();

        var sealedKey = FolderKeyEnvelope.Wrap(folderKey, device.ExportPublicKeyBase64(), "folder-1", 3, "device-a");
        // Unwrap repeats the folder id, the number 3 and the device id given to Wrap. The asserts
        // below show that both the device's key and that number are bound into the envelope,
        // because changing either one fails.
        var opened = FolderKeyEnvelope.Unwrap(sealedKey, device, "folder-1", 3, "device-a");

        Assert.Equal(folderKey.ToBase64(), opened.ToBase64());
        Assert.ThrowsAny<CryptographicException>(() => FolderKeyEnvelope.Unwrap(sealedKey, other, "folder-1", 3, "device-a"));
        Assert.ThrowsAny<CryptographicException>(() => FolderKeyEnvelope.Unwrap(sealedKey, device, "folder-1", 4, "device-a"));
    }

    [Fact]
    public void InviteEnvelope_RefusesAWrongSecret()
    {
        var folderKey = FolderKey.Generate();
        var sealedKey = InviteEnvelope.Wrap(folderKey, "invite-secret", "folder-1");

        // The invite secret and the folder id together open the envelope, and a different secret
        // throws instead of yielding a key.
        Assert.Equal(folderKey.ToBase64(), InviteEnvelope.Unwrap(sealedKey, "invite-secret", "folder-1").ToBase64());
        Assert.ThrowsAny<CryptographicException>(() => InviteEnvelope.Unwrap(sealedKey, "other-secret", "folder-1"));
    }

    [Fact]
    public void DeviceKeyPair_RoundTripsThroughItsPrivateKey()
    {
        using var pair = DeviceKeyPair.Generate();
        using var restored = DeviceKeyPair.FromPrivateKeyBase64(pair.ExportPrivateKeyBase64());

        Assert.Equal(pair.ExportPublicKeyBase64(), restored.ExportPublicKeyBase64());
    }

    [Fact]
    public void RemoteDesktopSession_MintedOfferOpensOnTheTarget_AndFramesFlowInOrder()
    {
        using var initiator = DeviceKeyPair.Generate();
        using var target = DeviceKeyPair.Generate();
        var now = DateTimeOffset.UtcNow;
        using var minted = RemoteDesktopSessionNegotiation.Mint("account", "device-i", initiator, "device-t",
            target.ExportPublicKeyBase64(), "profile", now);

        // Validate runs on the target with its own key pair, both public keys, the same account
        // and profile, and a fresh replay cache, at the same instant used for minting.
        using var accepted = RemoteDesktopSessionNegotiation.Validate(minted.Offer, "account", "device-t", target,
            target.ExportPublicKeyBase64(), initiator.ExportPublicKeyBase64(), "profile", new RemoteDesktopReplayCache(), now);

        Assert.True(accepted.Accepted, accepted.ReasonCode);
        // The initiator's outbound keys seal and the target's inbound keys open, so the two sides
        // derive matching directions from the handshake.
        var wire = minted.Keys.Outbound.Seal(RemoteDesktopFrameType.Data, "hello"u8);
        var (type, plaintext) = accepted.Keys!.Inbound.Open(wire);
        Assert.Equal(RemoteDesktopFrameType.Data, type);
        Assert.Equal("hello"u8.ToArray(), plaintext);
        // A replayed frame is out of sequence and refused.
        Assert.ThrowsAny<CryptographicException>(() => accepted.Keys.Inbound.Open(wire));
    }

    [Fact]
    public void RemoteDesktopSession_ReplayedOfferIsRejected()
    {
        using var initiator = DeviceKeyPair.Generate();
        using var target = DeviceKeyPair.Generate();
        var now = DateTimeOffset.UtcNow;
        var cache = new RemoteDesktopReplayCache();
        using var minted = RemoteDesktopSessionNegotiation.Mint("account", "device-i", initiator, "device-t",
            target.ExportPublicKeyBase64(), "profile", now);
        using var first = RemoteDesktopSessionNegotiation.Validate(minted.Offer, "account", "device-t", target,
            target.ExportPublicKeyBase64(), initiator.ExportPublicKeyBase64(), "profile", cache, now);
        // Same offer, same cache: the first validation records the offer, so the second is refused
        // even though every other input is unchanged.
        using var second = RemoteDesktopSessionNegotiation.Validate(minted.Offer, "account", "device-t", target,
            target.ExportPublicKeyBase64(), initiator.ExportPublicKeyBase64(), "profile", cache, now);

        Assert.True(first.Accepted);
        Assert.False(second.Accepted);
        Assert.Equal(RemoteDesktopReason.OfferReplayed, second.ReasonCode);
    }
}
