// Stands in for FastRsyncNet (no registry here serves it): reads a signature written by SignatureWriter.
using System.Buffers.Binary;
using System.Text;
using FastRsync.Core;
using FastRsync.Diagnostics;

namespace FastRsync.Signature;

/// <summary>
/// Reads the whole signature from <c>stream</c> (left open) on <see cref="ReadSignature"/>;
/// a foreign header, an unknown algorithm or a cut-off record is refused.
/// </summary>
public sealed class SignatureReader(Stream stream, IProgress<ProgressReport>? progressHandler) : ISignatureReader
{
    private const string Operation = "ReadingSignature";

    public FileSignature ReadSignature()
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (!reader.ReadBytes(BinaryFormat.SignatureHeader.Length).AsSpan().SequenceEqual(BinaryFormat.SignatureHeader))
            throw new InvalidDataException("Not a signature file.");
        var hashAlgorithm = SupportedAlgorithms.Hashing.Create(reader.ReadString());
        var rollingChecksum = SupportedAlgorithms.Checksum.Create(reader.ReadString());
        var chunkSize = reader.ReadInt32();
        if (chunkSize <= 0)
            throw new InvalidDataException($"Bad signature chunk size {chunkSize}.");

        var total = stream.CanSeek ? stream.Length : 0;
        var record = new byte[sizeof(int) + sizeof(uint) + hashAlgorithm.HashLength];
        var chunks = new List<ChunkSignature>();
        long offset = 0;
        int read;
        while ((read = stream.ReadAtLeast(record, record.Length, throwOnEndOfStream: false)) > 0)
        {
            if (read < record.Length)
                throw new InvalidDataException("The signature file is truncated.");
            var length = BinaryPrimitives.ReadInt32LittleEndian(record);
            if (length <= 0 || length > chunkSize)
                throw new InvalidDataException($"Bad signature chunk length {length}.");
            chunks.Add(new ChunkSignature(offset, length, BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(sizeof(int))),
                record.AsSpan(sizeof(int) + sizeof(uint)).ToArray()));
            offset += length;
            if (chunks.Count % 4096 == 0)
                progressHandler?.Report(new ProgressReport(Operation, stream.CanSeek ? stream.Position : 0, total));
        }
        progressHandler?.Report(new ProgressReport(Operation, total, total));
        return new FileSignature(hashAlgorithm, rollingChecksum, chunkSize, chunks);
    }
}
