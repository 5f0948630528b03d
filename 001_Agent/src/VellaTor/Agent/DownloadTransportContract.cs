/*
 * Checks the status and Content-Range metadata of HTTP download responses and streams response
 * bodies into staging streams without ever exceeding a computed byte limit. When
 * PayloadCipher.LooksEncrypted accepts the first bytes, they are treated as a TBE1 framed body. A
 * ten-byte header is then collected, its frame size is read, and a maximum wire length is derived
 * from the logical size. Header bytes already staged by an earlier attempt are combined with the
 * new response, so a resumed download is checked as one body. A violation that more bytes cannot
 * repair raises DownloadPoisonException and truncates the staging stream. Connection and length
 * problems raise DownloadTransportException.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Agent;

/// <summary>
/// Validates server download delivery metadata and streams response bodies
/// into staging files.
/// </summary>
internal static class DownloadTransportContract
{
    /// <summary>
    /// Length of the TBE1 parameter block. Bytes 4 and 5 hold the version and algorithm, and bytes
    /// 6 to 9 hold the little-endian frame size.
    /// </summary>
    private const int TbeHeaderSize = 10;
    /// <summary>
    /// The 17 bytes match the per-frame prefix walked by ValidateUnknownLengthCompletion: 12
    /// uninspected bytes, a final flag and a 4-byte length. The 16 bytes match its trailing skip.
    /// </summary>
    private const int TbeFrameOverhead = 33; // 17-byte header + 16-byte AEAD tag.
    /// <summary>
    /// Upper bound on a declared frame size: 67,108,864 bytes. Larger or non-positive values are
    /// rejected as an invalid header.
    /// </summary>
    private const int MaximumFrameBytes = 64 * 1024 * 1024;
    /// <summary>
    /// 50 MiB, which is 52,428,800 bytes, computed in long arithmetic.
    /// </summary>
    internal const long BatchMaximumBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Returns a plan describing how to write a successful response. A 200 replaces everything, so
    /// the plan holds no resume and offset 0, and a negative Content-Length becomes null. A 206
    /// must start exactly at existingBytes. For example, bytes 100-199/500 with existingBytes 100
    /// gives resume true, offset 100, total 500 and 100 response bytes.
    /// </summary>
    public static DownloadResponsePlan PlanSuccessfulResponse(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength,
        long existingBytes)
    {
        // A negative offset cannot match any Content-Range start, so it is rejected before the
        // status is examined.
        if (existingBytes < 0) throw new ArgumentOutOfRangeException(nameof(existingBytes));
        if (statusCode == HttpStatusCode.OK)
        {
            var normalizedLength = NormalizeLength(contentLength);
            return new DownloadResponsePlan(false, 0, normalizedLength, normalizedLength);
        }

        // Any other 2xx status, such as 204, is refused because its body meaning is unknown.
        if (statusCode != HttpStatusCode.PartialContent)
        {
            throw new DownloadTransportException(
                $"Unexpected successful download status HTTP {(int)statusCode}.");
        }

        // Passing null as the end accepts any end the server chose, but the start must equal
        // existingBytes. The call also proves that From, To and Length are present, which
        // justifies the null-forgiving accesses on the next line.
        var total = RequireSatisfiedRange(contentRange, existingBytes, null);
        // Range ends are inclusive, so 100-199 holds 100 bytes. checked turns an extreme header
        // into OverflowException instead of a wrapped count.
        var responseBytes = checked(contentRange!.To!.Value - contentRange.From!.Value + 1);
        // A missing or negative Content-Length is not compared. Only a declared value that
        // disagrees with the range is fatal.
        if (contentLength.HasValue && contentLength.Value >= 0 && contentLength.Value != responseBytes)
        {
            throw new DownloadTransportException(
                $"Download Content-Length does not match Content-Range: contentLength={contentLength.Value} rangeBytes={responseBytes}.");
        }

        // A 206 that starts at zero is not marked as a resume, even though it is partial.
        return new DownloadResponsePlan(
            existingBytes > 0,
            existingBytes,
            total,
            responseBytes);
    }

    /// <summary>
    /// Picks the denominator for progress reporting. It tries the response plan's length first,
    /// then the expected wire size, then the logical size. Zero and negative values count as
    /// unknown, so (null, 0, 500) gives 500 and (null, null, 0) gives null.
    /// </summary>
    public static long? ProgressWireTotal(
        long? planWireLength,
        long? expectedWireSizeBytes,
        long expectedSizeBytes)
    {
        if (planWireLength is > 0) return planWireLength;
        if (expectedWireSizeBytes is > 0) return expectedWireSizeBytes;
        return expectedSizeBytes > 0 ? expectedSizeBytes : null;
    }

    /// <summary>
    /// Validates the answer to a 0-9 range probe and returns the representation's total length. The
    /// status must be 206 and the total must be positive.
    /// </summary>
    public static long RequireProbeTotal(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength)
    {
        if (statusCode != HttpStatusCode.PartialContent)
        {
            throw new DownloadTransportException(
                $"Range probe returned HTTP {(int)statusCode} instead of 206.");
        }
        // This rejects a missing header, an unknown total (*) and a zero total before the range
        // itself is checked.
        if (contentRange is not { HasLength: true, Length: > 0 })
            throw new DownloadTransportException("Range probe returned an invalid total.");

        // RFC 9110 permits a tiny or empty representation to satisfy a later
        // 0-9 prefix. Ten bytes is the maximum useful probe evidence for both
        // unframed bodies and the minimum non-empty TBE1 whole-file form.
        var expectedBytes = Math.Min(10L, contentRange.Length.Value);
        // The expected end shrinks with small files: a 4-byte representation must answer 0-3/4,
        // while a 500-byte one must answer 0-9/500.
        var total = RequireSatisfiedRange(contentRange, 0, expectedEnd: Math.Min(9L, contentRange.Length.Value - 1));
        // Content-Length is compared against the clamped count, so a 4-byte file must report 4,
        // not 10.
        if (contentLength.HasValue && contentLength.Value >= 0 && contentLength.Value != expectedBytes)
        {
            throw new DownloadTransportException(
                $"Range probe returned Content-Length {contentLength.Value} instead of {expectedBytes}.");
        }
        return total;
    }

    /// <summary>
    /// Validates one 206 chunk of a multi-request download. The range must be exactly
    /// expectedStart-expectedEnd, and the total must equal the total seen earlier.
    /// </summary>
    public static void ValidateChunkResponse(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength,
        long expectedStart,
        long expectedEnd,
        long expectedTotal,
        long? maximumTotalWireLength = null)
    {
        if (statusCode != HttpStatusCode.PartialContent)
        {
            throw new DownloadTransportException(
                $"Chunk range returned HTTP {(int)statusCode} instead of 206.");
        }
        var actual = RequireSatisfiedRange(contentRange, expectedStart, expectedEnd);
        // The size limit is checked before the total comparison, so an oversized total becomes a
        // poison failure instead of an ordinary mismatch. A null or negative maximum disables this
        // check.
        if (maximumTotalWireLength is >= 0 && actual > maximumTotalWireLength.Value)
        {
            throw new DownloadPoisonException(
                "wire-size-limit",
                $"Chunk range total exceeds the framing-aware wire limit: maximum={maximumTotalWireLength.Value} actual={actual}.");
        }
        // A changed total means the representation differs from the one the earlier chunks came
        // from.
        if (actual != expectedTotal)
        {
            throw new DownloadTransportException(
                $"Chunk range total changed: expected={expectedTotal} actual={actual}.");
        }
        // The count is inclusive: a range 0-99 expects 100 bytes.
        var expectedBytes = checked(expectedEnd - expectedStart + 1);
        if (contentLength.HasValue && contentLength.Value >= 0 && contentLength.Value != expectedBytes)
        {
            throw new DownloadTransportException(
                $"Chunk Content-Length does not match requested range: expected={expectedBytes} actual={contentLength.Value}.");
        }
    }

    public static bool IsCompleteUnsatisfiedRange(
        ContentRangeHeaderValue? contentRange,
        long existingBytes)
    {
        return existingBytes >= 0
            && contentRange is { HasRange: false, HasLength: true, Unit: not null }
            && string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase)
            && contentRange.Length == existingBytes;
    }

    /// <summary>
    /// Recognizes a partial byte response that carries a range but no
    /// total representation length.
    /// </summary>
    public static bool HasUnknownTotalPartialRange(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange)
    {
        return statusCode == HttpStatusCode.PartialContent
            && contentRange is { HasRange: true, HasLength: false, Unit: not null }
            && string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the bytes received with an expected wire size. A null or negative expectation means
    /// unknown and is skipped. The id appears only in the message.
    /// </summary>
    public static void RequireWireLength(
        string id,
        long? expectedWireBytes,
        long actualWireBytes)
    {
        if (expectedWireBytes.HasValue
            && expectedWireBytes.Value >= 0
            && actualWireBytes != expectedWireBytes.Value)
        {
            throw new DownloadTransportException(
                $"Download response wire size mismatch id={id} " +
                $"wireExpected={expectedWireBytes.Value} wireActual={actualWireBytes}");
        }
    }

    /// <summary>
    /// TBE1 adds ten header bytes and one 33-byte AEAD envelope per frame;
    /// an empty file still has one frame. A plaintext body is limited to its
    /// logical size. Both limits are byte counts; no network or disk buffer
    /// is sized to the logical file.
    /// </summary>
    public static DownloadWireLimit CalculateWireLimit(
        long logicalBytes,
        ReadOnlySpan<byte> prefix)
    {
        // A prefix shorter than the magic, or one LooksEncrypted rejects, is treated as plaintext.
        // Its limit is then exactly the logical size.
        if (logicalBytes < 0) throw new ArgumentOutOfRangeException(nameof(logicalBytes));
        if (prefix.Length < PayloadCipher.Magic.Length || !PayloadCipher.LooksEncrypted(prefix))
            return new DownloadWireLimit(logicalBytes, false);

        // Only frame version 1 and algorithm 1 are accepted. A matching magic
        // without a complete ten-byte header cannot be framed and is rejected.
        if (prefix.Length < TbeHeaderSize || prefix[4] != 1 || prefix[5] != 1)
        {
            throw new DownloadPoisonException(
                "invalid-framing-header",
                "Encrypted download has a truncated or unsupported TBE1 header.");
        }
        // The frame size is a little-endian int32 at bytes 6 to 9 of the header.
        var frameSize = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(6, 4));
        if (frameSize <= 0 || frameSize > MaximumFrameBytes)
            throw new DownloadPoisonException(
                "invalid-framing-header",
                $"Encrypted download declares an invalid TBE1 frame size ({frameSize}).");

        // The frame count rounds up, with a minimum of one. For logicalBytes 100 and frameSize 40:
        // 2 full frames plus 1 partial gives 3, so the maximum is 10 + 100 + 33×3 = 209. For an
        // empty file: max(1, 0) = 1 frame, so the maximum is 10 + 0 + 33 = 43.
        var fullFrames = logicalBytes / frameSize;
        var storedFrames = Math.Max(
            1,
            fullFrames + (logicalBytes % frameSize == 0 ? 0 : 1));
        try
        {
            // The cast to long keeps the per-frame product in 64 bits. checked turns an overflow
            // near long.MaxValue into the poison failure below instead of a wrapped small limit.
            var maximum = checked(TbeHeaderSize + logicalBytes + (long)TbeFrameOverhead * storedFrames);
            return new DownloadWireLimit(maximum, true);
        }
        catch (OverflowException exception)
        {
            throw new DownloadPoisonException(
                "wire-size-limit",
                "Encrypted download framing exceeds the supported wire-size range.",
                exception);
        }
    }

    /// <summary>
    /// Validates a TBE1 parameter block before caller-supplied request
    /// metadata is used as an allocation or staging-file limit.
    /// </summary>
    public static void ValidateFramingHeader(ReadOnlySpan<byte> prefix)
    {
        // Performs the same header checks as CalculateWireLimit without computing a limit. It
        // returns silently for plaintext or for prefixes too short to show the magic.
        if (prefix.Length < PayloadCipher.Magic.Length || !PayloadCipher.LooksEncrypted(prefix)) return;
        if (prefix.Length < TbeHeaderSize || prefix[4] != 1 || prefix[5] != 1)
            throw new DownloadPoisonException(
                "invalid-framing-header",
                "Encrypted download has a truncated or unsupported TBE1 header.");
        var frameSize = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(6, 4));
        if (frameSize <= 0 || frameSize > MaximumFrameBytes)
            throw new DownloadPoisonException(
                "invalid-framing-header",
                $"Encrypted download declares an invalid TBE1 frame size ({frameSize}).");
    }

    /// <summary>
    /// Array overload that validates the slice bounds and then delegates to the span overload.
    /// </summary>
    public static DownloadWireLimit CalculateWireLimit(
        long logicalBytes,
        byte[] source,
        int offset,
        int count)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Writing the test as offset > Length - count avoids the overflow that offset + count
        // could hit for large values.
        if (offset < 0 || count < 0 || offset > source.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));
        return CalculateWireLimit(logicalBytes, source.AsSpan(offset, count));
    }

    /// <summary>
    /// Reads the first ten bytes (or fewer for a tiny existing staging file)
    /// and restores the stream position afterwards.
    /// </summary>
    public static byte[] ReadStagedPrefix(Stream stagedStream, long stagedBytes)
    {
        // Returns at most ten bytes from the start of the staged stream. It does not need the
        // stream to be readable when nothing is staged.
        ArgumentNullException.ThrowIfNull(stagedStream);
        if (stagedBytes < 0) throw new ArgumentOutOfRangeException(nameof(stagedBytes));
        if (stagedBytes == 0) return Array.Empty<byte>();
        if (!stagedStream.CanRead || !stagedStream.CanSeek)
            throw new DownloadTransportException(
                "Resumable download staging stream is not readable and seekable.");

        var originalPosition = stagedStream.Position;
        // The size is the smallest of 10, the caller's staged count and the actual stream length,
        // so the cast to int cannot truncate. If the stream is shorter than stagedBytes, the
        // stream length wins.
        var buffer = new byte[(int)Math.Min(10, Math.Min(stagedBytes, stagedStream.Length))];

        try
        {
            stagedStream.Position = 0;
            int read = 0;
            while (read < buffer.Length)
            {
                var count = stagedStream.Read(buffer, read, buffer.Length - read);
                if (count == 0) break;
                read += count;
            }
            // If the stream ends early, a shorter copy is returned. Callers get only bytes that
            // were really read.
            return read == buffer.Length ? buffer : buffer[..read];
        }
        finally
        {
            // The position is restored even on failure, so later writes still append where the
            // caller left the stream.
            stagedStream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Reads a server-controlled body with a caller-owned memory bound.
    /// </summary>
    public static async Task<byte[]> ReadResponsePrefixAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // Reads up to maximumBytes from the body into a single buffer and stops there. Any further
        // body bytes stay unread.
        ArgumentNullException.ThrowIfNull(content);
        if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // The whole bound is allocated up front, so maximumBytes sets the memory cost whatever the
        // server sends.
        var result = new byte[maximumBytes];
        // A zero bound returns an empty array without opening the response stream.
        if (maximumBytes == 0) return result;
        await using var source = await OpenResponseStreamAsync("probe", content, cancellationToken);
        int read = 0;
        while (read < result.Length)
        {
            var count = await ReadResponseAsync("probe", source, result.AsMemory(read), cancellationToken);
            // An early end of body returns a trimmed copy holding only the bytes received.
            if (count == 0) return result[..read];
            read += count;
        }
        return result;
    }

    /// <summary>
    /// Streams a server body in bounded reads. When the first bytes look like
    /// TBE1, the multi-frame fields determine the complete allowed wire size
    /// before the remaining body is written.
    /// The expected staged length and response header total bytes remain
    /// independent no-growth stops when present.
    /// </summary>
    public static async Task CopyResponseBodyAsync(
        string id,
        HttpContent content,
        Stream destination,
        long expectedLogicalBytes,
        long alreadyStagedBytes,
        long? expectedResponseBytes,
        long? expectedTotalWireBytes,
        Action<long, bool>? ensureCapacity,
        CancellationToken cancellationToken,
        bool resetDestinationAfterCapacityCheck = false,
        long? logicalBytesForFraming = null,
        bool enforceLogicalSize = true,
        long? maximumWireBytes = null,
        DownloadPayloadRepresentation representation = DownloadPayloadRepresentation.AutoDetect)
    {
        // The arguments are validated before the destination is read. A full-response reset is
        // allowed only with a capacity callback, which must run before anything is truncated.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(destination);
        if (expectedLogicalBytes < 0 || alreadyStagedBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(expectedLogicalBytes));
        if (resetDestinationAfterCapacityCheck && ensureCapacity is null)
        {
            throw new ArgumentException(
                "A full-response staging reset requires a successful capacity preflight.",
                nameof(ensureCapacity));
        }

        // Combine already staged bytes with the start of this response so a
        // TBE1 header split across a resume is read as one header.
        var combinedHeader = ReadStagedPrefix(destination, alreadyStagedBytes);
        // header accumulates staged and new bytes for framing detection. response holds only the
        // header bytes taken from this response, which still need writing to the destination.
        var header = new byte[TbeHeaderSize];
        combinedHeader.CopyTo(header, 0);
        int headerLength = combinedHeader.Length;
        var response = new byte[TbeHeaderSize];
        int headerResponseFill = 0;
        long responseBytes = 0;
        await using (var source = await OpenResponseStreamAsync(id, content, cancellationToken))
        {
        // Header bytes are gathered only while framing is still undecided: fewer bytes than the
        // magic, or a matched magic with fewer than ten bytes. Reading also stops once a declared
        // response length is reached, so the loop never consumes bytes the server did not promise.
        while (DownloadTransportContract.NeedsMoreHeader(
                   header,
                   headerLength,
                   representation)
               && (!expectedResponseBytes.HasValue
                   || expectedResponseBytes.Value < 0
                   || responseBytes < expectedResponseBytes.Value))
        {
            // Only the missing header bytes are requested, clamped to what the response may still
            // send. With 4 bytes staged and a declared response of 3, headerNeed is min(6, 3) = 3.
            var headerNeed = TbeHeaderSize - headerLength;
            if (expectedResponseBytes.HasValue && expectedResponseBytes.Value >= 0)
            {
                headerNeed = (int)Math.Min(headerNeed, expectedResponseBytes.Value - responseBytes);
            }
            if (headerNeed == 0) break;

            var headerRead = await ReadResponseAsync(
                id,
                source,
                response.AsMemory(headerResponseFill, headerNeed),
                cancellationToken);
            // A zero read means the body ended. The checks below decide whether a partial header
            // is fatal.
            if (headerRead == 0) break;
            Array.Copy(response, headerResponseFill, header, headerLength, headerRead);
            headerResponseFill += headerRead;
            headerLength += headerRead;
            responseBytes += headerRead;
        }

        // The magic matched but the header stayed shorter than ten bytes. If the body stopped
        // exactly at its declared length, more bytes cannot exist, so the header is truncated for
        // good. The stream is reset and poison is raised. Otherwise the response ended early and a
        // transport failure is raised.
        if (representation == DownloadPayloadRepresentation.AutoDetect
            && headerLength >= PayloadCipher.Magic.Length
            && IsEncryptedHeader(header, headerLength)
            && headerLength < TbeHeaderSize)
        {
            if ((expectedTotalWireBytes.HasValue && expectedTotalWireBytes.Value >= 0
                    ? alreadyStagedBytes <= expectedTotalWireBytes.Value
                      && responseBytes == expectedTotalWireBytes.Value - alreadyStagedBytes
                    : expectedResponseBytes is { } headerResponseBytes
                      && headerResponseBytes >= 0
                      && responseBytes == headerResponseBytes))
            {
                throw ResetAndCreatePoison(
                    destination,
                    "invalid-framing-header",
                    $"Encrypted download has a truncated TBE1 header id={id}.");
            }
            throw new DownloadTransportException(
                $"Encrypted download response ended before its TBE1 header was complete id={id}.");
        }

        // logicalBytesForFraming lets a caller size the frame limit with a different logical size
        // than the one enforced on the result.
        var framingLogicalBytes = logicalBytesForFraming ?? expectedLogicalBytes;
        DownloadWireLimit wireLimit;
        // A caller-declared plaintext body skips framing detection entirely. Its limit falls back
        // from maximumWireBytes to the expected total wire size to the logical size.
        if (representation == DownloadPayloadRepresentation.Plaintext)
        {
            var plaintextLimit = maximumWireBytes
                ?? expectedTotalWireBytes
                ?? expectedLogicalBytes;
            if (plaintextLimit < 0) throw new ArgumentOutOfRangeException(nameof(maximumWireBytes));
            wireLimit = new DownloadWireLimit(plaintextLimit, false);
        }
        else
        {
            try
            {
                // Passing the combined header means a header split across the staged bytes and
                // this response is judged as one.
                wireLimit = CalculateWireLimit(framingLogicalBytes, header, 0, headerLength);
            }
            catch (DownloadPoisonException)
                when (representation == DownloadPayloadRepresentation.AutoDetect
                    && logicalBytesForFraming is null
                    && !enforceLogicalSize)
            {
                // Without framing metadata, a prefix that only happens to
                // match the TBE1 magic is treated as plaintext.
                var plaintextLimit = maximumWireBytes
                    ?? expectedTotalWireBytes
                    ?? expectedLogicalBytes;
                wireLimit = new DownloadWireLimit(plaintextLimit, false);
                representation = DownloadPayloadRepresentation.Plaintext;
            }
            catch (DownloadPoisonException exception)
            {
                // Any other framing failure truncates the staging stream and raises poison with
                // the same reason.
                throw ResetAndCreatePoison(destination, exception.Reason, exception.Message, exception);
            }
            // When logical size is not enforced, a larger caller-declared byte limit replaces the
            // framing-derived one. The limit is only raised here, never lowered.
            var syntacticWireLimit = maximumWireBytes ?? expectedTotalWireBytes;
            if (!enforceLogicalSize
                && syntacticWireLimit is { } syntacticByteLimit
                && syntacticByteLimit >= 0
                && syntacticByteLimit > wireLimit.MaximumWireLength)
            {
                wireLimit = wireLimit with { MaximumWireLength = syntacticByteLimit };
            }
        }
        // A declared total beyond the limit can never be accepted, so it fails before any body
        // byte is written.
        if (expectedTotalWireBytes.HasValue && expectedTotalWireBytes.Value >= 0
            && expectedTotalWireBytes.Value > wireLimit.MaximumWireLength)
        {
            throw ResetAndCreatePoison(
                destination,
                "wire-size-limit",
                $"Download total exceeds its framing-aware wire limit id={id} " +
                $"maximum={wireLimit.MaximumWireLength} actual={expectedTotalWireBytes.Value}.");
        }
        // The subtraction form avoids overflowing staged + response. The first test guarantees the
        // subtraction cannot go negative.
        if (alreadyStagedBytes > wireLimit.MaximumWireLength
            || responseBytes > wireLimit.MaximumWireLength - alreadyStagedBytes)
        {
            throw ResetAndCreatePoison(
                destination,
                "wire-size-limit",
                $"Download header exceeds its framing-aware wire limit id={id}.");
        }
        // The header loop clamps its reads to the declared length, so this check catches only
        // inconsistent accounting.
        if (expectedResponseBytes.HasValue && expectedResponseBytes.Value >= 0
            && responseBytes > expectedResponseBytes.Value)
        {
            throw new DownloadTransportException(
                $"Download response exceeded its declared body length id={id}.");
        }

        // Capacity is checked with the final limit and the encrypted flag before any write. A
        // callback that throws aborts the download with the destination still untouched.
        ensureCapacity?.Invoke(
            wireLimit.MaximumWireLength,
            wireLimit.IsEncrypted);
        // This reset must follow the capacity check. Truncating first would discard staged data
        // even when capacity then fails.
        if (resetDestinationAfterCapacityCheck)
        {
            // Discard anything beyond the staged prefix before this response
            // is written.
            if (!destination.CanSeek || !destination.CanWrite)
                throw new DownloadTransportException(
                    $"Fresh download staging cannot be safely reset id={id}.");
            // Truncating to alreadyStagedBytes keeps the prefix ReadStagedPrefix just read, and
            // positions the stream so the new bytes follow it.
            destination.SetLength(alreadyStagedBytes);
            destination.Position = alreadyStagedBytes;
        }
        // Header bytes read from this response are written first, keeping the destination byte
        // order identical to the wire order.
        if (headerResponseFill > 0)
        {
            // Only the header bytes read from this response are new; the
            // staged prefix is already in the destination.
            await destination.WriteAsync(response.AsMemory(0, headerResponseFill), cancellationToken);
        }

        // Pool only a bounded response chunk so a server cannot make the agent
        // retain a buffer proportional to its advertised representation.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        // The remaining body is copied in pooled 81,920-byte reads. Each read is checked against
        // the declared length and the limit before it is written, so the destination never grows
        // past either.
        try
        {
            while (true)
            {
                var bytesRead = await ReadResponseAsync(id, source, buffer, cancellationToken);
                if (bytesRead == 0) break;
                // A validated chunk cannot make this addition overflow.
                if (bytesRead > long.MaxValue - responseBytes)
                {
                    throw ResetAndCreatePoison(
                        destination,
                        "wire-size-limit",
                        $"Download body byte count overflowed id={id}.");
                }
                // responseBytes already includes the header bytes from this response, so both
                // checks measure the whole response and not just the loop's portion.
                var nextBytes = responseBytes + bytesRead;
                // The header bytes are already written, so a length relative
                // to this copy's boundary would incorrectly enlarge a resume.
                if (expectedResponseBytes.HasValue && expectedResponseBytes.Value >= 0
                    && nextBytes > expectedResponseBytes.Value)
                {
                    throw new DownloadTransportException(
                        $"Download response exceeded its declared body length id={id}.");
                }
                // The limit covers the whole staged file. Subtracting the staged prefix gives this
                // response's allowance: a limit of 209 with 50 staged bytes lets the response
                // carry 159.
                var maximumBodyLength = wireLimit.MaximumWireLength - alreadyStagedBytes;
                if (nextBytes > maximumBodyLength)
                {
                    throw ResetAndCreatePoison(
                        destination,
                        "wire-size-limit",
                        $"Download body exceeds its framing-aware wire limit id={id} " +
                        $"maximum={wireLimit.MaximumWireLength}.");
                }
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                responseBytes = nextBytes;
            }
        }
        finally
        {
            // The pooled buffer is returned even when a read, a write or a limit check throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // This check runs only when neither a response length nor a total wire length was
        // declared. A plaintext body must then equal the logical size exactly when enforcement is
        // on, and a framed body is walked frame by frame.
        if (!expectedResponseBytes.HasValue && !expectedTotalWireBytes.HasValue)
        {
            // Without any declared length, flush and verify the staged file
            // itself once the body has ended.
            await destination.FlushAsync(cancellationToken);
            if (representation == DownloadPayloadRepresentation.Plaintext)
            {
                if (enforceLogicalSize && destination.Length != expectedLogicalBytes)
                {
                    throw new DownloadTransportException(
                        $"Unknown-length plaintext download size mismatch id={id} " +
                        $"expected={expectedLogicalBytes} actual={destination.Length}.");
                }
            }
            else
            {
                try
                {
                    // The exact-size argument is null when enforcement is off. Frames are then
                    // checked only against framingLogicalBytes and the wire limit.
                    ValidateUnknownLengthCompletion(
                        destination,
                        framingLogicalBytes,
                        enforceLogicalSize
                            ? logicalBytesForFraming ?? expectedLogicalBytes
                            : null);
                }
                catch (DownloadPoisonException exception)
                {
                    throw ResetAndCreatePoison(
                        destination,
                        exception.Reason,
                        exception.Message,
                        exception);
                }
            }
        }
        }
        // This runs after the source is disposed. A body that ended short of its declared length
        // fails here, without resetting the staged bytes.
        if (expectedResponseBytes.HasValue && expectedResponseBytes.Value >= 0
            && responseBytes != expectedResponseBytes.Value)
        {
            throw new DownloadTransportException(
                $"Download response body length mismatch id={id} " +
                $"expected={expectedResponseBytes.Value} actual={responseBytes}.");
        }
    }

    /// <summary>Bounded unknown-length replay body with no response growth.</summary>
    public static async Task CopyBoundedResponseBodyAsync(
        string id,
        HttpContent content,
        Stream destination,
        long maximumBytes,
        long? expectedBytes,
        CancellationToken cancellationToken,
        string? expectedSha256 = null)
    {
        // Copies an unframed body under a hard byte cap. It can optionally require an exact length
        // and a SHA-256 digest.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(destination);
        if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // A declared Content-Length above the cap, or one differing from expectedBytes, fails
        // before the body is opened.
        if (content.Headers.ContentLength is { } declared && declared >= 0
            && (declared > maximumBytes
                || (expectedBytes is >= 0 && declared != expectedBytes.Value)))
        {
            throw new DownloadTransportException(
                $"Download body metadata exceeds its bounded read id={id} maximum={maximumBytes}.");
        }
        await using var source = await OpenResponseStreamAsync(id, content, cancellationToken);
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        long totalBytes = 0;
        // The hash is created only when a digest is expected. An empty or whitespace digest
        // disables hashing.
        using var hash = string.IsNullOrWhiteSpace(expectedSha256) ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (true)
            {
                var bytesRead = await ReadResponseAsync(id, source, buffer, cancellationToken);
                if (bytesRead == 0) break;
                // Both bounds are checked by subtraction before writing. With a cap of 100, 90
                // bytes copied and a read of 20, the check 20 > 10 throws before the read is
                // written.
                if (bytesRead > maximumBytes - totalBytes
                    || (expectedBytes is >= 0 && bytesRead > expectedBytes.Value - totalBytes))
                {
                    throw new DownloadTransportException(
                        $"Download body exceeded its bounded read id={id} maximum={maximumBytes}.");
                }
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                hash?.AppendData(buffer, 0, bytesRead);
                totalBytes += bytesRead;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        // A body shorter than expectedBytes is caught only here, after the stream ends.
        if (expectedBytes is >= 0 && totalBytes != expectedBytes.Value)
            throw new DownloadTransportException(
                $"Download body length mismatch id={id} expected={expectedBytes.Value} actual={totalBytes}.");
        if (hash is not null)
        {
            // The digest is compared as hex text, ignoring case, so either letter case in
            // expectedSha256 matches.
            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new DownloadTransportException(
                    $"Download body hash mismatch id={id} expected={expectedSha256} actual={actual}.");
        }
    }

    // A short 0-9/initial read cannot prove whether the TBE1 magic is real.
    // After the magic matches, however, collecting exactly ten bytes is
    // bounded and definitive; continuing on the first body chunk can treat a
    // malformed encrypted response as plaintext and commit it successfully.
    private static bool NeedsMoreHeader(
        byte[] header,
        int length,
        DownloadPayloadRepresentation representation)
    {
        // A declared plaintext body never waits for header bytes.
        if (representation == DownloadPayloadRepresentation.Plaintext) return false;
        return length < PayloadCipher.Magic.Length
            || (IsEncryptedHeader(header, length) && length < TbeHeaderSize);
    }

    /// <summary>
    /// Fewer bytes than the magic can never count as encrypted.
    /// </summary>
    private static bool IsEncryptedHeader(byte[] header, int length)
        => length >= PayloadCipher.Magic.Length
        && PayloadCipher.LooksEncrypted(header.AsSpan(0, length));

    // Without a declared HTTP length, walk and bound the encrypted frames of
    // the staged file; a plaintext body must not end before its declared
    // logical size.
    private static void ValidateUnknownLengthCompletion(
        Stream stagedStream,
        long framingLogicalBytes,
        long? expectedLogicalBytes)
    {
        // Walks every frame of a staged framed body whose length was never declared. Each frame
        // must have a valid flag and length, and it must fit in the stream. Frames must stop at a
        // final frame with no trailing bytes.
        if (!stagedStream.CanSeek || !stagedStream.CanRead)
            throw new DownloadTransportException("Unknown-length download staging stream cannot be validated.");
        var original = stagedStream.Position;
        try
        {
            var stagedLength = stagedStream.Length;
            stagedStream.Position = 0;
            var magic = new byte[PayloadCipher.Magic.Length];
            // A file shorter than the magic is plaintext by size alone. It is rejected only when
            // shorter than a required logical size.
            if (ReadAvailable(stagedStream, magic) < magic.Length)
            {
                if (expectedLogicalBytes is { } tinyExpected
                    && tinyExpected >= 0
                    && stagedLength < tinyExpected)
                {
                    throw new DownloadTransportException(
                        "Unknown-length download ended before its declared logical size: " +
                        $"expected={tinyExpected} actual={stagedLength}.");
                }
                return;
            }
            if (!PayloadCipher.LooksEncrypted(magic))
            {
                // A plaintext body must not end before its declared logical size.
                if (expectedLogicalBytes is { } plaintextExpected
                    && plaintextExpected >= 0
                    && stagedLength < plaintextExpected)
                {
                    throw new DownloadTransportException(
                        "Unknown-length download ended before its declared logical size: " +
                        $"expected={plaintextExpected} actual={stagedLength}.");
                }
                return;
            }

            // The walk restarts at zero and reads the full ten-byte header. The frame loop then
            // starts at offset 10.
            stagedStream.Position = 0;
            var header = new byte[TbeHeaderSize];
            if (ReadAvailable(stagedStream, header) < header.Length)
                throw new DownloadTransportException(
                    "Unknown-length encrypted download ended inside its TBE1 header.");
            // The limit is computed from the header read from the stream, so it checks the same
            // frame size that governs the walk below.
            var limit = CalculateWireLimit(framingLogicalBytes, header);
            long logicalBytes = 0;
            do
            {
                // Each frame prefix is 17 bytes: 12 bytes not inspected here, a final flag at
                // index 12 and a little-endian int32 frame length at index 13.
                var prefix = new byte[12 + 1 + 4];
                if (ReadAvailable(stagedStream, prefix) < prefix.Length)
                    throw new DownloadTransportException(
                        "Unknown-length encrypted download ended before a complete TBE1 frame prefix.");
                var final = prefix[12];
                if (final > 1)
                    throw new DownloadPoisonException(
                        "invalid-framing-frame",
                        "Encrypted download contains an invalid TBE1 final-frame flag.");
                // The declared frame size is re-read from bytes 6 to 9 of the header. A frame may
                // be shorter than that size but never longer, and a zero length is allowed.
                var frameLength = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(13));
                var declaredFrameSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(6));
                if (frameLength < 0 || frameLength > declaredFrameSize)
                    throw new DownloadPoisonException(
                        "invalid-framing-frame",
                        "Encrypted download contains an invalid TBE1 frame length.");
                var remainingFrameBody = stagedStream.Length - stagedStream.Position;
                // The frame body plus its 16 trailing bytes must already be present. For length 40
                // that is 56 bytes after the prefix.
                var requiredFrameBody = checked(frameLength + 16L);
                if (remainingFrameBody < requiredFrameBody)
                    throw new DownloadTransportException(
                        "Unknown-length encrypted download ended inside a TBE1 frame.");
                stagedStream.Seek(requiredFrameBody, SeekOrigin.Current);
                logicalBytes = checked(logicalBytes + frameLength);
                // The running total is checked after every frame, so excess framing fails as soon
                // as it appears.
                if (logicalBytes > framingLogicalBytes)
                    throw new DownloadPoisonException(
                        "logical-size-mismatch",
                        "Encrypted download framing exceeds the declared logical size: " +
                        $"expected={framingLogicalBytes} actual={logicalBytes}.");
                // For logical 100 and frame size 40, the frames are 40, 40 and a final 20. Each
                // takes 17 + length + 16 bytes, totalling 10 + 73 + 73 + 53 = 209, equal to the
                // wire limit.
                if (final == 1)
                {
                    if (stagedStream.Position != stagedStream.Length)
                        throw new DownloadPoisonException(
                            "invalid-framing-trailing-bytes",
                            "Encrypted download contains bytes after its final TBE1 frame.");
                    if (expectedLogicalBytes is { } exact && exact >= 0 && logicalBytes != exact)
                        throw new DownloadPoisonException(
                            "logical-size-mismatch",
                            "Encrypted download framing does not match its logical size: " +
                            $"expected={exact} actual={logicalBytes}.");
                    if (stagedStream.Length > limit.MaximumWireLength)
                        throw new DownloadPoisonException(
                            "wire-size-limit",
                            "Encrypted download exceeds its framing-aware wire limit: " +
                            $"maximum={limit.MaximumWireLength} actual={stagedStream.Length}.");
                    return;
                }
            } while (stagedStream.Position != stagedStream.Length);
            throw new DownloadTransportException("Unknown-length encrypted download ended before a final TBE1 frame.");
        }
        finally { stagedStream.Position = Math.Min(original, stagedStream.Length); }
    }

    /// <summary>
    /// Fills the buffer until it is full or the stream ends. A return value below buffer.Length
    /// means end of stream.
    /// </summary>
    private static int ReadAvailable(Stream stream, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    // These reads use the request token so a stalled server cannot outlast
    // the caller's deadline. A cancellation that the caller did not request,
    // and any transport read failure, surface as DownloadTransportException.
    private static async Task<Stream> OpenResponseStreamAsync(
        string id,
        HttpContent content,
        CancellationToken cancellationToken)
    {
        try
        {
            return await content.ReadAsStreamAsync(cancellationToken);
        }
        catch (OperationCanceledException exception)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new DownloadTransportException(
                $"Download response body timed out id={id}.",
                exception);
        }
        catch (Exception exception) when (IsTransportReadFailure(exception))
        {
            throw new DownloadTransportException(
                $"Download response body could not be opened id={id}.",
                exception);
        }
    }

    /// <summary>
    /// The same mapping is applied to every body read. A cancellation the caller did not request is
    /// reported as a timeout, and IO or HTTP failures as an interruption.
    /// </summary>
    private static async Task<int> ReadResponseAsync(
        string id,
        Stream source,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        try
        {
            return await source.ReadAsync(buffer, cancellationToken);
        }
        catch (OperationCanceledException exception)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new DownloadTransportException(
                $"Download response body timed out id={id}.",
                exception);
        }
        catch (Exception exception) when (IsTransportReadFailure(exception))
        {
            throw new DownloadTransportException(
                $"Download response body was interrupted id={id}.",
                exception);
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so call sites write throw
    /// ResetAndCreatePoison(...). A non-seekable or read-only destination is left as it is.
    /// </summary>
    private static DownloadPoisonException ResetAndCreatePoison(
        Stream destination,
        string reason,
        string message,
        Exception? innerException = null)
    {
        try
        {
            // SetLength(0) discards every staged byte, including earlier attempts, so a resume
            // cannot reuse data judged invalid.
            if (destination.CanSeek && destination.CanWrite)
            {
                destination.SetLength(0);
                destination.Position = 0;
            }
        }
        catch (Exception resetException) when (resetException is IOException or UnauthorizedAccessException)
        {
            // A failed reset is recorded as the inner exception only when no cause was supplied.
            // Other reset exceptions propagate instead of the poison.
            innerException ??= resetException;
        }
        return new DownloadPoisonException(reason, message, innerException);
    }

    /// <summary>
    /// Returns the total length after proving the header is a byte range starting at expectedStart.
    /// If expectedEnd is given, the range must end exactly there. For example, "bytes 0-9/500" with
    /// start 0 and end 9 returns 500.
    /// </summary>
    private static long RequireSatisfiedRange(
        ContentRangeHeaderValue? contentRange,
        long expectedStart,
        long? expectedEnd)
    {
        // Reject HTTP byte-range-resp(unsatisfied) and every other shape that
        // lacks one complete byte range.
        if (contentRange is not { HasRange: true, HasLength: true, Unit: not null, From: not null, To: not null, Length: not null }
            || !string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase))
        {
            throw new DownloadTransportException(
                "Download response is missing a complete byte Content-Range.");
        }

        var actualStart = contentRange.From.Value;
        var actualEnd = contentRange.To.Value;
        var actualTotal = contentRange.Length.Value;
        // The last two tests reject reversed ranges and totals that do not exceed the end. For
        // example, "bytes 0-9/9" fails because byte 9 cannot exist in a 9-byte file.
        if (actualStart != expectedStart
            || (expectedEnd is not null && actualEnd != expectedEnd.Value)
            || actualEnd < actualStart
            || actualTotal <= actualEnd)
        {
            throw new DownloadTransportException(
                $"Download Content-Range mismatch: expectedStart={expectedStart} expectedEnd={expectedEnd?.ToString() ?? "any"} " +
                $"actual={actualStart}-{actualEnd}/{actualTotal}.");
        }
        return actualTotal;
    }

    private static long? NormalizeLength(long? value)
    {
        // A negative Content-Length is treated the same as a missing one.
        return value.HasValue && value.Value >= 0 ? value : null;
    }

    private static bool IsTransportReadFailure(Exception exception)
    {
        // Only these two types are mapped to transport failures. Any other exception from the
        // response stream propagates unchanged.
        return exception is IOException or HttpRequestException;
    }
}
