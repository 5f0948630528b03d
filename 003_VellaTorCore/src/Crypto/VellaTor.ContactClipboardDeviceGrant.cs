// VellaTor contact clipboard v1 same-participant device-key grant.
//
// A compared equal-participant device transfers the sealed participant key set;
// it does not add a second key-possessing principal.  The grant is bound to an
// already compared owner/request/device transcript and both SPKI keys.
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>Recipient-neutral identifiers compared by two participant devices.</summary>
public sealed record ContactClipboardDeviceGrantTranscript(
    string RelayDomain,
    Guid OwnerParticipantId,
    Guid JoinRequestId,
    string GrantingDeviceId,
    byte[] GrantingDevicePublicSpki,
    string JoiningDeviceId,
    byte[] JoiningDevicePublicSpki)
{
    /// <summary>
    /// Every call validates first, so only a transcript with a canonical relay, bounded device ids
    /// and canonical P-256 keys is ever encoded. The label and the field order (relay, owner, join
    /// request, granting id and key, joining id and key) fix the bytes both devices hash. Changing
    /// either one changes every security code and every digest built on them.
    /// </summary>
    public byte[] CanonicalBytes()
    {
        Validate();
        return ContactClipboardCanonical.Encode(
            "vellator-contact-device-grant-v1",
            ContactClipboardCanonical.Text(ContactClipboardCanonical.NormalizeRelayOrigin(RelayDomain)),
            ContactClipboardCanonical.ParticipantIdBytes(OwnerParticipantId),
            ContactClipboardCanonical.ParticipantIdBytes(JoinRequestId),
            ContactClipboardCanonical.Text(GrantingDeviceId),
            ContactClipboardCanonical.Bytes(GrantingDevicePublicSpki),
            ContactClipboardCanonical.Text(JoiningDeviceId),
            ContactClipboardCanonical.Bytes(JoiningDevicePublicSpki));
    }

    /// <summary>
    /// The transcript of <paramref name="joinRequestId"/> from the ids and base64 SPKI keys the two
    /// devices published (the form <see cref="DeviceKeyPair.PublicKeyBase64"/> gives); the relay
    /// origin is normalised. A key that is not base64 or not canonical P-256 SPKI throws.
    /// </summary>
    public static ContactClipboardDeviceGrantTranscript Create(
        string relayDomain,
        Guid joinRequestId,
        Guid ownerParticipantId,
        string joiningDeviceId,
        string joiningDevicePublicKeyBase64,
        string grantingDeviceId,
        string grantingDevicePublicKeyBase64)
    {
        // The argument order (joining before granting) differs from the record's constructor order
        // (granting before joining), so the values are placed by name here. A null key string
        // becomes an empty string, decodes to zero bytes and then fails the 80–160 byte length
        // check in Validate; text that is not base64 throws FormatException from Convert.
        var transcript = new ContactClipboardDeviceGrantTranscript(
            ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain),
            ownerParticipantId,
            joinRequestId,
            grantingDeviceId,
            Convert.FromBase64String(grantingDevicePublicKeyBase64 ?? string.Empty),
            joiningDeviceId,
            Convert.FromBase64String(joiningDevicePublicKeyBase64 ?? string.Empty));
        // Validating here makes bad input throw at creation time rather than later, when a
        // security code or canonical encoding is first asked for.
        transcript.Validate();
        return transcript;
    }

    /// <summary>
    /// SHA-256 of the canonical bytes, formatted for people to read aloud or compare. Two devices
    /// get the same code only if all seven fields, both key byte strings included, are identical.
    /// Because CanonicalBytes validates, an invalid transcript throws here.
    /// </summary>
    public string SecurityCode() =>
        ContactClipboardCanonical.FormatSecurityCode(ContactClipboardCanonical.Sha256(CanonicalBytes()));

    /// <summary>
    /// The relay origin must already be canonical: merely being normalisable is not enough. Device
    /// ids must be non-blank and at most 128 UTF-16 chars, and both keys must import as canonical
    /// P-256 SPKI.
    /// </summary>
    public void Validate()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(RelayDomain);
        if (string.IsNullOrWhiteSpace(GrantingDeviceId) || string.IsNullOrWhiteSpace(JoiningDeviceId) ||
            GrantingDeviceId.Length > 128 || JoiningDeviceId.Length > 128)
            throw new CryptographicException("Contact device grant has an invalid device id.");
        ValidateSpki(GrantingDevicePublicSpki);
        ValidateSpki(JoiningDevicePublicSpki);
    }

    /// <summary>
    /// Returns a key object that the caller owns and must dispose. The length gate runs before the
    /// parser sees the bytes. A P-256 SPKI with an uncompressed point is 91 bytes, which lies
    /// inside the 80–160 range.
    /// </summary>
    internal static ECDiffieHellman ImportSpki(ReadOnlySpan<byte> spki)
    {
        if (spki.Length is < 80 or > 160)
            throw new CryptographicException("Device public key has an invalid length.");
        var imported = ECDiffieHellman.Create();
        try
        {
            // The key is rejected if bytesRead falls short of the input, which catches trailing
            // bytes. It is also rejected if re-export does not reproduce the input byte for byte.
            // Together these leave one accepted byte string per key, so the transcript and its
            // code are unique for that key.
            imported.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            ContactClipboardCanonical.RequireP256(imported.ExportParameters(false), "Device public key");
            if (bytesRead != spki.Length || !imported.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(spki))
                throw new CryptographicException("Device public key is not canonical P-256 SPKI.");
            return imported;
        }
        catch
        {
            // Releases the key handle on any failure, including the canonical-form checks above,
            // before rethrowing.
            imported.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Imports only to run the checks; the key object is disposed at once.
    /// </summary>
    private static void ValidateSpki(ReadOnlySpan<byte> spki) { using var _ = ImportSpki(spki); }
}

/// <summary>Unforgeable local comparison receipt for a frozen grant transcript.</summary>
public sealed class ContactClipboardDeviceGrantAuthorization
{
    /// <summary>
    /// SHA-256 of the frozen transcript's canonical bytes, taken once at construction. ValidateFor
    /// recomputes the digest from Transcript and compares, so an in-place change to the frozen
    /// transcript's key arrays is detected.
    /// </summary>
    private readonly byte[] _transcriptDigest;

    /// <summary>
    /// Being private, an instance arises only through ConfirmComparedCode after a code match. The
    /// with-expression copies both SPKI arrays, so later changes to the caller's arrays cannot
    /// alter the frozen transcript.
    /// </summary>
    private ContactClipboardDeviceGrantAuthorization(ContactClipboardDeviceGrantTranscript transcript, ulong grantEpoch)
    {
        Transcript = transcript with
        {
            GrantingDevicePublicSpki = transcript.GrantingDevicePublicSpki.ToArray(),
            JoiningDevicePublicSpki = transcript.JoiningDevicePublicSpki.ToArray()
        };
        GrantEpoch = grantEpoch;
        // Computed after the copies are made, so the digest covers exactly the frozen bytes.
        _transcriptDigest = ContactClipboardCanonical.Sha256(Transcript.CanonicalBytes());
    }

    internal ContactClipboardDeviceGrantTranscript Transcript { get; }
    internal ulong GrantEpoch { get; }

    /// <summary>
    /// Seal and Open both require the receipt this returns. The comparedCode the person confirmed
    /// must equal transcript.SecurityCode() byte for byte. Epoch 0 is refused up front because any
    /// envelope with epoch 0 fails ValidateShape.
    /// </summary>
    public static ContactClipboardDeviceGrantAuthorization ConfirmComparedCode(
        ContactClipboardDeviceGrantTranscript transcript,
        ulong grantEpoch,
        string comparedCode)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        if (grantEpoch == 0) throw new ArgumentOutOfRangeException(nameof(grantEpoch));
        var expected = transcript.SecurityCode();
        // Deliberately no local normalization: whitespace, case,
        // and Unicode variants are distinct compared identities.
        var actual = Encoding.ASCII.GetBytes(comparedCode ?? string.Empty);
        // FixedTimeEquals returns false for buffers of different lengths, so a code that is too
        // short or too long fails as a mismatch. Its time does not depend on where the bytes
        // differ.
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(actual, expectedBytes))
                throw new CryptographicException("The compared contact device code does not match the frozen transcript.");
            return new(transcript, grantEpoch);
        }
        finally
        {
            // Both code buffers are wiped whether the match succeeds or throws.
            CryptographicOperations.ZeroMemory(actual);
            CryptographicOperations.ZeroMemory(expectedBytes);
        }
    }

    /// <summary>
    /// Three checks: the epoch must equal the stored epoch, the frozen transcript must still hash
    /// to the stored digest, and the presented transcript must encode to exactly the frozen bytes.
    /// Seal passes the receipt's own transcript, so there only the digest and epoch can fail. Open
    /// passes the envelope's transcript, so a stored envelope with any field changed is refused.
    /// </summary>
    internal void ValidateFor(ContactClipboardDeviceGrantTranscript transcript, ulong grantEpoch)
    {
        var expectedBytes = Transcript.CanonicalBytes();
        var actualBytes = transcript.CanonicalBytes();
        var expectedDigest = ContactClipboardCanonical.Sha256(expectedBytes);
        try
        {
            if (GrantEpoch != grantEpoch ||
                !CryptographicOperations.FixedTimeEquals(_transcriptDigest, expectedDigest) ||
                !CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes))
                throw new CryptographicException("The contact device grant does not match the locally compared transcript and epoch.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedBytes);
            CryptographicOperations.ZeroMemory(actualBytes);
            CryptographicOperations.ZeroMemory(expectedDigest);
        }
    }
}

