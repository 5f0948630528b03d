using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using VellaTor.Core.Storage;

namespace VellaTor.Server;

/// <summary>
/// Finite byte interval selected from a known-length object.
/// </summary>
internal readonly record struct RelayBlobRange(RelayBlobRangeKind Kind, long Offset, long Count)
{
    public static RelayBlobRange Parse(string? rangeHeader, string? ifRangeHeader, long length, string? entityTag = null)
    {
        var full = new RelayBlobRange(RelayBlobRangeKind.Full, 0, length);
        // A missing header or negative length serves the whole object.
        if (string.IsNullOrWhiteSpace(rangeHeader) || length < 0) return full;
        // If-Range must match the strong tag exactly after trimming. A date or a different tag
        // falls back to the full object, and without a tag, If-Range always forces the full
        // object.
        if (!string.IsNullOrWhiteSpace(ifRangeHeader)
            && (entityTag is null || !string.Equals(ifRangeHeader.Trim(), entityTag, StringComparison.Ordinal))) return full;
        if (!RangeHeaderValue.TryParse(rangeHeader, out var header)
            || !StringSegment.Equals(header.Unit, "bytes", StringComparison.OrdinalIgnoreCase)
            || header.Ranges.Count != 1)
        {
            return full;
        }
        var range = header.Ranges.First();
        if (range.From is long from)
        {
            // A reversed range such as 500-100 is treated as invalid and ignored rather than
            // reported as unsatisfiable.
            if (range.To is long lastPosition && lastPosition < from) return full;
            if (from >= length) return new RelayBlobRange(RelayBlobRangeKind.Unsatisfiable, 0, 0);
            // An end past the object is clamped. For length 1000, bytes=900-5000 gives offset 900
            // and count 100.
            var last = Math.Min(range.To ?? length - 1, length - 1);
            return new RelayBlobRange(RelayBlobRangeKind.Partial, from, last - from + 1);
        }
        if (range.To is not long suffixLength) return full;
        // A suffix range of zero, or any suffix on an empty object, is unsatisfiable.
        if (suffixLength == 0 || length == 0) return new RelayBlobRange(RelayBlobRangeKind.Unsatisfiable, 0, 0);
        // An oversized suffix selects the whole object. For length 1000, bytes=-1500 gives offset
        // 0 and count 1000.
        var offset = Math.Max(0, length - suffixLength);
        return new RelayBlobRange(RelayBlobRangeKind.Partial, offset, length - offset);
    }
}

/// <summary>
/// Relay-local description of a single immutable full-object response. This is
/// the server facade over Core's read contract: Core stores the object and
/// names the capability; the relay decides whether this request is a GET/HEAD,
/// owns validators and admission, and records the finalized response byte
/// boundary.
/// </summary>
internal sealed record RelayFullObjectPlan(RelayBlobRange Range, bool LengthKnown, long TotalLength, string? EntityTag)
{
    /// <summary>
    /// Only responses that reach the last byte count as a download, so resumed downloads count once
    /// at the end. Unknown-length responses always count.
    /// </summary>
    public bool CountsAsDownload => !LengthKnown
        || Range.Kind switch
        {
            RelayBlobRangeKind.Full => true,
            RelayBlobRangeKind.Partial => Range.Offset + Range.Count >= TotalLength,
            _ => false,
        };

    public long ServedBytes(long objectSizeWhenUnknown) => LengthKnown ? Range.Count : objectSizeWhenUnknown;
}

internal static class RelayFullObjectDownload
{
    /// <summary>
    /// Short relay identity for a possibly forcibly recreated object. It
    /// mixes logical id, opaque blob identity, length, and mtime. Never expose
    /// or persist an absolute local/object path in an entity tag.
    /// </summary>
    public static string EntityTag(string recordId, BlobObjectDescriptor descriptor)
    {
        var material = string.Join(
            '\n',
            recordId,
            descriptor.BlobName,
            descriptor.LengthBytes.ToString(CultureInfo.InvariantCulture),
            descriptor.LastModifiedUtc.UtcTicks.ToString(CultureInfo.InvariantCulture));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Keeps the first 32 hex characters, which is 128 bits of the SHA-256 hash, lowercased and
        // quoted as a strong tag.
        return "\"" + Convert.ToHexString(bytes)[..32].ToLowerInvariant() + "\"";
    }

    /// <summary>
    /// Parses exactly one lower/mixed-case-agnostic bytes range. Multiple
    /// ranges intentionally degrade to the full object, avoiding a
    /// handcrafted multipart framer.
    /// </summary>
    public static RelayFullObjectPlan Plan(
        string recordId,
        BlobObjectDescriptor descriptor,
        string? rangeHeader,
        string? ifRangeHeader)
    {
        // Without a known length, no tag is produced and any Range header is ignored.
        if (!descriptor.LengthKnown) return new RelayFullObjectPlan(new RelayBlobRange(RelayBlobRangeKind.Full, 0, 0), false, 0, null);
        var tag = EntityTag(recordId, descriptor);
        return new RelayFullObjectPlan(
            RelayBlobRange.Parse(rangeHeader, ifRangeHeader, descriptor.LengthBytes, tag),
            true,
            descriptor.LengthBytes,
            tag);
    }

    public static async Task<Stream> OpenAsync(IBlobStorage storage, string blobName, RelayFullObjectPlan plan, CancellationToken cancellationToken)
    {
        if (plan.Range.Kind == RelayBlobRangeKind.Partial
            && storage is IBlobRangeReader rangeReader)
        {
            return await rangeReader.OpenReadRangeAsync(blobName, plan.Range.Offset, plan.Range.Count, cancellationToken);
        }
        Stream stream = await storage.OpenReadAsync(blobName, cancellationToken);
        if (plan.Range.Kind != RelayBlobRangeKind.Partial || plan.Range.Offset == 0) return stream;
        try
        {
            if (stream.CanSeek)
            {
                // Seeks relative to Current, which equals the offset only if the freshly opened
                // stream starts at position 0.
                stream.Seek(plan.Range.Offset, SeekOrigin.Current);
                return stream;
            }
            byte[] skip = new byte[64 * 1024];
            for (long remaining = plan.Range.Offset; remaining > 0;)
            {
                int read = await stream.ReadAsync(skip.AsMemory(0, (int)Math.Min(skip.Length, remaining)), cancellationToken);
                // A stream shorter than the offset fails instead of serving the wrong bytes.
                if (read == 0) throw new EndOfStreamException("Relay object ended before the requested range.");
                remaining -= read;
            }
            return stream;
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Wraps the already-opened relay object stream in the normal Minimal API
    /// file result after the route has checked anti-forgery/bootstrap, session
    /// ownership, expiry, cancellation and shared read admission. The known
    /// object size +
    /// last-seen mtime produces deterministic HEAD/GET framing; ordinary GET
    /// chunks use the stream-length constructor after telling the response
    /// body which finalized boundary owns download counting.
    /// </summary>
    public static IResult Result(
        Stream body,
        RelayFullObjectPlan plan,
        string fileName,
        DateTimeOffset lastModified,
        Func<Task>? onShortBody = null)
    {
        if (!plan.LengthKnown)
        {
            // Range processing is disabled because a partial response cannot be framed without a
            // total length.
            return Results.File(
                body,
                "application/octet-stream",
                fileName,
                lastModified,
                entityTag: null,
                enableRangeProcessing: false);
        }
        return new RelayBlobFileResult(
            body,
            plan.TotalLength,
            plan.Range,
            fileName,
            lastModified,
            enableRangeProcessing: true,
            entityTag: plan.EntityTag,
            onShortBody: onShortBody);
    }
}
