using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Signature;

namespace FastRsync.Tests;

/// <summary>
/// The agent's path: signature of the old file (DeltaSignatureWriter.Save), delta of the new
/// file against it (Program.TryComputeDelta), rebuild on the other side (Program.DownloadDeltaAsync).
/// </summary>
public class DeltaRoundTripTests
{
    private static byte[] Signature(byte[] basis)
    {
        using var output = new MemoryStream();
        new SignatureBuilder(SupportedAlgorithms.Hashing.XxHash3(), SupportedAlgorithms.Checksum.Adler32RollingV3())
            .Build(new MemoryStream(basis), new SignatureWriter(output));
        return output.ToArray();
    }

    private static byte[] Delta(byte[] signature, byte[] newFile)
    {
        using var output = new MemoryStream();
        new DeltaBuilder().BuildDelta(new MemoryStream(newFile), new SignatureReader(new MemoryStream(signature), null),
            new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(output, 1 * 1024 * 1024)));
        return output.ToArray();
    }

    private static byte[] Apply(byte[] basis, byte[] delta)
    {
        using var output = new MemoryStream();
        new DeltaApplier(4 * 1024 * 1024).Apply(new MemoryStream(basis),
            new BinaryDeltaReader(new MemoryStream(delta), null, 4 * 1024 * 1024), output);
        return output.ToArray();
    }

    private static byte[] Random(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public void FileChangedInItsMiddle_RebuildsByteForByte_FromASmallDelta()
    {
        var basis = Random(300_000, 1);
        // Bytes overwritten and bytes inserted in the middle: the blocks after them sit at
        // shifted offsets, which the rolling search must find again.
        var newFile = basis[..150_000].Concat(Random(777, 2)).Concat(basis[150_500..]).ToArray();

        var delta = Delta(Signature(basis), newFile);

        Assert.Equal(newFile, Apply(basis, delta));
        Assert.True(delta.Length < newFile.Length / 20, $"delta {delta.Length} bytes for a {newFile.Length}-byte file");
    }

    [Fact]
    public void Apply_RefusesABasisOtherThanTheSignedOne()
    {
        var basis = Random(50_000, 3);
        var newFile = basis.Concat(Random(100, 4)).ToArray();
        var delta = Delta(Signature(basis), newFile);
        var otherBasis = (byte[])basis.Clone();
        otherBasis[10] ^= 0xFF;

        Assert.Throws<InvalidDataException>(() => Apply(otherBasis, delta));
    }
}