/// <summary>
/// The stored grant. Transcript, epoch and key-set hash travel in the clear and are bound to the
/// ciphertext through the AEAD associated data.
/// </summary>
public sealed record ContactClipboardDeviceGrantEnvelope(
    ContactClipboardDeviceGrantTranscript Transcript,
    ulong GrantEpoch,
    byte[] KeySetHash,
    byte[] Nonce,
    byte[] Ciphertext)
{
    /// <summary>
    /// Transcript, epoch and key-set hash form the associated data, so changing any of them in a
    /// stored envelope makes AES-GCM decryption fail its tag check. Nonce and ciphertext are left
    /// out: the nonce goes to AES-GCM directly, and the ciphertext is still a placeholder when Seal
    /// computes this. The SHA-256 of these bytes also feeds key derivation.
    /// </summary>
    public byte[] Aad()
    {
        ValidateShape();
        return ContactClipboardCanonical.Encode(
            "vellator-contact-custody-aad-v1",
            Transcript.CanonicalBytes(),
            ContactClipboardCanonical.U64(GrantEpoch),
            KeySetHash);
    }

    /// <summary>Length of the big-endian length prefix in front of the label of <see cref="CanonicalBytes"/>.</summary>
    public const int LengthSize = 4;

    /// <summary>The device the grant is sealed to: the joining device of the transcript.</summary>
    public string RecipientDeviceId => Transcript.JoiningDeviceId;

    /// <summary>The device that sealed the grant.</summary>
    public string GrantingDeviceId => Transcript.GrantingDeviceId;

    /// <summary>The granting device's public key (SPKI) as compared in the transcript.</summary>
    public byte[] GrantingSigningKey => Transcript.GrantingDevicePublicSpki;

    /// <summary>
    /// A signature of the granting device over the grant. The v1 custody carrier the relay stores
    /// has none: its authenticity is the AEAD tag that only the compared joining device can check
    /// when it opens the grant (<see cref="ContactClipboardVerifiedDeviceGrant.ValidateClaimedNewDevice"/>).
    /// So this is empty, and a signature check over it fails closed.
    /// </summary>
    public byte[] Signature => [];

    /// <summary>
    /// The carrier bytes the relay's envelope digest is the SHA-256 of: label, transcript, epoch,
    /// key-set hash, nonce and ciphertext.
    /// </summary>
    public byte[] CanonicalBytes()
    {
        // Only a well-shaped envelope is encoded; any field of the wrong length throws instead.
        ValidateShape();
        return ContactClipboardCanonical.Encode(
            "vellator-contact-custody-carrier-v1",
            Transcript.CanonicalBytes(),
            ContactClipboardCanonical.U64(GrantEpoch),
            KeySetHash,
            Nonce,
            Ciphertext);
    }

    /// <summary>
    /// Checks what binds this grant to the account as the relay's directory shows it now: owner
    /// participant and relay, the current grant epoch (non-zero), the hash of the directory's key
    /// set, a well-formed directory signing key, the joining device key the relay presents, and a
    /// local key set of the same account. Throws <see cref="CryptographicException"/> on any
    /// mismatch; the AEAD tag itself is checked when the joining device opens the grant.
    /// </summary>
    public ContactClipboardVerifiedDeviceGrant ValidateAuthenticator(
        string relayDomain,
        Guid participantId,
        long directoryRevision,
        long grantEpoch,
        byte[] directorySigningKey,
        byte[] directoryKeySetHash,
        string peerPublicKeyBase64,
        ContactClipboardKeySet localKeySet)
    {
        ArgumentNullException.ThrowIfNull(directorySigningKey);
        ArgumentNullException.ThrowIfNull(directoryKeySetHash);
        ArgumentNullException.ThrowIfNull(localKeySet);
        ValidateShape();
        // Normalised once, and every relay comparison below uses this form ordinally.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        // Only after grantEpoch is known to be at least 1 is it cast to ulong, so the cast cannot
        // wrap a negative value. For example, -1 throws here instead of becoming
        // 18446744073709551615. directoryRevision is only checked to be non-negative.
        if (directoryRevision < 0 || grantEpoch < 1 || GrantEpoch != (ulong)grantEpoch)
            throw new CryptographicException("Contact device grant epoch is not current.");
        // Both the grant's transcript and the local key set must name this relay and participant.
        if (!string.Equals(Transcript.RelayDomain, relay, StringComparison.Ordinal) ||
            Transcript.OwnerParticipantId != participantId ||
            localKeySet.ParticipantId != participantId ||
            !string.Equals(localKeySet.RelayDomain, relay, StringComparison.Ordinal))
            throw new CryptographicException("Contact device grant belongs to another account.");
        // KeySetHash is already 32 bytes by ValidateShape, so a directory hash of any other length
        // simply fails the comparison.
        if (!CryptographicOperations.FixedTimeEquals(KeySetHash, directoryKeySetHash))
            throw new CryptographicException("Contact device grant carries another key set.");
        // The directory signing key is imported only to prove it parses, then disposed.
        using (ContactClipboardCanonical.ImportEcdsaPublic(directorySigningKey)) { }
        // A null peer key becomes an empty array, which never equals the validated SPKI. Malformed
        // base64 throws FormatException from Convert rather than CryptographicException.
        if (!Convert.FromBase64String(peerPublicKeyBase64 ?? string.Empty).AsSpan()
                .SequenceEqual(Transcript.JoiningDevicePublicSpki))
            throw new CryptographicException("Contact device grant joining key does not match.");
        // Reached only after every binding above has passed; the AEAD tag is still unchecked at
        // this point.
        return new ContactClipboardVerifiedDeviceGrant(this);
    }

    /// <summary>
    /// Checks that the key set this grant carries is the directory's active current key set:
    /// <paramref name="current"/> validates, belongs to the grant's relay and owner, has the grant's
    /// key-set hash and the directory's signing key, the epoch is the grant's, the grant was sealed
    /// by <paramref name="grantingDeviceId"/>, and <paramref name="label"/> is the device-grant label.
    /// Throws <see cref="CryptographicException"/> otherwise.
    /// </summary>
    public void ValidateActiveCurrentKeySet(
        string relayDomain,
        Guid participantId,
        long directoryRevision,
        long grantEpoch,
        string grantingDeviceId,
        byte[] directorySigningKey,
        ContactClipboardPublicKeySet current,
        string label)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(directorySigningKey);
        ValidateShape();
        current.Validate();
        // The label check runs before any account comparison, so a wrong label is reported as such
        // even when other fields also differ.
        if (!string.Equals(label, ContactClipboardEnvelope.DeviceGrantLabel, StringComparison.Ordinal))
            throw new CryptographicException("Contact device grant label is invalid.");
        if (directoryRevision < 0 || grantEpoch < 1 || GrantEpoch != (ulong)grantEpoch)
            throw new CryptographicException("Contact device grant epoch is not current.");
        // current's relay must equal both the normalised caller relay and the transcript's relay,
        // and both current and the transcript must name the participant.
        if (!string.Equals(current.RelayDomain, ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain), StringComparison.Ordinal) ||
            !string.Equals(current.RelayDomain, Transcript.RelayDomain, StringComparison.Ordinal) ||
            current.ParticipantId != participantId || Transcript.OwnerParticipantId != participantId)
            throw new CryptographicException("Contact device grant belongs to another account.");
        // Ordinal comparison, so ids differing only in case or Unicode form count as different
        // devices.
        if (!string.Equals(grantingDeviceId, Transcript.GrantingDeviceId, StringComparison.Ordinal))
            throw new CryptographicException("Contact device grant was sealed by another device.");
        // Both the hash and the signing key must match, so a set that shares one but not the other
        // is still rejected.
        if (!CryptographicOperations.FixedTimeEquals(KeySetHash, current.Hash()) ||
            !CryptographicOperations.FixedTimeEquals(directorySigningKey, current.SigningPublicKey))
            throw new CryptographicException("Contact device grant key set is not the active current key set.");
    }

    /// <summary>
    /// KeySetHash must be 32 bytes (a SHA-256) and Nonce 12 bytes (the AES-GCM nonce). Ciphertext
    /// must be 97–1024 bytes, including the 16-byte tag. Seal's 97-byte placeholder sits exactly at
    /// the lower bound so the unsealed envelope can pass this check.
    /// </summary>
    public void ValidateShape()
    {
        Transcript.Validate();
        if (GrantEpoch == 0 || KeySetHash.Length != 32 || Nonce.Length != 12 ||
            Ciphertext.Length is < 97 or > 1024)
            throw new CryptographicException("Contact device grant has invalid field lengths.");
    }
}

