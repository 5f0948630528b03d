/*
 * Builds startup's shared agent session away from the UI thread and gathers, per folder, the
 * written session file and whether it must rejoin. PrepareAsync copies its inputs and runs Prepare
 * on a background task. Prepare checks current() before and after each read and at the end, and
 * re-checks eligible() after each read. A lost generation or a read without a session stops the
 * pass and returns a null session with whatever was gathered so far.
 */
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Prepares startup's shared supervisor session on an off-UI task, with the exact generation and
/// path guards used before startup publishes any result.
/// </summary>
internal static class StartupFolderSessionPreparation
{
    internal static Task<Result> PrepareAsync(
        IReadOnlyList<FolderEntry> folders,
        IReadOnlySet<string> membership,
        string owner,
        string device,
        string relay,
        Func<bool> current,
        Func<string, bool> eligible,
        Func<FolderEntry, string, string, string, bool, Func<bool>, StartupFolderSessionRead> read,
        Action<IReadOnlyList<FolderEntry>>? prepareKeyHandoffs = null)
    {
        // The copies mean the background pass sees the folders and membership as they were at the
        // call, even if the caller edits them later.
        FolderEntry[] snapshot = [.. folders];
        HashSet<string> verifiedMembership = new(membership, StringComparer.Ordinal);
        // LongRunning asks for a dedicated thread because the reads block, and DenyChildAttach
        // stops tasks started inside them from attaching to this one.
        return Task.Factory.StartNew(
            () => Prepare(
                snapshot,
                verifiedMembership,
                owner,
                device,
                relay,
                current,
                eligible,
                read,
                prepareKeyHandoffs),
            CancellationToken.None,
            TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default);
    }

    internal static Result Prepare(
        IReadOnlyList<FolderEntry> folders,
        IReadOnlySet<string> membership,
        string owner,
        string device,
        string relay,
        Func<bool> current,
        Func<string, bool> eligible,
        Func<FolderEntry, string, string, string, bool, Func<bool>, StartupFolderSessionRead> read,
        Action<IReadOnlyList<FolderEntry>>? prepareKeyHandoffs = null)
    {
        // Keyed by folder id and path together, so the same folder at a new path is a separate
        // entry, and a repeated pair keeps the last write.
        var ready = new Dictionary<(string FolderId, string LocalPath), AgentAuthSessionFile>();
        var rejoin = new HashSet<string>(StringComparer.Ordinal);
        AgentAuthSessionFile? session = null;
        foreach (FolderEntry folder in folders)
        {
            if (!current())
            {
                return new Result(null, ready, rejoin, KeyHandoffsPrepared: false);
            }
            if (!eligible(folder.LocalPath))
            {
                continue;
            }

            StartupFolderSessionRead result;
            try
            {
                // The guard lets read abandon its work if the generation changes or this folder's
                // path stops being eligible.
                result = read(folder, owner, device, relay, membership.Contains(folder.FolderId), () =>
                    current() && eligible(folder.LocalPath));
            }
            catch (Exception ex)
            {
                // A throw leaves this folder without a prepared session; the others continue.
                DiagLog.Fail("AUTH", "write-agent-session", "unexpected startup session preparation exception", ex);
                continue;
            }
            if (!current())
            {
                return new Result(null, ready, rejoin, KeyHandoffsPrepared: false);
            }
            // One folder without the shared session defers the whole batch: later folders are not
            // read and no session is returned.
            if (result.Session is null)
            {
                DiagLog.Step("AGENT-START",
                    $"batch-deferred reason=shared-session-unavailable prepared-count={ready.Count}");
                return new Result(null, ready, rejoin, KeyHandoffsPrepared: false);
            }

            // The session is kept even if the folder has just become ineligible, because it is
            // shared; only this folder's own entries are skipped.
            session = result.Session;
            if (!eligible(folder.LocalPath))
            {
                continue;
            }

            if (result.Rejoin)
            {
                rejoin.Add(folder.LocalPath);
            }
            if (result.Written is not null)
            {
                ready[(folder.FolderId, folder.LocalPath)] = result.Written;
            }
        }

        if (!current())
        {
            return new Result(null, ready, rejoin, KeyHandoffsPrepared: false);
        }

        if (prepareKeyHandoffs is not null)
        {
            // Hand off only the folders that have a prepared session and are still eligible.
            prepareKeyHandoffs([
                .. folders.Where(folder =>
                    ready.ContainsKey((folder.FolderId, folder.LocalPath)) && eligible(folder.LocalPath))
            ]);
        }

        // A generation change during the handoff step still withholds the session, while
        // KeyHandoffsPrepared reports only that the callback was given and run.
        return new Result(
            current() ? session : null,
            ready,
            rejoin,
            prepareKeyHandoffs is not null);
    }

    internal sealed record Result(
        AgentAuthSessionFile? Session,
        Dictionary<(string FolderId, string LocalPath), AgentAuthSessionFile> Ready,
        HashSet<string> Rejoin,
        bool KeyHandoffsPrepared = false);
}
