/*
 * Checks PayloadCipher's framed sealing of a payload under a folder key, and
 * ManualContactBatchCipher's encryption of an empty item for a contact. The helpers seal with a
 * 64-byte frame size and open into a throwaway stream. They return the hex SHA-256 that Open
 * reports for the plaintext.
 */
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Core.Tests;

public class PayloadCipherTests
{
    private static byte[] Seal(byte[] plain, FolderKey key, string folderId)
    {
        using var output = new MemoryStream();
        PayloadCipher.Seal(new MemoryStream(plain), output, key.AsSpan(), folderId, "notes.txt", frameSize: 64);
        return output.ToArray();
    }

    /// <summary>
    /// The decrypted bytes go to a discarded stream, so a round trip is judged only by the
    /// upper-case hex SHA-256 that Open returns.
    /// </summary>
    private static string Open(byte[] payload, FolderKey key, string folderId)
        => PayloadCipher.Open(new MemoryStream(payload), new MemoryStream(), key.AsSpan(), folderId);

    [Fact]
    public void A_sealed_payload_opens_only_whole_under_its_key_and_folder()
    {
        var key = FolderKey.Generate();
        var plain = RandomNumberGenerator.GetBytes(150);
        var payload = Seal(plain, key, "f1");

        // The agent's download contract reads version 1, algorithm 1 and the frame size at byte 6.
        Assert.Equal(new byte[] { (byte)'T', (byte)'B', (byte)'E', (byte)'0', 1, 1, 64, 0, 0, 0 }, payload[..10]);
        // Sealing the same input twice gives identical bytes, so for this key, folder and name the
        // output carries no per-call randomness.
        Assert.Equal(payload, Seal(plain, key, "f1"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(plain)), Open(payload, key, "f1"));
        Assert.ThrowsAny<CryptographicException>(() => Open(payload, FolderKey.Generate(), "f1"));
        Assert.ThrowsAny<CryptographicException>(() => Open(payload, key, "f2"));
        // Three frames of 64, 64 and 22 bytes, each with 33 bytes of framing: without the last one
        // the payload ends early.
        Assert.Throws<InvalidDataException>(() => Open(payload[..^(22 + 33)], key, "f1"));
    }

    [Fact]
    public async Task An_empty_file_in_a_contact_batch_opens_for_its_recipient()
    {
        const string relay = "https://relay.example";
        using var sender = ContactClipboardKeySet.Generate(relay, Guid.NewGuid());
        using var receiver = ContactClipboardKeySet.Generate(relay, Guid.NewGuid());
        string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
        var receivePublic = receiver.ExportPublic().ReceivePublicKey;
        // The context is built from both participants' ids, key-set ids and key-set hashes, the
        // hash of the receiver's public key, and the batch and file details. Encryption takes it,
        // and decryption later takes the envelope that encryption returns.
        var context = new ManualContactBatchContext(2, relay, "op-1", sender.ParticipantId.ToString("D"),
            Hex(SHA256.HashData([1])), receiver.ParticipantId.ToString("D"), sender.KeySetId.ToString("D"),
            Hex(sender.ExportPublic().Hash()), 1, receiver.KeySetId.ToString("D"), Hex(receiver.ExportPublic().Hash()), 1,
            Hex(SHA256.HashData(receivePublic)), "batch-1", 0, 2, Hex(SHA256.HashData([2])), 1, 1000, 2000, "empty.txt");
        var wire = new MemoryStream();
        var envelope = await ManualContactBatchCipher.EncryptAsync(new MemoryStream(), 0, Hex(SHA256.HashData([])), "",
            wire, context, receivePublic, sender, CancellationToken.None);

        // One empty last frame: the 41 bytes the batch admission counts for an empty item.
        Assert.Equal(41, wire.Length);
        // UnwrapForContact opens the envelope with the receiver's key set and yields the key that
        // decryption uses; that key is disposable and is scoped with using.
        using var key = ManualContactBatchCipher.UnwrapForContact(envelope, receiver);
        var plain = new MemoryStream();
        await ManualContactBatchCipher.DecryptAsync(new MemoryStream(wire.ToArray()), plain, envelope, key, CancellationToken.None);
        Assert.Equal(0, plain.Length);
    }
}