/// <summary>
/// Seal runs on the granting device, Open and OpenCarried on the joining device. Both sides reach
/// the same AES key through ECDH between the two compared device keys, plus the same associated
/// data.
/// </summary>
public static class ContactClipboardDeviceGrant
{
    /// <summary>
    /// The full 16-byte AES-GCM tag; the stored ciphertext is always the plaintext length plus 16.
    /// </summary>
    private const int TagLength = 16;

    /// <summary>
    /// The public entry point draws a fresh random 12-byte nonce.
    /// </summary>
    public static ContactClipboardDeviceGrantEnvelope Seal(
        ContactClipboardDeviceGrantAuthorization authorization,
        ContactClipboardKeySet keySet,
        DeviceKeyPair grantingDevice) => Seal(authorization, keySet, grantingDevice, null);

    /// <summary>
    /// Callers with a fixedNonce get a copy of it used as the nonce. The derived key depends only
    /// on the two device keys and the associated data, so two seals of the same transcript, epoch
    /// and key set share a key and differ only by their nonce.
    /// </summary>
    internal static ContactClipboardDeviceGrantEnvelope Seal(
        ContactClipboardDeviceGrantAuthorization authorization,
        ContactClipboardKeySet keySet,
        DeviceKeyPair grantingDevice,
        byte[]? fixedNonce)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(keySet);
        ArgumentNullException.ThrowIfNull(grantingDevice);
        var transcript = authorization.Transcript;
        var epoch = authorization.GrantEpoch;
        // Checks that the receipt's frozen transcript is unchanged since confirmation.
        authorization.ValidateFor(transcript, epoch);
        transcript.Validate();
        // The sealing device must own the compared granting key. Otherwise the joining device,
        // which derives its secret from that key, could not decrypt.
        if (!Convert.FromBase64String(grantingDevice.ExportPublicKeyBase64()).AsSpan().SequenceEqual(transcript.GrantingDevicePublicSpki))
            throw new CryptographicException("Granting device key does not match the compared transcript.");
        // Only the compared owner's key set on the compared relay may be sealed.
        if (keySet.ParticipantId != transcript.OwnerParticipantId ||
            !keySet.RelayDomain.Equals(transcript.RelayDomain, StringComparison.Ordinal))
            throw new CryptographicException("Contact key set does not match the grant owner.");
        var pub = keySet.ExportPublic();
        // This hash goes into the envelope and its associated data, and Open requires it to match
        // the public key set it is given.
        var hash = pub.Hash();
        // The 97-byte placeholder lets the envelope pass ValidateShape and produce its associated
        // data, which does not cover the ciphertext. The with-expression at the end swaps in the
        // real ciphertext.
        var envelope = new ContactClipboardDeviceGrantEnvelope(
            transcript,
            epoch,
            hash,
            fixedNonce?.ToArray() ?? RandomNumberGenerator.GetBytes(12),
            new byte[97]);
        envelope.ValidateShape();
        byte[]? shared = null, aad = null, key = null, receiveScalar = null, signingScalar = null, plaintext = null;
        try
        {
            // Raw ECDH secret from the granting private key and the joining public key. Open
            // derives the same secret from the mirrored pair.
            using (var joining = ContactClipboardDeviceGrantTranscript.ImportSpki(transcript.JoiningDevicePublicSpki))
                shared = grantingDevice.Agreement.DeriveRawSecretAgreement(joining.PublicKey);
            aad = envelope.Aad();
            // Key inputs: the shared secret, the associated-data hash and a fixed custody label.
            // Any change to the transcript, epoch or key-set hash therefore yields a different key
            // as well as a failed tag.
            key = ContactClipboardCanonical.DeriveKey(
                shared,
                ContactClipboardCanonical.Sha256(aad),
                ContactClipboardCanonical.Text("vellator-contact-custody-v1"));
            receiveScalar = keySet.ExportReceivePrivateScalar();
            signingScalar = keySet.ExportSigningPrivateScalar();
            // Plaintext layout: label, receive scalar, signing scalar, then the length-prefixed
            // public key set. Open reads it back as a label, two 32-byte fields and one field of
            // at most 512 bytes, with nothing after.
            plaintext = ContactClipboardCanonical.Encode(
                "vellator-contact-custody-plaintext-v1",
                receiveScalar,
                signingScalar,
                ContactClipboardCanonical.Bytes(pub.CanonicalBytes()));
            // One buffer holds the ciphertext followed by the tag, which is the layout Open splits
            // at length minus 16.
            var encrypted = new byte[plaintext.Length + TagLength];
            using var aesGcm = new AesGcm(key, TagLength);
            aesGcm.Encrypt(envelope.Nonce, plaintext, encrypted.AsSpan(0, plaintext.Length), encrypted.AsSpan(plaintext.Length), aad);
            return envelope with { Ciphertext = encrypted };
        }
        finally
        {
            // Secrets and the plaintext are wiped on every path, whether encryption succeeds or
            // throws.
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (receiveScalar is not null) CryptographicOperations.ZeroMemory(receiveScalar);
            if (signingScalar is not null) CryptographicOperations.ZeroMemory(signingScalar);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Open checks in this order: shape, then the receipt against the envelope's transcript and
    /// epoch, then the expected current epoch, then the supplied public key set. Only after those
    /// does it confirm the joining device's own key, the key-set hash, the owner and the relay.
    /// Every binding is checked before any decryption work.
    /// </summary>
    public static ContactClipboardKeySet Open(
        ContactClipboardDeviceGrantEnvelope envelope,
        ContactClipboardPublicKeySet publicKeySet,
        DeviceKeyPair joiningDevice,
        ContactClipboardDeviceGrantAuthorization authorization,
        ulong expectedCurrentGrantEpoch)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(publicKeySet);
        ArgumentNullException.ThrowIfNull(joiningDevice);
        ArgumentNullException.ThrowIfNull(authorization);
        envelope.ValidateShape();
        authorization.ValidateFor(envelope.Transcript, envelope.GrantEpoch);
        if (envelope.GrantEpoch != expectedCurrentGrantEpoch)
            throw new CryptographicException("Contact device grant epoch is not current.");
        publicKeySet.Validate();
        if (!Convert.FromBase64String(joiningDevice.ExportPublicKeyBase64())
                .AsSpan().SequenceEqual(envelope.Transcript.JoiningDevicePublicSpki) ||
            !CryptographicOperations.FixedTimeEquals(envelope.KeySetHash, publicKeySet.Hash()) ||
            publicKeySet.ParticipantId != envelope.Transcript.OwnerParticipantId ||
            !publicKeySet.RelayDomain.Equals(envelope.Transcript.RelayDomain, StringComparison.Ordinal))
            throw new CryptographicException("Contact device grant binding is invalid.");
        byte[]? shared = null, aad = null, key = null, plaintext = null, receiveKey = null, signingKey = null;
        try
        {
            using (var granting = ContactClipboardDeviceGrantTranscript.ImportSpki(envelope.Transcript.GrantingDevicePublicSpki))
                shared = joiningDevice.Agreement.DeriveRawSecretAgreement(granting.PublicKey);
            aad = envelope.Aad();
            key = ContactClipboardCanonical.DeriveKey(
                shared,
                ContactClipboardCanonical.Sha256(aad),
                ContactClipboardCanonical.Text("vellator-contact-custody-v1"));
            // ValidateShape guarantees at least 97 ciphertext bytes, so this is at least 81 and
            // never negative.
            var cipherLength = envelope.Ciphertext.Length - TagLength;
            plaintext = new byte[cipherLength];
            // A wrong key, wrong associated data or altered bytes fail the tag check, which throws
            // a CryptographicException. No plaintext is parsed unless the tag verifies.
            using (var aesGcm = new AesGcm(key, TagLength))
                aesGcm.Decrypt(envelope.Nonce, envelope.Ciphertext.AsSpan(0, cipherLength), envelope.Ciphertext.AsSpan(cipherLength), plaintext, aad);
            var reader = new GrantReader(plaintext);
            reader.ExpectLabel("vellator-contact-custody-plaintext-v1");
            receiveKey = reader.ReadFixed(32);
            signingKey = reader.ReadFixed(32);
            // The embedded public key set is capped at 512 bytes, and ExpectEnd rejects anything
            // after it.
            var embedded = reader.ReadBytes(512);
            reader.ExpectEnd();
            // The sealed public key set must be byte-identical to the one the caller supplied and
            // already hash-checked.
            if (!embedded.AsSpan().SequenceEqual(publicKeySet.CanonicalBytes()))
                throw new CryptographicException("Contact device grant key-set bytes are invalid.");
            return ContactClipboardKeySet.ImportScalars(publicKeySet, receiveKey, signingKey);
        }
        finally
        {
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (receiveKey is not null) CryptographicOperations.ZeroMemory(receiveKey);
            if (signingKey is not null) CryptographicOperations.ZeroMemory(signingKey);
        }
    }

