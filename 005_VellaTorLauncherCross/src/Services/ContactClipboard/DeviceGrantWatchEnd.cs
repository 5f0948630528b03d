/*
 * Why a watch on a device grant ended, whether it completed or stopped.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum DeviceGrantWatchEnd
{
    Completed,
    Unsupported,
    Retired,
    DeclinedCodeMismatch,
    Closed,
    TimedOut,
}
