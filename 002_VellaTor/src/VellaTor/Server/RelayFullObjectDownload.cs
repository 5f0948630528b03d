/*
 * Serves a relay blob as a whole object or one byte range. Plan builds a strong entity tag from
 * the descriptor and resolves the Range and If-Range headers against that length and tag;
 * OpenAsync then uses the plan to open a stream already positioned at the range start, and Result
 * wraps that stream in the response. When the length is unknown, the range and tag steps are
 * skipped and the full body is sent.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using VellaTor.Core.Storage;
using Microsoft.Extensions.Primitives;

namespace VellaTor.Server;

/// <summary>Immutable-object metadata for a supplied version and its complete response representation.</summary>
internal sealed record RelayFullObjectPlan(
    RelayBlobRange Range, bool LengthKnown, long TotalLength, string? EntityTag)
{
    /// <summary>
    /// A partial range counts only when it reaches the last byte: length 100 with offset 90 and
    /// count 10 gives 100 &gt;= 100, so it counts. Unsatisfiable ranges on a known length never
    /// count.
    /// </summary>
    public bool CountsAsDownload => !LengthKnown ||
        (Range.Kind == RelayBlobRangeKind.Full ||
         Range.Kind == RelayBlobRangeKind.Partial && Range.Offset + Range.Count >= TotalLength);

    /// <summary>
    /// Without a known length the plan's count is 0, so the caller supplies the size.
    /// </summary>
    public long ServedBytes(long objectSizeWhenUnknown) =>
        LengthKnown ? Range.Count : objectSizeWhenUnknown;
}

internal static class RelayFullObjectDownload
{
    /// <summary>
    /// Creates a strong validator from the record id, blob name, object length and the exact
    /// modification ticks, so any ordinary update yields a new tag even when the public
    /// Last-Modified timestamp does not change.
    /// </summary>
    public static string? EntityTag(string recordId, BlobObjectDescriptor descriptor)
    {
        // Newline-joined, culture-invariant fields, so equal metadata always hashes to the same
        // tag.
        var material = string.Join(
            '\n',
            recordId,
            descriptor.BlobName,
            descriptor.LengthBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            descriptor.LastModifiedUtc.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material));
        // The first 32 hex characters keep 128 bits of the SHA-256 digest, lowercased and quoted
        // as a strong tag.
        return $"\"{Convert.ToHexString(digest)[..32].ToLowerInvariant()}\"";
    }

    public static RelayFullObjectPlan Plan(
        string recordId,
        BlobObjectDescriptor descriptor,
        string? rangeHeader,
        string? ifRangeHeader)
    {
        // Without a length, no range can be checked, so Range and If-Range are ignored and no tag
        // is issued.
        if (!descriptor.LengthKnown)
        {
            return new RelayFullObjectPlan(
                new RelayBlobRange(RelayBlobRangeKind.Full, 0, 0), false, 0, null);
        }
        var entityTag = EntityTag(recordId, descriptor)!;
        return new RelayFullObjectPlan(
            RelayBlobRange.Parse(rangeHeader, ifRangeHeader, descriptor.LengthBytes, entityTag),
            true,
            descriptor.LengthBytes,
            entityTag);
    }

    public static async Task<Stream> OpenAsync(
        IBlobStorage storage, string blobName, RelayFullObjectPlan plan, CancellationToken cancellationToken)
    {
        // A range-capable store opens just the requested bytes.
        if (plan.Range.Kind == RelayBlobRangeKind.Partial &&
            storage is IBlobRangeReader rangeReader)
        {
            return await rangeReader.OpenReadRangeAsync(
                blobName, plan.Range.Offset, plan.Range.Count, cancellationToken);
        }

        var stream = await storage.OpenReadAsync(blobName, cancellationToken);
        // A full body or a range starting at zero needs no skipping.
        if (plan.Range.Kind != RelayBlobRangeKind.Partial || plan.Range.Offset == 0) return stream;
        try
        {
            if (stream.CanSeek)
            {
                stream.Seek(plan.Range.Offset, SeekOrigin.Current);
                return stream;
            }
            // A non-seekable stream is read and discarded in 64 KiB chunks up to the offset; an
            // early end throws.
            var buffer = new byte[64 * 1024];
            var remaining = plan.Range.Offset;
            while (remaining > 0)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(
                    0, (int)Math.Min(buffer.Length, remaining)), cancellationToken);
                if (read == 0) throw new EndOfStreamException(
                    "Relay object ended before the requested range.");
                remaining -= read;
            }
            return stream;
        }
        catch
        {
            // On any failure the stream is disposed before rethrowing, so the caller never
            // receives it.
            await stream.DisposeAsync();
            throw;
        }
    }

    public static IResult Result(
        Stream body,
        RelayFullObjectPlan plan,
        string fileName,
        DateTimeOffset lastModified,
        Func<Task>? onShortBody = null)
    {
        // With an unknown length, a plain file result is returned, with no range or tag handling.
        if (!plan.LengthKnown)
        {
            return Microsoft.AspNetCore.Http.Results.File(
                body, "application/octet-stream", fileName, lastModified);
        }
        return new RelayBlobFileResult(
            body, plan.TotalLength, plan.Range, fileName, lastModified,
            rangeCapable: true, entityTag: plan.EntityTag, onShortBody);
    }
}