    /// <summary>
    /// Opens <paramref name="envelope"/> on the compared joining device without a public key set at
    /// hand: the AEAD tag authenticates the grant, and the key set is rebuilt from the sealed scalars
    /// and accepted only when its canonical bytes are exactly the embedded ones and hash to the
    /// envelope's key-set hash (which the caller bound to the directory beforehand).
    /// </summary>
    internal static ContactClipboardKeySet OpenCarried(
        ContactClipboardDeviceGrantEnvelope envelope,
        DeviceKeyPair joiningDevice,
        ContactClipboardDeviceGrantAuthorization authorization)
    {
        // Unlike Open, this path takes no expected current epoch. Only the receipt ties the
        // envelope's epoch to what was compared.
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(joiningDevice);
        ArgumentNullException.ThrowIfNull(authorization);
        envelope.ValidateShape();
        authorization.ValidateFor(envelope.Transcript, envelope.GrantEpoch);
        if (!Convert.FromBase64String(joiningDevice.ExportPublicKeyBase64())
                .AsSpan().SequenceEqual(envelope.Transcript.JoiningDevicePublicSpki))
            throw new CryptographicException("Contact device grant binding is invalid.");
        byte[]? shared = null, key = null, plaintext = null, receiveKey = null, signingKey = null;
        try
        {
            using (var granting = ContactClipboardDeviceGrantTranscript.ImportSpki(envelope.Transcript.GrantingDevicePublicSpki))
                shared = joiningDevice.Agreement.DeriveRawSecretAgreement(granting.PublicKey);
            var aad = envelope.Aad();
            key = ContactClipboardCanonical.DeriveKey(
                shared,
                ContactClipboardCanonical.Sha256(aad),
                ContactClipboardCanonical.Text("vellator-contact-custody-v1"));
            var cipherLength = envelope.Ciphertext.Length - TagLength;
            plaintext = new byte[cipherLength];
            using (var aesGcm = new AesGcm(key, TagLength))
                aesGcm.Decrypt(envelope.Nonce, envelope.Ciphertext.AsSpan(0, cipherLength), envelope.Ciphertext.AsSpan(cipherLength), plaintext, aad);
            var reader = new GrantReader(plaintext);
            reader.ExpectLabel("vellator-contact-custody-plaintext-v1");
            receiveKey = reader.ReadFixed(32);
            signingKey = reader.ReadFixed(32);
            var embedded = reader.ReadBytes(512);
            reader.ExpectEnd();
            // The embedded bytes must hash exactly to the envelope's key-set hash, which was bound
            // to the associated data and so to the tag.
            if (!CryptographicOperations.FixedTimeEquals(ContactClipboardCanonical.Sha256(embedded), envelope.KeySetHash))
                throw new CryptographicException("Contact device grant key-set bytes are invalid.");
            // The embedded set: label, relay origin, owner and key-set ids, then the two raw points.
            var keySetReader = new GrantReader(embedded);
            keySetReader.ExpectLabel("vellator-contact-keyset-v1");
            // The relay is read as strict UTF-8 of at most 512 bytes; it is normalised before
            // being compared with the transcript.
            var relay = ContactClipboardCanonical.ReadStrictUtf8(keySetReader.ReadBytes(512));
            // Both ids are read as 16 big-endian bytes.
            var owner = new Guid(keySetReader.ReadFixed(16), bigEndian: true);
            var keySetId = new Guid(keySetReader.ReadFixed(16), bigEndian: true);
            // The two 65-byte points are skipped here. The rebuilt-set comparison below checks
            // them against the scalars.
            keySetReader.ReadFixed(65);
            keySetReader.ReadFixed(65);
            keySetReader.ExpectEnd();
            // The embedded owner and relay must match the compared transcript before any key set
            // is built.
            if (owner != envelope.Transcript.OwnerParticipantId ||
                !ContactClipboardCanonical.NormalizeRelayOrigin(relay).Equals(envelope.Transcript.RelayDomain, StringComparison.Ordinal))
                throw new CryptographicException("Contact device grant binding is invalid.");
            var keySet = ContactClipboardKeySet.FromScalars(relay, owner, keySetId, receiveKey, signingKey);
            try
            {
                // The public set derived from the sealed scalars must validate and re-encode to
                // exactly the embedded bytes. Scalars that do not produce the embedded points are
                // therefore refused.
                var rebuilt = keySet.ExportPublic();
                rebuilt.Validate();
                if (!rebuilt.CanonicalBytes().AsSpan().SequenceEqual(embedded))
                    throw new CryptographicException("Contact private scalars do not match the public key set.");
                return keySet;
            }
            catch
            {
                // On any mismatch the half-built key set is disposed before rethrowing, so a
                // rejected set never escapes.
                keySet.Dispose();
                throw;
            }
        }
        finally
        {
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (receiveKey is not null) CryptographicOperations.ZeroMemory(receiveKey);
            if (signingKey is not null) CryptographicOperations.ZeroMemory(signingKey);
        }
    }

