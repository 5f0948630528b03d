/*
 * Two signed records let an account key set vouch for a device public key or for itself. Each
 * record is valid for at most 2592000 seconds. Create fills every field except Signature, encodes
 * the canonical signing bytes, signs them with the root key set, and returns a copy that carries
 * the base64 signature. Verify first matches the record against a trusted public key set and the
 * current time, then re-encodes the signing bytes and checks the signature. SigningBytes validates
 * its fields before encoding, so a malformed record fails both when it is created and when it is
 * verified.
 */
using System;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>Contact-issued certificate binding a device public key to the enrolled account key set, honored up to its lifetime.</summary>
public sealed record ManualTransferDeviceCertificate(
    string Relay, string ParticipantId, string DeviceId, string PublicKey,
    string KeySetId, string KeySetHash, long Epoch, long KeyRevision,
    long IssuedAt, long ExpiresAt, string Signature)
{
    /// <summary>
    /// Signature is not part of the encoded bytes, so the empty placeholder used in Create signs
    /// the same content as the finished record. The lifetime is bounded: IssuedAt 1000 with
    /// ExpiresAt 2593000 passes at exactly 2592000, while 2593001 is rejected.
    /// </summary>
    public byte[] SigningBytes()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(Relay);
        ManualTransferE2eProtocol.Id(DeviceId); ManualTransferE2eProtocol.Participant(ParticipantId);
        ManualTransferE2eProtocol.Participant(KeySetId);
        // Epoch, IssuedAt and ExpiresAt are confirmed positive before the later (ulong) casts, so
        // those casts never see negative values.
        ManualTransferE2eProtocol.Require(Epoch > 0 && KeyRevision > 0 && IssuedAt > 0 &&
            ExpiresAt > IssuedAt && ExpiresAt - IssuedAt <= 2592000L,
            "manual_e2e_certificate_invalid");
        return ManualTransferE2eProtocol.Encode("device-certificate",
            ContactClipboardCanonical.Text(Relay), ContactClipboardCanonical.Text(ParticipantId), ContactClipboardCanonical.Text(DeviceId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(PublicKey, 65)), ContactClipboardCanonical.Text(KeySetId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(KeySetHash)), ContactClipboardCanonical.U64((ulong)Epoch),
            ContactClipboardCanonical.U64((ulong)KeyRevision), ContactClipboardCanonical.U64((ulong)IssuedAt), ContactClipboardCanonical.U64((ulong)ExpiresAt), ContactClipboardCanonical.U32(1));
    }

    public void Verify(ContactClipboardPublicKeySet trustedRoot, long now)
    {
        // The time window starts 300 seconds before IssuedAt and ends just before ExpiresAt. A
        // certificate issued at 1000 is accepted from now = 700 and rejected at now = ExpiresAt.
        // KeySetHash must equal the Hex output exactly, character for character.
        ManualTransferE2eProtocol.Require(trustedRoot.RelayDomain == Relay && trustedRoot.ParticipantId.ToString("D") == ParticipantId &&
            trustedRoot.KeySetId.ToString("D") == KeySetId && ManualTransferE2eProtocol.Hex(trustedRoot.Hash()) == KeySetHash &&
            now >= IssuedAt - 300 && now < ExpiresAt, "manual_e2e_device_approval_required");
        ManualTransferE2eProtocol.Verify(trustedRoot.SigningPublicKey, SigningBytes(), Signature);
        // The import only rejects a PublicKey that cannot be loaded as an ECDH public key; the
        // imported key is disposed at once.
        using var _ = ContactClipboardCanonical.ImportEcdhPublic(ManualTransferE2eProtocol.B64(PublicKey, 65));
    }

    /// <summary>
    /// Without an explicit lifetime, the maximum of 2592000 seconds is used.
    /// </summary>
    public static ManualTransferDeviceCertificate Create(ContactClipboardKeySet root, string device, byte[] publicKey,
        long epoch, long keyRevision, long now)
        => Create(root, device, publicKey, epoch, keyRevision, now, 2592000L);
    public static ManualTransferDeviceCertificate Create(ContactClipboardKeySet root, string device, byte[] publicKey,
        long epoch, long keyRevision, long now, long lifetimeSeconds)
    {
        ManualTransferE2eProtocol.Require(lifetimeSeconds > 0 && lifetimeSeconds <= 2592000L, "manual_e2e_certificate_invalid");
        var exported = root.ExportPublic();
        var item = new ManualTransferDeviceCertificate(root.RelayDomain, root.ParticipantId.ToString("D"), device,
            Convert.ToBase64String(publicKey), root.KeySetId.ToString("D"), ManualTransferE2eProtocol.Hex(exported.Hash()),
            epoch, keyRevision, now, checked(now + lifetimeSeconds), "");
        // with copies the record and replaces only Signature, so the signed fields stay identical
        // to the encoded ones.
        return item with { Signature = Convert.ToBase64String(root.Sign(item.SigningBytes())) };
    }
}

