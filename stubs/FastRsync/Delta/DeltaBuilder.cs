// Stands in for FastRsyncNet (no registry here serves it): finds the basis blocks inside a new file and writes the rest as data.
using System.IO.Hashing;
using FastRsync.Hash;
using FastRsync.Signature;

namespace FastRsync.Delta;

/// <summary>
/// rsync's search: a window of one chunk slides over the new file byte by byte with the rolling
/// checksum; where the checksum and then the strong hash equal a basis block, that block becomes
/// a copy command and the window jumps past it; the bytes passed over become data commands.
/// The new file is read once, front to back, through a bounded buffer (it need not seek).
/// </summary>
public sealed class DeltaBuilder
{
    private const int MinBufferSize = 1024 * 1024;

    public void BuildDelta(Stream newFileStream, ISignatureReader signatureReader, IDeltaWriter deltaWriter,
        CancellationToken cancellationToken = default)
    {
        var signature = signatureReader.ReadSignature();
        var chunkSize = signature.ChunkSize;
        var (blocks, tail) = Index(signature);
        var newFileHash = new XxHash3();
        var buffer = new byte[Math.Max(MinBufferSize, chunkSize * 4)];
        int literalStart = 0, position = 0, end = 0;
        var endOfFile = false;
        uint checksum = 0;
        var checksumValid = false;

        while (true)
        {
            // One byte past the window must be at hand to roll it; refill before that runs out.
            if (!endOfFile && end - position <= chunkSize)
            {
                if (position > literalStart)
                    deltaWriter.WriteDataCommand(buffer.AsSpan(literalStart, position - literalStart));
                Buffer.BlockCopy(buffer, position, buffer, 0, end - position);
                end -= position;
                literalStart = position = 0;
                cancellationToken.ThrowIfCancellationRequested();
                var wanted = buffer.Length - end;
                var read = newFileStream.ReadAtLeast(buffer.AsSpan(end), wanted, throwOnEndOfStream: false);
                newFileHash.Append(buffer.AsSpan(end, read));
                end += read;
                endOfFile = read < wanted;
            }
            if (end - position < chunkSize)
                break;

            var window = buffer.AsSpan(position, chunkSize);
            if (!checksumValid)
            {
                checksum = signature.RollingChecksum.Calculate(window);
                checksumValid = true;
            }
            if (Find(blocks, checksum, window, signature.HashAlgorithm) is { } match)
            {
                if (position > literalStart)
                    deltaWriter.WriteDataCommand(buffer.AsSpan(literalStart, position - literalStart));
                deltaWriter.WriteCopyCommand(match.StartOffset, match.Length);
                position += chunkSize;
                literalStart = position;
                checksumValid = false;
                continue;
            }
            if (position + chunkSize == end)
                break;
            checksum = signature.RollingChecksum.Rotate(checksum, buffer[position], buffer[position + chunkSize], chunkSize);
            position++;
        }

        // The basis's short last block can only stand at the very end of the new file.
        var literalEnd = end;
        if (tail is not null && tail.Length <= end - position)
        {
            var last = buffer.AsSpan(end - tail.Length, tail.Length);
            if (signature.RollingChecksum.Calculate(last) == tail.RollingChecksum
                && signature.HashAlgorithm.ComputeHash(last).AsSpan().SequenceEqual(tail.Hash))
                literalEnd = end - tail.Length;
        }
        if (literalEnd > literalStart)
            deltaWriter.WriteDataCommand(buffer.AsSpan(literalStart, literalEnd - literalStart));
        if (literalEnd < end)
            deltaWriter.WriteCopyCommand(tail!.StartOffset, tail.Length);
        deltaWriter.FinishWriting(newFileHash.GetCurrentHash());
    }

    /// <summary>
    /// Full-size blocks by rolling checksum (one entry per distinct content), and the short last
    /// block if the basis ends in one.
    /// </summary>
    private static (Dictionary<uint, List<ChunkSignature>> Blocks, ChunkSignature? Tail) Index(FileSignature signature)
    {
        var blocks = new Dictionary<uint, List<ChunkSignature>>();
        ChunkSignature? tail = null;
        foreach (var chunk in signature.Chunks)
        {
            if (chunk.Length < signature.ChunkSize)
            {
                tail = chunk;
                continue;
            }
            if (!blocks.TryGetValue(chunk.RollingChecksum, out var same))
                blocks[chunk.RollingChecksum] = same = [];
            if (!same.Exists(c => c.Hash.AsSpan().SequenceEqual(chunk.Hash)))
                same.Add(chunk);
        }
        return (blocks, tail);
    }

    private static ChunkSignature? Find(Dictionary<uint, List<ChunkSignature>> blocks, uint checksum,
        ReadOnlySpan<byte> window, IHashAlgorithm hashAlgorithm)
    {
        if (!blocks.TryGetValue(checksum, out var candidates))
            return null;
        var hash = hashAlgorithm.ComputeHash(window);
        return candidates.Find(c => c.Hash.AsSpan().SequenceEqual(hash));
    }
}
