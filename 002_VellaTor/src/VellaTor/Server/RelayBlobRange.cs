using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Primitives;

namespace VellaTor.Server;

internal readonly record struct RelayBlobRange(
    RelayBlobRangeKind Kind, long Offset, long Count)
{
    /// <summary>
    /// Evaluates a single byte range against one object-length snapshot. Malformed, multipart,
    /// non-byte, syntactically invalid, and inverted ranges intentionally degrade to a full
    /// representation under RFC 9110; a syntactically valid range whose start cannot match
    /// any byte is HTTP 416. An ETag If-Range mismatch selects the full current body.
    /// </summary>
    public static RelayBlobRange Parse(
        string? rangeHeader, string? ifRangeHeader, long length, string? entityTag = null)
    {
        var full = new RelayBlobRange(RelayBlobRangeKind.Full, 0, length);
        // A negative length never yields a partial or 416 response.
        if (string.IsNullOrWhiteSpace(rangeHeader) || length < 0) return full;
        // If-Range matches only by exact ordinal equality with the trimmed strong tag. A date
        // value, or no tag at all, serves the full body.
        if (!string.IsNullOrWhiteSpace(ifRangeHeader) &&
            (entityTag is null || !string.Equals(
                ifRangeHeader.Trim(), entityTag, StringComparison.Ordinal)))
            return full;
        if (!RangeHeaderValue.TryParse(rangeHeader, out var parsed) ||
            !string.Equals(parsed.Unit.Value, "bytes", StringComparison.OrdinalIgnoreCase) ||
            parsed.Ranges.Count != 1) return full;

        var range = parsed.Ranges.First();
        if (range.From is { } from)
        {
            // An inverted range such as bytes=50-10 degrades to the full body.
            if (range.To is { } to && to < from) return full;
            // A start at or past the end cannot match any byte.
            if (from >= length) return new(RelayBlobRangeKind.Unsatisfiable, 0, 0);
            // Example: for length 100, bytes=90-200 gives offset 90 and count 10.
            var end = Math.Min(range.To ?? length - 1, length - 1);
            return new(RelayBlobRangeKind.Partial, from, end - from + 1);
        }
        // A range with neither bound degrades to the full body.
        if (range.To is not { } suffix) return full;
        // A bytes=-0 range, or any suffix on an empty object, is unsatisfiable.
        if (suffix == 0 || length == 0)
            return new(RelayBlobRangeKind.Unsatisfiable, 0, 0);
        // Example: for length 100, bytes=-30 gives offset 70 and count 30, and bytes=-500 gives
        // offset 0 and count 100.
        var offset = Math.Max(0, length - suffix);
        return new(RelayBlobRangeKind.Partial, offset, length - offset);
    }
}

