/*
 * Declares the request bodies for contact-clipboard claim, copied and revision calls, a holder for
 * a parsed multipart offer, and a reader that buffers a JSON offer body up to a byte limit.
 */
namespace VellaTor.Server.ContactClipboard;

using Microsoft.AspNetCore.WebUtilities;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// Bundles the parsed offer metadata with the multipart reader and its content section, so
    /// reading can continue from that section.
    /// </summary>
    private sealed record ContactClipboardOfferMultipartPreamble(ContactClipboardOfferCreateRequest Metadata,
        MultipartReader Reader, MultipartSection ContentSection, int ContentLength);

    internal sealed record ContactClipboardClaimRequest(string? ApplyAttemptId, long ExpectedRevision,
        string? ExpectedEnvelopeDigest);

    internal sealed record ContactClipboardCopiedRequest(string? ApplyAttemptId, string? ClaimToken,
        ulong AppliedAtUnixMs, string? ReceiptSignature, uint? AppliedFormat = null);

    internal sealed record ContactClipboardRevisionRequest(long ExpectedRevision);

    /// <summary>
    /// Returns every byte of the stream, or null once the total would pass maxBytes; exactly
    /// maxBytes is accepted.
    /// </summary>
    private static async Task<byte[]?> ReadOfferJsonBodyWithinAsync(int maxBytes, Stream input,
        CancellationToken cancellationToken)
    {
        await using MemoryStream buffer = new(Math.Min(maxBytes, 4096));
        byte[] chunk = new byte[Math.Min(maxBytes + 1, 8192)];
        while (true)
        {
            int read = await input.ReadAsync(chunk, cancellationToken);
            if (read == 0)
            {
                return buffer.ToArray();
            }

            // With maxBytes 10, reads of 6 then 5 bytes give 11, so it returns null and the rest
            // of the input is never read.
            if (buffer.Length + read > maxBytes)
            {
                return null;
            }

            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
        }
    }
}
