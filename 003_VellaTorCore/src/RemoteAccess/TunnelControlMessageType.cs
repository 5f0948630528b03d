/*
 * Closed set of five tunnel control message kinds, numbered 0 to 4.
 */
namespace VellaTor.Core.RemoteAccess;

public enum TunnelControlMessageType
{
    Hello,
    Dial,
    Ping,
    Pong,
    Error,
}
