/*
 * Helpers for delta handling on the server. One looks up the stored wire size of a file record,
 * preferring a cached value over a storage descriptor. The other turns any source stream into a
 * seekable stream of exactly the expected length. A non-seekable source is copied into a
 * length-capped scratch stream, which the caller then owns, and the source is disposed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Storage;
static class ServerDeltaStreams
{
    internal static async Task<long?> GetStoredWireSizeAsync(
        FileRecord record,
        IBlobStorage storage,
        CancellationToken cancellationToken)
    {
        if (record.WireSizeBytes is { } cached)
        {
            // A cached negative size yields null without querying storage. For example, a cached
            // -1 returns null at once.
            return cached >= 0 ? cached : null;
        }

        var descriptor = await storage.GetDescriptorAsync(record.StoredFileName, cancellationToken);
        return descriptor is { LengthBytes: >= 0 } ? descriptor.LengthBytes : null;
    }

    /// <summary>
    /// Returns a seekable stream without buffering an arbitrary source in memory. A seekable source is
    /// returned itself; otherwise the source is copied to a private scratch stream and then disposed.
    /// </summary>
    internal static async Task<Stream> EnsureSeekableReadStreamAsync(
        Stream source,
        string? tempDirectory,
        string tempNamePrefix,
        long expectedSizeBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedSizeBytes);
        if (source.CanSeek)
        {
            // A seekable source is checked and rewound, then returned without being disposed,
            // because the caller keeps ownership.
            if (source.Length != expectedSizeBytes)
            {
                throw new ServerDeltaBaseSizeMismatchException(expectedSizeBytes, source.Length);
            }
            source.Position = 0;
            return source;
        }
        if (string.IsNullOrWhiteSpace(tempDirectory))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(tempDirectory));
        }

        Stream retainedSource = source;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var output = ServerDeltaScratchStream.Create(tempDirectory!, expectedSizeBytes);
            try
            {
                try
                {
                    // The scratch stream's cap equals expectedSizeBytes, so a source longer than
                    // expected fails on the first write that crosses the cap.
                    await source.CopyToAsync(output, cancellationToken);
                }
                catch (ServerDeltaOutputLimitException ex)
                {
                    // ActualLength here is the end of the rejected write, not the source's full
                    // length. For example, position 800 plus a 400-byte chunk reports 1200 against
                    // an expected 1000.
                    throw new ServerDeltaBaseSizeMismatchException(expectedSizeBytes, ex.AttemptedLength);
                }
                // A source shorter than expected is only caught here, after the copy.
                if (output.Length != expectedSizeBytes)
                {
                    throw new ServerDeltaBaseSizeMismatchException(expectedSizeBytes, output.Length);
                }
                await output.FlushAsync(cancellationToken);
                output.Position = 0;
                return output;
            }
            catch
            {
                // Disposing the scratch stream on failure deletes its file and lease directory.
                await output.DisposeAsync();
                throw;
            }
        }
        finally
        {
            // Only the non-seekable path reaches this finally, so the source is disposed after a
            // copy whether it succeeded or failed.
            if (retainedSource is not null)
                await retainedSource.DisposeAsync();
        }
    }
}

internal sealed class ServerDeltaBaseSizeMismatchException : IOException
{
    public ServerDeltaBaseSizeMismatchException(long expectedLength, long actualLength)
        : base("Delta base payload length does not match its stored wire size.")
    {
        ExpectedLength = expectedLength;
        ActualLength = actualLength;
    }

    internal long ExpectedLength { get; }
    internal long ActualLength { get; }
}
