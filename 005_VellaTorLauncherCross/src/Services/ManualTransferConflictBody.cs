/*
 * Reads the body of an HTTP 409 reply to get a refusal code and an optional account-scope flag. It
 * returns null for any other status, or when the body cannot be read within its limits. Only
 * seekable content of up to 64 KiB is read, and the stream position is restored afterwards. The
 * body is decoded as strict UTF-8, JSON objects with repeated top-level names are rejected, and
 * ManualTransferE2eRefusal extracts the values.
 */
using System.Text;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

internal static class ManualTransferConflictBody
{
    private const int MaxBytes = 64 * 1024;

    internal static async Task<(string Code, bool? AccountAccessScope)?> ReadAsync(
        HttpResponseMessage response,
        CancellationToken ct = default)
    {
        if (response.StatusCode != System.Net.HttpStatusCode.Conflict) return null;
        var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // A stream that cannot seek is refused because its position could not be restored.
        // Remaining content longer than MaxBytes is refused before any reading.
        if (!stream.CanSeek || stream.Length - stream.Position > MaxBytes) return null;
        var originalPosition = stream.Position;
        byte[] buffer;
        int count = 0;
        try
        {
            // The buffer has one spare byte so that content which turns out longer than the limit
            // is caught by the count > MaxBytes check.
            buffer = new byte[MaxBytes + 1];
            while (count < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(count), ct).ConfigureAwait(false);
                if (read == 0) break;
                count += read;
            }
        }
        finally
        {
            // Restoring the position lets later readers of the same content start where this one
            // began.
            if (stream.CanSeek) stream.Position = originalPosition;
        }
        ct.ThrowIfCancellationRequested();
        if (count > MaxBytes) return null;
        try
        {
            // The strict decoder throws DecoderFallbackException on invalid UTF-8; the handler
            // below turns that into null.
            var text = new UTF8Encoding(false, true).GetString(buffer, 0, count).Trim();
            if (text.StartsWith('{'))
            {
                using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // Only top-level property names are checked. A repeated name returns null
                    // before any code is extracted.
                    if (!names.Add(property.Name)) return null;
                }
            }
            var code = ManualTransferE2eRefusal.TryExtractCode(text);
            return code is null
                ? null
                : (code, ManualTransferE2eRefusal.TryExtractAccountScope(text));
        }
        catch (Exception exception) when (
            exception is JsonException or DecoderFallbackException)
        {
            return null;
        }
    }
}
