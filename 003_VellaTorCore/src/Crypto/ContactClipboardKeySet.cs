/*
 * Holds one participant's ECDH receive key and ECDsa signing key for a relay origin, and publishes
 * their public halves as a self-signed ContactClipboardPublicKeySet. A ContactClipboardKeySet is
 * built by Generate, from PKCS#8 (Import) or from raw private scalars (ImportScalars,
 * FromScalars), and owns both native keys until Dispose. ExportPublic signs CanonicalBytes with
 * the signing key, and a receiver checks that signature against the record's own signing key with
 * Validate. Hash covers only the canonical bytes, so it identifies a key set independently of its
 * signature; ImportScalars uses it to confirm that restored scalars rebuild the expected record.
 */
using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>
/// SelfSignature is not part of CanonicalBytes, so the signature can be computed over an unsigned
/// copy and attached afterwards, as ExportPublic does with an empty array.
/// </summary>
public sealed record ContactClipboardPublicKeySet(
    string RelayDomain,
    Guid ParticipantId,
    Guid KeySetId,
    byte[] ReceivePublicKey,
    byte[] SigningPublicKey,
    byte[] SelfSignature)
{
    /// <summary>
    /// The leading label string is encoded together with the fields, and KeySetId goes through the
    /// same ParticipantIdBytes call as ParticipantId.
    /// </summary>
    public byte[] CanonicalBytes() => ContactClipboardCanonical.Encode("vellator-contact-keyset-v1",
        ContactClipboardCanonical.Text(ContactClipboardCanonical.NormalizeRelayOrigin(RelayDomain)),
        ContactClipboardCanonical.ParticipantIdBytes(ParticipantId),
        ContactClipboardCanonical.ParticipantIdBytes(KeySetId),
        ReceivePublicKey,
        SigningPublicKey);

    /// <summary>
    /// SelfSignature is left out of the hashed bytes, so two records with the same fields but
    /// different signatures hash equal.
    /// </summary>
    public byte[] Hash() => ContactClipboardCanonical.Sha256(CanonicalBytes());

    public void Validate()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(RelayDomain);
        // 65 bytes per public key and 64 bytes of signature, which is two 32-byte halves in the
        // P1363 fixed-field format verified below; any other length is rejected before parsing.
        if (ReceivePublicKey.Length is not 65 || SigningPublicKey.Length is not 65 || SelfSignature.Length is not 64)
            throw new CryptographicException("Contact key set has invalid field lengths.");
        // The receive key is imported only so that a malformed point throws here, and it is
        // disposed at once.
        using var _ = ContactClipboardCanonical.ImportEcdhPublic(ReceivePublicKey);
        using var signer = ContactClipboardCanonical.ImportEcdsaPublic(SigningPublicKey);
        // The signature is checked against the record's own signing key, so it only shows that
        // whoever built the record held that signing private key.
        if (!signer.VerifyData(CanonicalBytes(), SelfSignature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Contact key set self-signature is invalid.");
    }
}

public sealed class ContactClipboardKeySet : IDisposable
{
    private readonly ECDiffieHellman _receive;
    private readonly ECDsa _signing;

    /// <summary>
    /// Takes ownership of both keys; factory methods dispose them themselves if they fail before
    /// reaching here.
    /// </summary>
    private ContactClipboardKeySet(string relayDomain, Guid participantId, Guid keySetId,
        ECDiffieHellman receive, ECDsa signing)
    {
        RelayDomain = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        ParticipantId = participantId;
        KeySetId = keySetId;
        _receive = receive;
        _signing = signing;
    }

    public string RelayDomain { get; }
    public Guid ParticipantId { get; }
    public Guid KeySetId { get; }

    /// <summary>
    /// Every generated key set gets a fresh random KeySetId.
    /// </summary>
    public static ContactClipboardKeySet Generate(string relayDomain, Guid participantId) =>
        new(relayDomain, participantId, Guid.NewGuid(),
            ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256), ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static ContactClipboardKeySet Import(string relayDomain, Guid participantId, Guid keySetId,
        ReadOnlySpan<byte> receivePkcs8, ReadOnlySpan<byte> signingPkcs8)
    {
        var receive = ECDiffieHellman.Create();
        var signing = ECDsa.Create();
        try
        {
            receive.ImportPkcs8PrivateKey(receivePkcs8, out var receiveRead);
            signing.ImportPkcs8PrivateKey(signingPkcs8, out var signingRead);
            // The import may succeed on a prefix of the buffer, so comparing bytes read with the
            // input length rejects any trailing data.
            if (receiveRead != receivePkcs8.Length || signingRead != signingPkcs8.Length)
                throw new CryptographicException("Contact private key has trailing bytes.");
            // The keys come from Create() with no curve fixed, so whatever curve the PKCS#8 data
            // names is accepted by the import and must be checked afterwards.
            ContactClipboardCanonical.RequireP256(receive.ExportParameters(false), "Contact receive key");
            ContactClipboardCanonical.RequireP256(signing.ExportParameters(false), "Contact signing key");
            return new(relayDomain, participantId, keySetId, receive, signing);
        }
        catch
        {
            receive.Dispose();
            signing.Dispose();
            throw;
        }
    }

    // private scalars restore into native storage without exposing a second PKCS8 plaintext copy.
    public static ContactClipboardKeySet ImportScalars(ContactClipboardPublicKeySet publicKeySet,
        ReadOnlySpan<byte> receiveScalar, ReadOnlySpan<byte> signingScalar)
    {
        ArgumentNullException.ThrowIfNull(publicKeySet);
        // The public record is validated before any private material is imported, so a bad record
        // fails early.
        publicKeySet.Validate();
        if (receiveScalar.Length is not 32 || signingScalar.Length is not 32)
            throw new CryptographicException("Contact private scalars must be 32 bytes.");
        var receive = ECDiffieHellman.Create();
        var signing = ECDsa.Create();
        try
        {
            receive.ImportParameters(PrivateParameters(receiveScalar));
            signing.ImportParameters(PrivateParameters(signingScalar));
            // Each public point obtained after importing a scalar must equal the record's stored
            // key; FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(ContactClipboardCanonical.ExportRawPublic(receive), publicKeySet.ReceivePublicKey)
                || !CryptographicOperations.FixedTimeEquals(ContactClipboardCanonical.ExportRawPublic(signing), publicKeySet.SigningPublicKey))
                throw new CryptographicException("Contact private scalars do not match the public key set.");
            var result = new ContactClipboardKeySet(publicKeySet.RelayDomain, publicKeySet.ParticipantId,
                publicKeySet.KeySetId, receive, signing);
            // A fresh signature need not equal the stored one, so the re-exported record is
            // compared by Hash, which ignores signatures but covers relay origin, both ids and
            // both keys.
            var exported = result.ExportPublic();
            exported.Validate();
            if (!CryptographicOperations.FixedTimeEquals(exported.Hash(), publicKeySet.Hash()))
            {
                result.Dispose();
                throw new CryptographicException("Contact private scalars do not match the public key set.");
            }
            return result;
        }
        catch
        {
            receive.Dispose();
            signing.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A key set from its two private scalars alone, the public points derived from them. The
    /// caller checks the result against the public key set it expects (hash or canonical bytes).
    /// </summary>
    internal static ContactClipboardKeySet FromScalars(string relayDomain, Guid participantId, Guid keySetId,
        ReadOnlySpan<byte> receiveScalar, ReadOnlySpan<byte> signingScalar)
    {
        // Unlike ImportScalars, nothing here checks the public key set, only the scalar lengths.
        if (receiveScalar.Length is not 32 || signingScalar.Length is not 32)
            throw new CryptographicException("Contact private scalars must be 32 bytes.");
        var receive = ECDiffieHellman.Create();
        var signing = ECDsa.Create();
        try
        {
            receive.ImportParameters(PrivateParameters(receiveScalar));
            signing.ImportParameters(PrivateParameters(signingScalar));
            return new(relayDomain, participantId, keySetId, receive, signing);
        }
        catch
        {
            receive.Dispose();
            signing.Dispose();
            throw;
        }
    }

    public ContactClipboardPublicKeySet ExportPublic()
    {
        var unsigned = new ContactClipboardPublicKeySet(RelayDomain, ParticipantId, KeySetId,
            ContactClipboardCanonical.ExportRawPublic(_receive), ContactClipboardCanonical.ExportRawPublic(_signing), []);
        // Each call produces a new signature over the same canonical bytes.
        var signed = Sign(unsigned.CanonicalBytes());
        return unsigned with { SelfSignature = signed };
    }

    public byte[] ExportReceivePrivatePkcs8() => _receive.ExportPkcs8PrivateKey();
    public byte[] ExportSigningPrivatePkcs8() => _signing.ExportPkcs8PrivateKey();
    /// <summary>
    /// Copies D out of the exported parameters and throws instead of returning null when D is
    /// absent.
    /// </summary>
    public byte[] ExportReceivePrivateScalar() => _receive.ExportParameters(true).D?.ToArray()
        ?? throw new CryptographicException("Contact receive private scalar is unavailable.");
    public byte[] ExportSigningPrivateScalar() => _signing.ExportParameters(true).D?.ToArray()
        ?? throw new CryptographicException("Contact signing private scalar is unavailable.");

    /// <summary>
    /// Uses the same SHA-256 and P1363 format that ContactClipboardPublicKeySet.Validate verifies.
    /// </summary>
    internal byte[] Sign(ReadOnlySpan<byte> value) =>
        _signing.SignData(value, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    internal bool Verify(ReadOnlySpan<byte> value, ReadOnlySpan<byte> signature) =>
        _signing.VerifyData(value, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// The peer key is parsed from raw bytes and disposed after use; the value returned is the raw
    /// agreement with no key derivation applied.
    /// </summary>
    internal byte[] DeriveReceiveSecret(ReadOnlySpan<byte> peerRawPublic)
    {
        using var peer = ContactClipboardCanonical.ImportEcdhPublic(peerRawPublic);
        return _receive.DeriveRawSecretAgreement(peer.PublicKey);
    }

    public void Dispose()
    {
        _receive.Dispose();
        _signing.Dispose();
    }

    /// <summary>
    /// Only the curve and D are set; Q is left empty.
    /// </summary>
    private static ECParameters PrivateParameters(ReadOnlySpan<byte> scalar) => new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        D = scalar.ToArray()
    };
}
