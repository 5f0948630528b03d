/*
 * Why the device list shows an error, and what it shows when there is no token.
 */
namespace VellaTor.Launcher.Cross.Controls;

public enum DeviceListErrorReason
{
    NoServer,
    NotSignedIn,
    SessionRejected,
    FolderMissing,
    Unreachable,
}

public enum NoTokenDeviceListState
{
    SignedInNoFolderRoster,
    SignedOut,
    FreshStart,
}
