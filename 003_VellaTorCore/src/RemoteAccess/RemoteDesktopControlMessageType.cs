/*
 * Closed set of eight remote-desktop control message kinds, numbered by declaration order.
 */
namespace VellaTor.Core.RemoteAccess;

public enum RemoteDesktopControlMessageType
{
    Capability,
    Offer,
    Reject,
    Lease,
    Abort,
    Ping,
    Pong,
    Error,
}
