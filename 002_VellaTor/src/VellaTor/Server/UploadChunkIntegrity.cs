using System.Collections.Concurrent;
using System.Security.Cryptography;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;

namespace VellaTor.Server;

/// <summary>
/// The authenticated client has already proven acceptance of those bytes. If the recoverable staged
/// copy later fails integrity or has gone missing, merge must restart rather than materialising the
/// client's successful 200 response into a short revision or deleting the path.
/// </summary>
internal sealed class UploadChunkIntegrityException : IOException
{
    internal UploadChunkIntegrityException(Exception? inner = null)
        : base("An indexed upload chunk is missing or does not match its accepted bytes.", inner)
    {
    }
}

internal static partial class UploadChunkIntegrity
{
    // One reporting key per service session, not per diverging attempt: a peer that retries in a
    // tight loop against a damaged session must not become a telemetry flood.
    private static readonly object NoticeGate = new();
    private static readonly HashSet<string> NoticedSessions = new(StringComparer.Ordinal);

    internal static string AttemptBlobName(string sessionId, int chunkIndex)
    {
        // The random suffix gives each attempt its own blob, so a retried chunk never overwrites
        // bytes from an earlier attempt.
        return $".upload-sessions/{sessionId}/{chunkIndex:D8}-{Guid.NewGuid():N}.part";
    }

    internal static async Task<bool> MatchesAsync(
        IBlobStorage storage,
        UploadSessionChunkRecord chunk,
        CancellationToken cancellationToken)
    {
        try
        {
            // Stream.Null discards the bytes; only the size and hash checks decide the result.
            await CopyVerifiedAsync(storage, chunk, Stream.Null, null, cancellationToken);
            return true;
        }
        catch (UploadChunkIntegrityException)
        {
            return false;
        }
    }

    internal static async Task<long> CopyVerifiedAsync(
        IBlobStorage storage,
        UploadSessionChunkRecord chunk,
        Stream destination,
        IncrementalHash? aggregateHash,
        CancellationToken cancellationToken)
    {
        await using var source = await OpenBoundedAsync(storage, chunk, cancellationToken);
        var buffer = new byte[1024 * 1024];
        using var chunkHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long copied = 0;
        while (copied < chunk.Size)
        {
            // Reads never ask past the indexed size, so a longer blob is caught by the probe
            // below, not hashed.
            var limit = (int)Math.Min(buffer.Length, chunk.Size - copied);
            var read = await source.ReadAsync(buffer.AsMemory(0, limit), cancellationToken);
            if (read <= 0)
            {
                throw new UploadChunkIntegrityException(
                    new EndOfStreamException("Accepted upload chunk ended before its indexed size."));
            }

            chunkHash.AppendData(buffer, 0, read);
            aggregateHash?.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
        }

        // A one-byte probe after exactly Size bytes finds trailing data that would otherwise pass
        // silently.
        if (await source.ReadAsync(new byte[1], cancellationToken) != 0)
        {
            throw new UploadChunkIntegrityException(
                new InvalidDataException("Accepted upload chunk exceeds its indexed size."));
        }

        // Hash is checked only after size; the aggregate and destination have already received the
        // bytes, so callers must discard them when this throws.
        if (!FixedTimeHashEquals(chunkHash, chunk.Sha256))
        {
            throw new UploadChunkIntegrityException();
        }

        return copied;
    }

    internal static void Report(string sessionId)
    {
        lock (NoticeGate)
        {
            if (NoticedSessions.Contains(sessionId))
            {
                return;
            }

            // Bounded: a long-lived instance seeing many damaged sessions must not retain them
            // all. Clearing only re-arms the notice.
            if (NoticedSessions.Count >= 1024)
            {
                NoticedSessions.Clear();
            }

            NoticedSessions.Add(sessionId);
        }

        // Sent outside the lock so telemetry latency never blocks other reporters.
        Telemetry.CaptureNotice(
            "Accepted upload chunk bytes are unavailable or damaged; selective retransmission or a fresh session is required.",
            "server-upload",
            ["upload-chunk-integrity-recovery"]);
    }

    internal static void Clear(string sessionId)
    {
        lock (NoticeGate)
        {
            // Removing the key lets this session report again if its chunks later diverge.
            NoticedSessions.Remove(sessionId);
        }
    }
}
