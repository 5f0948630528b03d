#nullable enable

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace VellaTor.Server;

/// <summary>
/// Body of a host's device-join denial. A body is OPTIONAL. Only the
/// <c>code_mismatch</c> reason is recognized; any other or missing reason
/// is the generic denial.
/// </summary>
internal static class DeviceJoinDenyIntent
{
    internal const string CodeMismatchReason = "code_mismatch";

    private const int MaxBodyBytes = 1024;

    /// <summary>
    /// Whether the request names a known deny intent out-of-band. A
    /// missing, unreadable, oversized, or non-JSON body is simply "no
    /// intent" — the generic denial — never an error response, so the
    /// endpoint's observable behavior for an empty deny is unchanged.
    /// </summary>
    internal static async Task<bool> IsCodeMismatchAsync(HttpRequest request)
    {
        // Decided from the declared length alone: no length, zero, or more than 1024 bytes means
        // no intent, and the body is never read.
        if (request.ContentLength is not > 0 or > MaxBodyBytes)
        {
            return false;
        }

        try
        {
            // Buffering only: the shared JSON bind still owns validation
            // once the stream is rewound.
            request.EnableBuffering(bufferThreshold: MaxBodyBytes, bufferLimit: MaxBodyBytes);
            // Property matching is case-sensitive, so "Reason" or "REASON" is ignored and yields
            // the generic denial.
            var body = await JsonSerializer.DeserializeAsync<Body>(request.Body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = false,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
            // Ordinal match: "Code_Mismatch" or a null reason is the generic denial.
            return string.Equals(body?.Reason, CodeMismatchReason, StringComparison.Ordinal);
        }
        catch (Exception ex) when (RequestBodyFailure.IsUnreadable(ex))
        {
            // Deny stays valid with no/unknown intent.
            return false;
        }
        finally
        {
            // Runs on success too, so the later JSON bind reads the body from its start. It is
            // skipped when buffering never made the stream seekable.
            if (request.Body.CanSeek)
            {
                request.Body.Position = 0;
            }
        }
    }

    private sealed record Body([property: JsonPropertyName("reason")] string? Reason);
}