/// <summary>Contact-issued account public-key certificate honored for its lifetime.</summary>
public sealed record ManualTransferAccountCapability(
    string Relay, string ParticipantId, string KeySetId, string KeySetHash,
    long Epoch, long IssuedAt, long ExpiresAt, string Signature)
{
    /// <summary>
    /// The encoding mirrors the device certificate without DeviceId, PublicKey or KeyRevision. Its
    /// different label keeps the two record kinds from producing identical signing bytes.
    /// </summary>
    public byte[] SigningBytes()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(Relay);
        ManualTransferE2eProtocol.Participant(ParticipantId); ManualTransferE2eProtocol.Participant(KeySetId);
        ManualTransferE2eProtocol.Require(Epoch > 0 && IssuedAt > 0 && ExpiresAt > IssuedAt &&
            ExpiresAt - IssuedAt <= 2592000L, "manual_e2e_capability_invalid");
        return ManualTransferE2eProtocol.Encode("account-capability", ContactClipboardCanonical.Text(Relay),
            ContactClipboardCanonical.Text(ParticipantId), ContactClipboardCanonical.Text(KeySetId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(KeySetHash)), ContactClipboardCanonical.U64((ulong)Epoch),
            ContactClipboardCanonical.U64((ulong)IssuedAt), ContactClipboardCanonical.U64((ulong)ExpiresAt), ContactClipboardCanonical.U32(1));
    }

    public void Verify(ContactClipboardPublicKeySet trustedRoot, long now)
    {
        // The checks match the device certificate's, including the 300-second lead before
        // IssuedAt, but a failure reports a different error code.
        ManualTransferE2eProtocol.Require(trustedRoot.RelayDomain == Relay && trustedRoot.ParticipantId.ToString("D") == ParticipantId &&
            trustedRoot.KeySetId.ToString("D") == KeySetId && ManualTransferE2eProtocol.Hex(trustedRoot.Hash()) == KeySetHash &&
            now >= IssuedAt - 300 && now < ExpiresAt, "manual_e2e_recipient_upgrade_required");
        ManualTransferE2eProtocol.Verify(trustedRoot.SigningPublicKey, SigningBytes(), Signature);
    }

    public static ManualTransferAccountCapability Create(ContactClipboardKeySet root, long epoch, long now)
        => Create(root, epoch, now, 2592000L);

    public static ManualTransferAccountCapability Create(ContactClipboardKeySet root, long epoch, long now, long lifetimeSeconds)
    {
        ManualTransferE2eProtocol.Require(lifetimeSeconds > 0 && lifetimeSeconds <= 2592000L, "manual_e2e_capability_invalid");
        // The hash comes from the root's exported public set, the same value Verify later
        // recomputes from the trusted public key set.
        var item = new ManualTransferAccountCapability(root.RelayDomain, root.ParticipantId.ToString("D"), root.KeySetId.ToString("D"),
            ManualTransferE2eProtocol.Hex(root.ExportPublic().Hash()), epoch, now, checked(now + lifetimeSeconds), "");
        return item with { Signature = Convert.ToBase64String(root.Sign(item.SigningBytes())) };
    }
}
