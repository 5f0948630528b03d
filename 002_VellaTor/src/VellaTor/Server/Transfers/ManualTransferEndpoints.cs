namespace VellaTor.Server.Transfers;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

// Shared pieces of the manual transfer routes (single transfers, own-device batches and contact
// batches).

internal static partial class ManualTransferEndpoints
{
    /// <summary>Room on top of the ciphertext for multipart framing and the text fields.</summary>
    internal const long FormOverheadBytes = 65536;

    /// <summary>
    /// Bounds the multipart upload of one admitted item before its form is read: the request
    /// body (where the server still allows changing it) and the form reader are both limited to
    /// the admitted wire length plus <see cref="FormOverheadBytes"/>, with small header, boundary
    /// and field limits, so an upload can never cost more memory or scratch than it was admitted
    /// for. Returns that limit; callers refuse a declared Content-Length above it.
    /// </summary>
    internal static long ApplyManualTransferFormLimits(HttpRequest request, long admittedWireLength)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfNegative(admittedWireLength);
        var maximum = checked(admittedWireLength + FormOverheadBytes);
        if (request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } bodyLimit)
        {
            bodyLimit.MaxRequestBodySize = maximum;
        }

        // The form feature must be installed before the form is first read for these limits to
        // apply. Parts over 64 KiB are buffered to disk, not memory.
        request.HttpContext.Features.Set<IFormFeature>(new FormFeature(request, new FormOptions
        {
            MultipartBodyLengthLimit = maximum,
            MultipartHeadersLengthLimit = 8 * 1024,
            MultipartBoundaryLengthLimit = 128,
            ValueLengthLimit = 32 * 1024,
            ValueCountLimit = 16,
            MemoryBufferThreshold = 64 * 1024
        }));
        return maximum;
    }
}
