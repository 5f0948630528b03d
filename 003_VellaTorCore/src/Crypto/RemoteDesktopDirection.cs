/*
 * Remote desktop stream directions; zero, the default value, is InitiatorToTarget.
 */
namespace VellaTor.Core.Crypto;

public enum RemoteDesktopDirection
{
    InitiatorToTarget = 0,
    TargetToInitiator = 1
}
