/*
 * Captures the authority for restoring a held removal and rechecks it before use. Capture pairs
 * the folder's full path with a download-finalization startup owner, built over an instance lease,
 * and an upload-conflict session. IsCurrent then requires that the session is complete and still
 * current, the owner validates, and the root identity is unchanged. RequireCurrent turns any lapse
 * into HeldRestoreAuthorizationChangedException, an IOException. The records below carry a held
 * path with its quarantine entry, and the fields an authorization is matched against.
 */
using System.ComponentModel;
using System.IO;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

namespace VellaTor.Agent;

internal sealed record HeldRemovalRestoreScope(
    string FolderRoot,
    string RootIdentity,
    UploadConflictRecoveryScope Session,
    DownloadFinalizationRecovery.StartupOwner Custody)
{
    internal string StorageKey => Session.StorageKey;

    internal static HeldRemovalRestoreScope Capture(
        string folderRoot,
        string downloadsRoot,
        FileStream instanceLease,
        UploadConflictRecoveryScope session)
    {
        var custody = new DownloadFinalizationRecovery.StartupOwner(
            folderRoot,
            downloadsRoot,
            instanceLease);
        return new HeldRemovalRestoreScope(
            Path.GetFullPath(folderRoot),
            custody.RootIdentity,
            session,
            custody);
    }

    internal bool IsCurrent()
    {
        if (!Session.IsComplete ||
            !UploadOperationConflictRecovery.IsCurrentScope(Session))
        {
            return false;
        }

        try
        {
            Custody.Validate();
            return string.Equals(
                RootIdentity,
                RootedInboundMutation.CaptureRootIdentity(FolderRoot),
                StringComparison.Ordinal);
        }
        catch (Exception ex) when (
            ex is IOException or
            UnauthorizedAccessException or
            InvalidOperationException or
            Win32Exception)
        {
            // I/O, access, invalid-operation and Win32 failures here mean the scope is not current
            // rather than an error; any other exception still propagates.
            return false;
        }
    }

    internal void RequireCurrent(CancellationToken cancellationToken)
    {
        // Cancellation is checked first, so a cancelled call throws OperationCanceledException
        // even when the scope has also lapsed.
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrent()) throw new HeldRestoreAuthorizationChangedException();
    }
}

internal sealed class HeldRestoreAuthorizationChangedException : IOException
{
    internal HeldRestoreAuthorizationChangedException()
        : base("Held restore authorization is no longer current.")
    {
    }
}

internal sealed record HeldRestoreTarget(
    string RelativePath,
    AuthorizationQuarantineEntry Hold);

internal sealed record HeldRestoreAuthorization(
    string RelativePath,
    string RequestId,
    string GroupId,
    string AnchorPath,
    long AnchorRevision,
    string AnchorIncarnation,
    long? TargetRevision,
    string TargetIncarnation,
    string ScopeKey,
    string RootIdentity,
    int Epoch,
    string AnchorMutationKind);
