/*
 * Upload ledger failure kinds, a folder agent's lock state and the transfer direction; the first
 * member of each, None or Unknown, is its default.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum UploadLedgerFailureKind
{
    None,
    OtherAgents,
    Busy,
    TimedOut,
    LedgerLost,
    Other,
    AgentMissing,
    AgentTooOld,
    OwnFolderAgents,
    LedgerUnwritable,
    AgentPathDrift,
    AgentPathDown,
    CorruptInstall,
}

internal enum FolderAgentLockState
{
    Unknown,
    Unlocked,
    Locked,
}

public enum FolderTransferDirection
{
    Unknown,
    Receiving,
    Sending,
}
