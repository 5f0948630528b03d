/*
 * Internal enum naming network operations, from change feeds and relay probes to invite, clipboard
 * and contact polls, each pinned to an explicit value from 0 through 18.
 */
namespace VellaTor.Core.Diagnostics;

internal enum TransientNetworkOperation
{
    ChangeFeed = 0,
    InviteDevices = 1,
    InviteJoinRequests = 2,
    RelayFailover = 3,
    RelayUsage = 4,
    RestagePoll = 5,
    FolderDevices = 6,
    ChangeWait = 7,
    RelayHealthProbe = 8,
    PendingInvites = 9,
    ClipboardHistory = 10,
    IncomingPoll = 11,
    ClipboardLatestPoll = 12,
    ClipboardLatestPayload = 13,
    ContactClipboardSentPoll = 14,
    ManualTransferBatchPoll = 15,
    ContactClipboardIncomingPoll = 16,
    ContactsProjection = 17,
    ContactsRefresh = 18,
}