    /// <summary>
    /// A forward-only cursor over a byte array. Each read advances _offset and throws
    /// CryptographicException rather than running past the end.
    /// </summary>
    private sealed class GrantReader
    {
        private readonly byte[] _value;
        private int _offset;
        /// <summary>
        /// Wraps the caller's array without copying; the results of reads are copies.
        /// </summary>
        public GrantReader(byte[] value) { _value = value; }
        /// <summary>
        /// A label is a length-prefixed field of at most 128 bytes. It must equal the UTF-8 bytes
        /// of the expected text exactly.
        /// </summary>
        public void ExpectLabel(string expected)
        {
            var actual = ReadBytes(128);
            if (!actual.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(expected)))
                throw new CryptographicException("Contact device grant label is invalid.");
        }
        public byte[] ReadFixed(int length)
        {
            // Subtracting from Length instead of adding to _offset avoids integer overflow. For
            // example, Length 10, offset 8 and length 4 give 8 > 6, which throws.
            if (_offset > _value.Length - length) throw new CryptographicException("Contact device grant is truncated.");
            var result = _value.AsSpan(_offset, length).ToArray();
            _offset += length;
            return result;
        }
        public byte[] ReadBytes(int max)
        {
            // Fields start with a 4-byte big-endian length.
            if (_offset > _value.Length - 4) throw new CryptographicException("Contact device grant is truncated.");
            var length = BinaryPrimitives.ReadUInt32BigEndian(_value.AsSpan(_offset, 4));
            _offset += 4;
            // The length is checked against both the cap and the remaining bytes. For example,
            // with 20 bytes left a prefix of 30 throws. Once the length is at most max, the
            // checked casts cannot overflow.
            if (length > max || length > _value.Length - _offset) throw new CryptographicException("Contact device grant field length is invalid.");
            var result = _value.AsSpan(_offset, checked((int)length)).ToArray();
            _offset += checked((int)length);
            return result;
        }
        /// <summary>
        /// Any bytes left unread count as malformed input.
        /// </summary>
        public void ExpectEnd() { if (_offset != _value.Length) throw new CryptographicException("Contact device grant has trailing bytes."); }
    }
}
