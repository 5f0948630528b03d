using System.Net;

namespace VellaTor.Core.Resilience;

/// <summary>
/// What one authenticated send ended with. <paramref name="Response"/> is null when no attempt
/// produced a usable response; <paramref name="Status"/> then carries the status to report.
/// </summary>
/// <param name="Response">The final response, owned by the caller.</param>
/// <param name="Status">The final response's status, or the status standing in for none.</param>
/// <param name="Exception">The last transport exception, if an attempt threw.</param>
/// <param name="Attempts">How many attempts were sent.</param>
/// <param name="NoSession">The relay refused the session (401) even after a token refresh.</param>
/// <param name="RetryExhausted">Every allowed attempt failed without a usable response.</param>
/// <param name="TransportFailure">The last attempt failed in transport rather than with a status.</param>
public sealed record AuthenticatedRequestResult(
    HttpResponseMessage? Response,
    HttpStatusCode Status,
    Exception? Exception,
    int Attempts,
    bool NoSession,
    bool RetryExhausted,
    bool TransportFailure)
{
    public bool HasResponse => Response is not null;

    /// <summary>The transport exception's type name, for diagnostics that must not carry its message.</summary>
    public string? TransportErrorType => TransportFailure ? Exception?.GetType().Name : null;
}
