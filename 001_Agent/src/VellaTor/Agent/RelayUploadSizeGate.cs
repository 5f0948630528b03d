using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Agent;

/// <summary>
/// Decides before staging whether a file can ever pass the relay's upload size limit, and reads the
/// relay's own size refusals. A file up to the chunk threshold travels in one multipart request and
/// must fit the relay's file ceiling; a larger one travels in chunks and must fit the request
/// ceiling (the lower of this agent's limit and the relay's). An end-to-end encrypted root sends
/// framed bytes, so its wire size is used.
/// </summary>
internal static class RelayUploadSizeGate
{
    /// <summary>Frame size assumed for the wire estimate of an encrypted upload (TBE1: 10-byte header, 33 bytes a frame).</summary>
    private const long AssumedFrameBytes = 1024 * 1024;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> UnattributedRefusals = new(StringComparer.Ordinal);

    /// <summary>The largest request this upload may make: this agent's limit or the relay's, whichever is lower.</summary>
    internal static long RequestCeiling(long maxUploadBytes, string serverUrl)
        => Math.Min(maxUploadBytes, RelayTransferLimits.MaxUploadBytesFor(serverUrl));

    /// <summary>True while a refusal of exactly this length is still recorded for the file against the current ceiling.</summary>
    internal static bool IsRefusedAtStaging(string filePath, long plaintextBytes, long maxUploadBytes, string serverUrl)
        => RelayUploadSizeRefusals.IsRefused(filePath, plaintextBytes, RequestCeiling(maxUploadBytes, serverUrl));

    /// <summary>
    /// True when a file of <paramref name="plaintextBytes" /> can be uploaded under
    /// <paramref name="requestCeiling" />; <paramref name="wireBytes" /> is what it sends.
    /// </summary>
    internal static bool FitsPlaintext(
        long plaintextBytes,
        bool scaledRoot,
        long largeFileChunkThreshold,
        long requestCeiling,
        string relativePath,
        out long wireBytes)
    {
        wireBytes = scaledRoot
            ? checked(10 + plaintextBytes + 33 * Math.Max(1, (plaintextBytes + AssumedFrameBytes - 1) / AssumedFrameBytes))
            : plaintextBytes;
        if (wireBytes <= largeFileChunkThreshold)
            return wireBytes <= Math.Min(requestCeiling, RelayTransferLimits.EffectiveMaxUploadBytes);
        return wireBytes <= requestCeiling;
    }

    /// <summary>
    /// Reads a 413 body as the relay's own size verdict: the limit it advertises
    /// (<c>maxUploadBytes</c>) and, when given, the size it measured (<c>fileSizeBytes</c>,
    /// <c>sizeBytes</c> or <c>requestBytes</c>). False for any other body.
    /// </summary>
    internal static bool TryReadRelaySizeRefusal(string body, out long limitBytes, out long? fileBytes)
    {
        limitBytes = 0;
        fileBytes = null;
        if (string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("maxUploadBytes", out var limit)
                || limit.ValueKind != JsonValueKind.Number
                || !limit.TryGetInt64(out limitBytes)
                || limitBytes <= 0)
                return false;
            foreach (var name in new[] { "fileSizeBytes", "sizeBytes", "requestBytes" })
            {
                if (root.TryGetProperty(name, out var size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var bytes) && bytes >= 0)
                {
                    fileBytes = bytes;
                    break;
                }
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Notes a 413 that did not come from the relay's size check and defers the content with the
    /// unattributed-refusal backoff; true once the same path and content were refused often enough
    /// (<see cref="UnattributedUploadRefusalBackoff.CardAfterRefusals" />) to be named on the card.
    /// </summary>
    internal static bool RecordUnattributedRefusal(string relativePath, string contentHash, DateTimeOffset now)
    {
        UnattributedUploadRefusalBackoff.Defer(relativePath, contentHash, now);
        var key = relativePath + "\n" + contentHash;
        lock (Gate)
        {
            if (UnattributedRefusals.Count >= 4096 && !UnattributedRefusals.ContainsKey(key))
                UnattributedRefusals.Clear();
            var count = UnattributedRefusals.TryGetValue(key, out var seen) ? seen + 1 : 1;
            UnattributedRefusals[key] = count;
            return count >= UnattributedUploadRefusalBackoff.CardAfterRefusals;
        }
    }
}
