/*
 * The sources polled for manual transfers, where SentHistory and ReceivedQueue alias Sent and
 * Received, and the reasons a sync start is refused.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ManualTransferPollSource { Sent, Received, Batch, ContactOffers, SentHistory = Sent, ReceivedQueue = Received }

internal enum SyncStartRefusal
{
    None,
    DeviceIdentityBlocked,
    NoFolders,
    NoLiveFolders,
    ServerUrlMissing,
    ServerUrlInvalid,
    NoSession,
    PollIntervalInvalid,
    NoAgentSpawned,
    Faulted,
}
