using System.IO;
using System.Net.Http;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal partial class OwnBatchTransferClient
{
    private static readonly JsonDocumentOptions ResponseJson = new() { MaxDepth = 32 };

    /// <summary>
    /// Reads a relay reply of at most <paramref name="maximumBytes"/> bytes as JSON. A refusal
    /// throws <see cref="ManualTransferE2eHttpException"/> with the body's code (or its relay
    /// backpressure code, or the bare status); an empty success reads as an empty object; a
    /// success body over the cap or not JSON throws <see cref="InvalidDataException"/>.
    /// </summary>
    protected async Task<JsonElement> ReadResponseAsync(HttpResponseMessage response, CancellationToken ct, int maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(response);
        byte[] payload;
        try
        {
            payload = await ReadBoundedAsync(response.Content, maximumBytes, ct).ConfigureAwait(false);
        }
        catch (InvalidDataException) when (!response.IsSuccessStatusCode)
        {
            // An oversized refusal body still reports the refusal, only without its code.
            throw new ManualTransferE2eHttpException(response.StatusCode);
        }

        JsonElement body = default;
        if (payload.Length > 0)
        {
            try
            {
                using var document = JsonDocument.Parse(payload, ResponseJson);
                body = document.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                if (response.IsSuccessStatusCode)
                    throw new InvalidDataException("The relay reply is not valid JSON.", ex);
            }
        }

        if (!response.IsSuccessStatusCode)
        {
            string? code = null;
            if (body.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "code", "error" })
                {
                    if (body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(value.GetString()))
                    {
                        code = value.GetString();
                        break;
                    }
                }
                code ??= ReadRelayBackpressureCode(response.StatusCode, body);
            }
            throw new ManualTransferE2eHttpException(response.StatusCode, string.IsNullOrWhiteSpace(code) ? null : code);
        }

        if (body.ValueKind == JsonValueKind.Undefined)
        {
            using var empty = JsonDocument.Parse("{}");
            return empty.RootElement.Clone();
        }
        return body;
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        if (content.Headers.ContentLength is > 0 and var length && length > limit)
            throw new InvalidDataException("The relay reply exceeds its size limit.");
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            // Checked before the write, so the buffer never grows past the limit.
            if (output.Length > limit - count)
                throw new InvalidDataException("The relay reply exceeds its size limit.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
}
