// Stands in for FastRsyncNet (no registry here serves it): rebuilds the new file from the basis and a delta.
using System.IO.Hashing;

namespace FastRsync.Delta;

/// <summary>
/// Writes the new file to the output front to back (the output need not seek; the basis must).
/// The rebuilt bytes are hashed as they go and must match the hash the delta closes with:
/// a basis other than the one the delta was built against is refused.
/// </summary>
public sealed class DeltaApplier(int readBufferSize)
{
    public void Apply(Stream basisFileStream, IDeltaReader delta, Stream outputStream)
    {
        var buffer = new byte[readBufferSize];
        var written = new XxHash3();
        var expected = delta.Apply(
            data =>
            {
                outputStream.Write(data.Span);
                written.Append(data.Span);
            },
            (offset, length) =>
            {
                basisFileStream.Seek(offset, SeekOrigin.Begin);
                while (length > 0)
                {
                    var read = basisFileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read == 0)
                        throw new InvalidDataException("The basis file is shorter than the delta expects.");
                    outputStream.Write(buffer, 0, read);
                    written.Append(buffer.AsSpan(0, read));
                    length -= read;
                }
            });
        if (!written.GetCurrentHash().AsSpan().SequenceEqual(expected))
            throw new InvalidDataException("The rebuilt file does not match the delta's hash (wrong basis file?).");
    }
}
