/*
 * Internet connectivity statuses and the kinds of connectivity notice.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ConnectivityNoticeKind
{
    Generic,
    NoInternet,
    VellaTorUnreachable,
}

internal enum InternetConnectivityStatus
{
    Reachable,
    Unavailable,
    Indeterminate,
    Unreachable,
}
