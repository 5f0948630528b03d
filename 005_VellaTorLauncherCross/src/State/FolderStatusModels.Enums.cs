/*
 * Enumerations for a folder's status: its severity, its tone, the actions offered, how fresh its
 * evidence is, and a local condition. Each enum defaults to its first member.
 */
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.State;

public enum FolderStatusSeverity
{
    Healthy,
    Progress,
    Waiting,
    Attention,
    Choice,
    Info,
    Working,
    CheckingLocalChanges,
}

/// <summary>
/// Tone has its own member order, so its numbers do not match Severity's. For example, Info is 2
/// here but 5 in Severity.
/// </summary>
public enum FolderStatusTone
{
    Healthy,
    Progress,
    Info,
    Waiting,
    Unknown,
    Action,
    Choice,
    Critical,
}

public enum FolderStatusActionId
{
    CheckAgain,
    OpenDevices,
    OpenFolderScope,
    StopSyncingHere,
    OpenFolder,
    ReviewNameProblems,
    ResumeFolder,
    EnableOnThisDevice,
    RestartAgent,
    SignIn,
    ReselectFolder,
    ManageRelayStorage,
    ReviewFilesInUse,
    ShowConflictCopies,
    RevealConflictCopy,
    ReviewLocalChanges,
    RetryAuthorizedChanges,
    KeepLocalOnly,
    RestoreSharedCopy,
    KeepSharedCopiesAndAcknowledgeRemoval,
    OpenRecovery,
    CopyDiagnostics,
    RetrySync,
    SeeForNewDevice,
    ViewSharingStatus,
    AfterMigration,
}

public enum FolderStatusEvidenceFreshness
{
    Current,
    Stale,
    Unavailable,
}

/// <summary>
/// Internal, unlike the other enums in this file. None is the zero value.
/// </summary>
internal enum FolderStatusLocalCondition
{
    None,
    AccessRevoked,
    VoluntaryLeave,
    RootOverlap,
    RootOverlapRestartRequired,
    RootBindingRefused,
    AgentObservationsIncomplete,
}
