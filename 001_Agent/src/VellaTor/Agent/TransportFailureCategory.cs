using System.Net.Http;
using System.Threading.Tasks;

namespace VellaTor.Agent;

/// <summary>
/// Classifies a failed upload or download into a low-cardinality breadcrumb category, so failures
/// can be counted by category from telemetry.
/// </summary>
internal static class TransportFailureCategory
{
    /// <summary>
    /// A stable token: <c>http_&lt;status&gt;</c> for a response status, <c>transport_&lt;error&gt;</c>
    /// for an HTTP request error, <c>timeout</c>, <c>io</c>, or <c>local_unexpected</c>.
    /// </summary>
    public static string For(Exception exception)
    {
        if (exception is HttpRequestException hre)
        {
            // A status code wins over the request error, e.g. a 503 response gives http_503
            // whatever the transport error.
            return hre.StatusCode is { } status
                ? $"http_{(int)status}"
                : hre.HttpRequestError == HttpRequestError.Unknown
                    ? "transport_unknown"
                    : "transport_" + hre.HttpRequestError.ToString().ToLowerInvariant();
        }
        // TaskCanceledException also covers caller cancellation, which is labelled timeout here
        // too.
        if (exception is TaskCanceledException) return "timeout";
        if (exception is IOException) return "io";
        return "local_unexpected";
    }
}
