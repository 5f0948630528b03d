/*
 * Turns a device-list load failure reason into a fixed title plus a recovery hint for the user,
 * one hint per reason.
 */
namespace VellaTor.Launcher.Cross.Controls;

public static class DeviceListErrorPresenter
{
    /// <summary>
    /// Every case returns this same title, so only the hint differs between reasons.
    /// </summary>
    public const string Title = "Couldn't load devices";

    public static (string Title, string Hint) Describe(DeviceListErrorReason reason)
    {
        switch (reason)
        {
            case DeviceListErrorReason.NoServer:
                return (Title, "Set the server URL in Settings, then try again.");

            case DeviceListErrorReason.NotSignedIn:
                return (Title, "This device isn't signed in to the folder yet. Restart the app or re-link this device.");

            case DeviceListErrorReason.SessionRejected:
                return (Title, "This device's session expired or was revoked. Restart the app or re-link this device.");

            case DeviceListErrorReason.FolderMissing:
                return (Title, "The sync folder was moved, renamed, or deleted. Restore it or re-add the folder.");

            // Any reason not matched above, including undefined enum values, gets the generic
            // connection hint.
            default:
                return (Title, "Check your connection and try again.");
        }
    }
}
