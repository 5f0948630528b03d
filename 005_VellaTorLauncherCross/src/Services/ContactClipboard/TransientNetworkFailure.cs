using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// Throttles normal connectivity loss. TLS/certificate, malformed URI,
// and contract failures intentionally remain visible via their existing
// specific paths: this `HttpRequestException` override cannot own those errors.
internal static class TransientNetworkFailure
{
    private static readonly HashSet<SocketError> TransientSocketErrors = new()
    {
        SocketError.ConnectionReset,
        SocketError.ConnectionRefused,
        SocketError.ConnectionAborted,
        SocketError.HostUnreachable,
        SocketError.TimedOut,
        SocketError.NetworkUnreachable,
        SocketError.NetworkDown,
        SocketError.HostNotFound,
        SocketError.TryAgain,
        SocketError.NoData,
        SocketError.Shutdown,
        SocketError.Interrupted,
        SocketError.NetworkReset,
        SocketError.NotConnected,
        SocketError.HostDown,
    };

    internal static bool TryClassify(Exception ex, out string code)
    {
        // The whole inner-exception chain is walked, so a transient socket error wrapped in an
        // HttpRequestException is still found.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket
                && TransientSocketErrors.Contains(socket.SocketErrorCode))
            {
                // The code embeds the enum name, for example "socket-TimedOut", which gives one
                // failure key per error kind.
                code = "socket-" + socket.SocketErrorCode;
                return true;
            }
        }

        // Only the outer exception is tested here; a TimeoutException that appears only as an
        // inner exception does not count.
        if (ex is TimeoutException)
        {
            code = "timeout";
            return true;
        }

        // A status-less HttpRequestException counts as an outage unless its
        // direct cause is a TLS, state, URI or argument fault, or its chain
        // carries a (non-transient) SocketException.
        var offline = ex as HttpRequestException is { StatusCode: null } outage
            && outage.InnerException is not
                (System.Security.Authentication.AuthenticationException
                or InvalidOperationException
                or UriFormatException
                or NotSupportedException
                or ArgumentException)
            && !HasSocketException(outage);
        if (offline)
        {
            code = "http-request";
            return true;
        }

        // Empty on failure, so callers must check the return value before using the code.
        code = string.Empty;
        return false;
    }

    private static bool HasSocketException(Exception ex)
    {
        // Starts below the top exception; a socket error found here is non-transient, since
        // transient ones already returned earlier.
        for (var current = ex.InnerException; current is not null;
             current = current.InnerException)
        {
            if (current is SocketException) return true;
        }
        return false;
    }
}
