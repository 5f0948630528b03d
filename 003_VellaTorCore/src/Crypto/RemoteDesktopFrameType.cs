/*
 * Remote desktop frame types backed by a byte; zero names no frame type.
 */
namespace VellaTor.Core.Crypto;

public enum RemoteDesktopFrameType : byte
{
    Data = 1,
    Close = 2,
    Keepalive = 3
}
