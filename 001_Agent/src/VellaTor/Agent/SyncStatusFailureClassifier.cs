using System.Net;
using System.Net.Sockets;

namespace VellaTor.Agent;

/// <summary>
/// Sorts a failure of a relay call by what the sync status should say about it.
/// </summary>
internal static class SyncStatusFailureClassifier
{
    /// <summary>
    /// True when the relay could not be reached or did not answer: a connection or DNS failure,
    /// a transport read/write failure, a timeout, or a gateway reply (502/503/504) from in front of
    /// it. Such a failure is a short outage, not a verdict on the session or the data.
    /// </summary>
    internal static bool IsServerUnreachable(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case HttpRequestException { StatusCode: null } http when http.InnerException is null or SocketException or IOException or TimeoutException:
                    return true;
                case HttpRequestException { StatusCode: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout }:
                    return true;
                case SocketException:
                case TimeoutException:
                    return true;
                case TaskCanceledException { InnerException: TimeoutException }:
                    return true;
            }
        }
        return false;
    }
}
