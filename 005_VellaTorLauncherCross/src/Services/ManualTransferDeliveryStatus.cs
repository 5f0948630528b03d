/*
 * The delivery status of a manual transfer; Unknown, member zero, is the default.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ManualTransferDeliveryStatus
{
    Unknown,
    Pending,
    Delivered,
    Expired,
    Declined,
    Withdrawn,
    Decrypted,
    Received,
    ReceivedByPreviousDevice,
    Saved,
}
