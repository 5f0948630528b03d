using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Which notice a catalog refresh gets for the active folder (pure decision for tests).</summary>
public readonly record struct DeviceListHomeReaction(
    bool ShowSignedOutNotice,
    bool RaiseSessionExpiredBanner);

/// <summary>What to do with the active-folder selection after an access denial (pure decision for tests).</summary>
public readonly record struct ActiveFolderReconcileResult(
    ActiveFolderReconcileAction Action,
    string? NewFolderId);

/// <summary>
/// All members are pure functions of their arguments, so each decision can be tested without the
/// UI.
/// </summary>
public static class DeviceListHomePresenter
{
    /// <summary>
    /// Home device-list catalog refresh outcomes. A no-token result raises the notices only when
    /// folders are configured; an explicit auth rejection always raises them.
    /// </summary>
    public static DeviceListHomeReaction Reaction(DeviceCatalogRefreshResult result, bool hasConfiguredFolders) => result switch
    {
        DeviceCatalogRefreshResult.NoToken =>
            new DeviceListHomeReaction(
                ShowSignedOutNotice: hasConfiguredFolders,
                RaiseSessionExpiredBanner: hasConfiguredFolders),
        DeviceCatalogRefreshResult.AuthRejected =>
            new DeviceListHomeReaction(
                ShowSignedOutNotice: true,
                RaiseSessionExpiredBanner: true),
        _ => new DeviceListHomeReaction(ShowSignedOutNotice: false, RaiseSessionExpiredBanner: false),
    };

    /// <summary>
    /// Whether a catalog refresh result should clear the device roster.
    /// An explicit auth rejection always clears it; a no-token result clears it only when there is
    /// no live account session. A per-folder access denial never clears the whole roster.
    /// </summary>
    public static bool ShouldClearRoster(DeviceCatalogRefreshResult result, bool hasLiveAccountSession = false) => result switch
    {
        DeviceCatalogRefreshResult.AuthRejected => true,
        DeviceCatalogRefreshResult.FolderAccessDenied => false,
        DeviceCatalogRefreshResult.NoToken => !hasLiveAccountSession,

        _ => false,
    };

    /// <summary>
    /// Classifies a no-token Home catalog pass for device-list state.
    /// </summary>
    /// <param name="hasLiveAccountSession">This launcher still holds a valid account token.
    /// A live session means the device is signed in but has no folder roster; otherwise the state is a
    /// fresh start when there is neither a persisted identity nor configured folders, and signed out
    /// when there is either.
    /// </param>
    public static NoTokenDeviceListState ClassifyNoToken(
                bool hasLiveAccountSession,
                bool hasPersistedIdentity,
                bool hasConfiguredFolders) => (hasLiveAccountSession, hasPersistedIdentity || hasConfiguredFolders) switch
                {
                    (false, false) => NoTokenDeviceListState.FreshStart,
                    (false, true) => NoTokenDeviceListState.SignedOut,
                    (true, _) => NoTokenDeviceListState.SignedInNoFolderRoster,
                };

    /// <summary>
    /// Decides what happens to the active folder selection after an access denial.
    /// Keeps the current folder while it is still live; parks a received folder with no access;
    /// otherwise switches to the first live folder, or reports that no live folders remain.
    /// </summary>
    public static ActiveFolderReconcileResult ReconcileActiveFolderOnAccessDenied(
        string currentFolderId,
        IReadOnlyList<string> liveFolderIds,
        bool currentFolderIsReceived = false)
    {
        // A null or whitespace-only current id becomes empty and never counts as a match or as a
        // received folder.
        string current = (currentFolderId ?? string.Empty).Trim();
        // Null, blank and padded ids are dropped or trimmed, so " a " and "a" count as the same
        // live folder.
        var live = (liveFolderIds ?? Array.Empty<string>())
            .Select(f => (f ?? string.Empty).Trim())
            .Where(f => f.Length > 0)
            .ToList();

        // The match is ordinal, so ids differing only in case are different folders.
        if (current.Length > 0 && live.Any(id => string.Equals(id, current, StringComparison.Ordinal)))
        {
            return new ActiveFolderReconcileResult(ActiveFolderReconcileAction.KeepCurrent, null);
        }

        // A received folder that lost access is parked; no other folder is promoted in its place.
        if (current.Length > 0 && currentFolderIsReceived)
        {
            // This is checked before the live list, so a received folder is parked even when other
            // live folders exist.
            return new ActiveFolderReconcileResult(ActiveFolderReconcileAction.ParkNoAccess, null);
        }

        // After filtering, null here means no usable live id remains, not that an entry was null.
        string? firstLive = live.FirstOrDefault();
        if (firstLive is null)
        {
            return new ActiveFolderReconcileResult(ActiveFolderReconcileAction.NoLiveFolders, null);
        }

        // The first live id is taken in the order given, so callers decide the priority by how
        // they order the list.
        return new ActiveFolderReconcileResult(ActiveFolderReconcileAction.SwitchToLiveFolder, firstLive);
    }

    /// <summary>
    /// Picks the folder for an account link invite.
    /// Current selection wins when it is among <paramref name="liveFolderIds"/>; otherwise the first live id;
    /// else the current id as last resort, or null when that is empty too.
    /// </summary>
    public static string? SelectFolderForAccountLinkInvite(
        string currentFolderId,
        IReadOnlyList<string> liveFolderIds)
    {
        // The same trimming and filtering as the access-denied reconcile, so both decisions agree
        // on what counts as live.
        string current = (currentFolderId ?? string.Empty).Trim();
        var live = (liveFolderIds ?? Array.Empty<string>())
            .Select(f => (f ?? string.Empty).Trim())
            .Where(f => f.Length > 0)
            .ToList();

        if (current.Length > 0 && live.Any(id => string.Equals(id, current, StringComparison.Ordinal)))
        {
            return current;
        }

        string? firstLive = live.FirstOrDefault();
        if (firstLive is not null)
        {
            return firstLive;
        }

        // A current id that is no longer live is still returned as a last resort; for example
        // current "x" with live [] gives "x", and current "" with live [] gives null.
        return current.Length > 0 ? current : null;
    }

    /// <summary>
    /// Resource key for the text shown while joining through a valid invite.
    /// </summary>
    public static string SelectInviteValidJoiningKey(bool isAccountLinkAttempt) =>
        isAccountLinkAttempt
            ? "Main_InviteValidJoiningDevice"
            : "Main_InviteValidJoining";
}
