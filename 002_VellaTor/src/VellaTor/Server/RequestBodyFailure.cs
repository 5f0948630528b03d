using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace VellaTor.Server;

/// <summary>
/// Tells a request body that could not be read or parsed (malformed JSON, a body over the
/// buffering limit, a connection that broke mid-body) from a server fault. Handlers that only
/// peek at an optional body treat the former as "no body" and go on.
/// </summary>
internal static class RequestBodyFailure
{
    internal static bool IsUnreadable(Exception exception) => exception is
        JsonException
        or BadHttpRequestException
        or DecoderFallbackException
        or InvalidDataException
        or IOException;
}
