using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Tests;

public class PayloadCipherTests
{
    private static byte[] Seal(byte[] plain, FolderKey key, string folderId)
    {
        using var output = new MemoryStream();
        PayloadCipher.Seal(new MemoryStream(plain), output, key.AsSpan(), folderId, "notes.txt", frameSize: 64);
        return output.ToArray();
    }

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
        Assert.Equal(payload, Seal(plain, key, "f1"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(plain)), Open(payload, key, "f1"));
        Assert.ThrowsAny<CryptographicException>(() => Open(payload, FolderKey.Generate(), "f1"));
        Assert.ThrowsAny<CryptographicException>(() => Open(payload, key, "f2"));
        // Three frames of 64, 64 and 22 bytes, each with 33 bytes of framing: without the last one
        // the payload ends early.
        Assert.Throws<InvalidDataException>(() => Open(payload[..^(22 + 33)], key, "f1"));
    }
}
