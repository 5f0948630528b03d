/*
 * Decides where a joined or accepted shared folder goes on disk, and lets the user rebind an
 * existing folder to another local copy. Join paths first reuse any path already mapped to the
 * same folder id. ResolveIncomingFolderPathCollision then keeps a path that is free or already
 * holds this folder. It returns a unique sibling when the path holds a different live folder or a
 * previous account's parked folder. The interactive variants wrap that result in dialogs and fall
 * back to it if a dialog cannot open; an empty string means no local folder is set up. Rebinding
 * holds a folder-operation lease and a _pendingFolderRebinds entry around the core step, and a
 * finally block releases both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia;
using System.Linq;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Sync;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the default incoming path for an auto-discovered folder from its display name, after
    /// LauncherHelpers sanitises that name.
    /// </summary>
    private static string GetAutoDiscoveredFolderPath(string displayName, string folderId)
    {
        var safeName = LauncherHelpers.GetSafeIncomingFolderName(displayName);
        // If sanitising leaves nothing usable, "Folder-" plus at most the first 8 characters of
        // the id is used instead: id "abc" gives "Folder-abc", and a 40-character id gives only
        // its first 8.
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "Folder-" + folderId[..Math.Min(folderId.Length, 8)];
        return LauncherHelpers.GetDefaultIncomingFolder(safeName);
    }

    /// <summary>
    /// A name counts as a placeholder in three cases: the literal "default-folder", the folder id
    /// itself (both trimmed and case-insensitive), or any run of 16 or more hex digits.
    /// </summary>
    private static bool IsLegacyPlaceholderFolderName(string displayName, string folderId)
    {
        var trimmed = displayName.Trim();
        if (string.Equals(trimmed, "default-folder", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(trimmed, folderId.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        // Uri.IsHexDigit accepts both letter cases, so "0123456789ABCDEF" qualifies; a 15-digit
        // hex name does not, because of the length floor.
        return trimmed.Length >= 16 && trimmed.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Only auto-discovered entries can qualify, so a folder the user named with a hex-like string
    /// is never treated as a placeholder.
    /// </summary>
    private static bool IsLegacyAutoDiscoveredPlaceholder(FolderEntry folder)
        => folder.AutoDiscovered && IsLegacyPlaceholderFolderName(folder.DisplayName, folder.FolderId);

    // Treats the user's configured folders as the source of truth for which mapped roots
    // are occupied.
    private IReadOnlyList<string> ActiveRootPaths(string? excludeFolderId = null)
        => FolderRunnerService.ClaimedRootPaths(_folders, excludeFolderId);

    // Whether a join's destination may still hold a DIFFERENT folder and so needs the
    // collision check before it is persisted.
    //
    // Account-link attempts skip the check. A join that names the EXACT folder already
    // configured at that exact path needs no check either: ResolveIncomingFolderPathCollision
    // would return the path unchanged.
    internal static bool JoinDestinationNeedsCollisionCheck(
        bool isAccountLinkAttempt,
        string destination,
        string folderId,
        IEnumerable<FolderEntry> configuredFolders)
    {
        // A blank destination has nothing to check, so it returns false the same way an
        // account-link attempt does.
        if (isAccountLinkAttempt || string.IsNullOrWhiteSpace(destination))
            return false;

        var path = destination.Trim();
        var id = (folderId ?? string.Empty).Trim();
        // With no id or no folder list, nothing can prove the path already belongs to this folder,
        // so the check is required.
        if (id.Length == 0 || configuredFolders == null)
            return true;

        // The id must match exactly and the trimmed path must match case-insensitively. An entry
        // with the same id at a different path still requires the check.
        return !configuredFolders.Any(folder =>
            string.Equals((folder.FolderId ?? string.Empty).Trim(), id, StringComparison.Ordinal) &&
            string.Equals(folder.LocalPath?.Trim(), path, StringComparison.OrdinalIgnoreCase));
    }

    // A join to a folder this device already has must reuse that folder's mapped path,
    // not create a second '(2)' directory. Without a folder id the proposed path is kept.
    internal static string ResolveJoinDestination(
        string proposedPath,
        string resolvedFolderId,
        IEnumerable<FolderEntry> configuredFolders)
    {
        // Both inputs are trimmed first, so the proposed path is returned trimmed even when no
        // mapping is found.
        var path = (proposedPath ?? string.Empty).Trim();
        var folderId = (resolvedFolderId ?? string.Empty).Trim();
        if (folderId.Length == 0 || configuredFolders == null)
            return path;

        // The first configured entry with this id and a non-blank path wins, and its trimmed path
        // replaces the proposal. Entries of the same id with blank paths are skipped.
        var existing = configuredFolders.FirstOrDefault(folder =>
            string.Equals((folder.FolderId ?? string.Empty).Trim(), folderId, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(folder.LocalPath));
        return existing != null ? existing.LocalPath.Trim() : path;
    }

    /// <summary>
    /// An existing mapping for this id is returned directly, without collision resolution.
    /// Otherwise the proposed path, possibly replaced by a parked path, goes through
    /// ResolveIncomingFolderPathCollision.
    /// </summary>
    internal string ResolveAccountLinkJoinDestination(
        string proposedPath,
        string folderId,
        string approvedUserId)
    {
        // Unlike the static helpers, the stored FolderId is compared untrimmed against the trimmed
        // argument.
        var existing = _folders.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, folderId?.Trim(), StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(folder.LocalPath));
        if (existing != null)
            return existing.LocalPath.Trim();

        // A parked binding only counts when it belongs to the approved user and this folder id,
        // and when ReadBinding on its path still reports the same folder id. After Normalize, the
        // last such binding wins.
        var parked = AccountFolderBindingStore.Normalize(_signedOutFolderBindings)
            .LastOrDefault(binding =>
                string.Equals(binding.UserId, approvedUserId?.Trim(), StringComparison.Ordinal) &&
                string.Equals(binding.Folder.FolderId, folderId?.Trim(), StringComparison.Ordinal) &&
                string.Equals(
                    StarterFolderPlacement.ReadBinding(binding.Folder.LocalPath),
                    binding.Folder.FolderId,
                    StringComparison.Ordinal));
        if (parked != null)
        {
            DiagLog.Step("JOIN",
                "resuming this account's parked folder " + folderId +
                " at its original path " + parked.Folder.LocalPath);
            // The parked path still passes through the collision check below before it is
            // returned.
            proposedPath = parked.Folder.LocalPath;
        }

        return ResolveIncomingFolderPathCollision(proposedPath, folderId);
    }

    // A join aims a NEW local folder at a path; joining a second folder at a path that
    // already holds a different folder creates a separate copy beside it instead.
    private string ResolveIncomingFolderPathCollision(string basePath, string folderId)
    {
        // A path with no live folder that still holds a previous account's parked folder
        // is left alone; the join goes to a fresh sibling instead.
        var occupant = LiveFolderAt(basePath);
        // This branch applies only when no live folder sits at the path. It diverts when
        // HoldsPreviousAccountsFolder finds another account's parked folder there; the joining
        // folder id is passed in and the finder reports which parked folder it saw.
        if (occupant is null &&
            StarterFolderPlacement.HoldsPreviousAccountsFolder(
                basePath,
                ParkedFolderIds(),
                out var previousFolderId,
                folderId))
        {
            // Any configured folder at a candidate makes it taken here, including one with this
            // same id. Paths that exist on disk as a directory or file are skipped too.
            var aside = LauncherHelpers.GetUniqueFolderPath(
                basePath,
                path => Directory.Exists(path) ||
                        File.Exists(path) ||
                        _folders.Any(f => string.Equals(f.LocalPath, path, StringComparison.OrdinalIgnoreCase)));
            ReportPreviousAccountFolderLeftUnsynced("JOIN", basePath, previousFolderId, aside);
            return aside;
        }

        // A free path, or one whose live occupant has this same folder id, is returned unchanged.
        if (occupant is null ||
            string.Equals(occupant.FolderId, folderId, StringComparison.Ordinal))
        {
            return basePath;
        }

        // Unlike the parked-folder branch, entries with the joining folder id are ignored, so this
        // folder's own mapping does not push the sibling further along.
        var sibling = LauncherHelpers.GetUniqueFolderPath(
            basePath,
            path => Directory.Exists(path) ||
                    File.Exists(path) ||
                    _folders.Any(f => !string.Equals(f.FolderId, folderId, StringComparison.Ordinal) &&
                                      string.Equals(f.LocalPath, path, StringComparison.OrdinalIgnoreCase)));
        DiagLog.Step("JOIN",
            $"duplicate join: this profile already has a different folder at '{basePath}', so " +
            $"folder {folderId} is being created separately at '{sibling}'. The two do not share " +
            $"content; if this was meant to be the same folder, remove the duplicate and re-join.");
        // Each duplicate join is also sent as a telemetry notice under a fixed category and key,
        // besides the diagnostic step above.
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "Duplicate join: a joined folder collided with a different folder already at the same " +
            "path, so a separate copy was created alongside it. It starts empty and will wait for a " +
            "donor indefinitely, which reads as broken sync.",
            "launcher-join",
            "launcher-duplicate-join-ghost");
        return sibling;
    }

    // When a join lands on a path already mapped to a different folder, the user chooses
    // whether to keep both, pick another location or decline.
    private async Task<string> ResolveIncomingFolderPathCollisionInteractiveAsync(
        string basePath,
        string folderId,
        string displayName)
    {
        // Configured folders are handed to FindOccupant as MappedFolder records, with null id,
        // path or name replaced by empty strings.
        var occupant = DuplicateJoinResolution.FindOccupant(
            basePath,
            folderId,
            _folders.Select(f => new VellaTor.Core.Folders.MappedFolder(
                f.FolderId ?? string.Empty, f.LocalPath ?? string.Empty, f.DisplayName ?? string.Empty)));
        // With no occupant no dialog is shown. The non-interactive result may still move the path
        // aside for a parked folder.
        if (occupant is null)
            return ResolveIncomingFolderPathCollision(basePath, folderId);

        // The suggestion is computed before the dialog opens, so the sibling shown to the user is
        // the path returned for "keep both".
        var suggestedPath = ResolveIncomingFolderPathCollision(basePath, folderId);
        VellaTor.Core.Folders.DuplicateJoinChoice choice;
        try
        {
            var dialog = new DuplicateJoinDialog(occupant, displayName, suggestedPath);
            await dialog.ShowDialog(this);
            choice = dialog.Choice;
        }
        catch (Exception ex)
        {
            DiagLog.Fail("JOIN", "duplicate-dialog", "could not show the duplicate-join chooser: " + ex.Message);
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                "Duplicate-join chooser failed to open; fell back to creating a separate folder.", ex);
            // If the chooser cannot be shown, the outcome matches "keep both": the suggested
            // sibling is used.
            return suggestedPath;
        }

        switch (choice)
        {
            case VellaTor.Core.Folders.DuplicateJoinChoice.KeepBothAtSuggestedSibling:
                AppendUserLog(
                    $"Join '{displayName}': kept both folders — the joined one was created at '{suggestedPath}' " +
                    $"beside the existing '{occupant.DisplayName}'. They do not share content.");
                return suggestedPath;
            case VellaTor.Core.Folders.DuplicateJoinChoice.ChooseDifferentLocation:
                // The picked location goes through the same collision resolution. An empty pick
                // returns an empty string, which means no local folder is created.
                var chosen = await PickJoinDestinationAsync(basePath);
                if (string.IsNullOrWhiteSpace(chosen))
                {
                    AppendUserLog($"Join '{displayName}': no location chosen, so no local folder was set up.");
                    return string.Empty;
                }
                var collisionSafe = ResolveIncomingFolderPathCollision(chosen, folderId);
                // The toast appears only when resolution moved the join away from the chosen path
                // because of a previous account's parked folder, not because of a live folder.
                if (!StarterFolderPlacement.SamePath(collisionSafe, chosen) &&
                    LiveFolderAt(chosen) is null &&
                    StarterFolderPlacement.HoldsPreviousAccountsFolder(
                        chosen,
                        ParkedFolderIds(),
                        out _,
                        folderId))
                {
                    ShowToast(
                        Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Dash_PreviousAccountFolderNotSyncing", chosen));
                }
                AppendUserLog($"Join '{displayName}': chose a different location — '{collisionSafe}'.");
                return collisionSafe;
            // The default case covers declining and any other enum value, and always returns an
            // empty string.
            default:
                AppendUserLog(
                    $"Join '{displayName}': declined to add a second folder at '{basePath}'. The share is on " +
                    $"your account; you can give it a location later.");
                DiagLog.Step("JOIN", "duplicate join declined by the user for folder " + folderId + "; no local folder created");
                return string.Empty;
        }
    }

    /// <summary>
    /// Repeats until it has a destination. AcceptShareDestination.Resolve returns null for a
    /// cancelled second step, so the loop reopens the primary chooser; only a dialog failure leaves
    /// early with the default.
    /// </summary>
    private async Task<string> ChooseAcceptDestinationAsync(string displayName, string defaultDestination)
    {
        while (true)
        {
            AcceptShareDestinationChoice choice;
            try
            {
                var dialog = new AcceptShareDestinationDialog(displayName, defaultDestination);
                await dialog.ShowDialog(this);
                choice = dialog.Choice;
            }
            catch (Exception ex)
            {
                DiagLog.Fail("JOIN", "accept-destination-dialog", "could not show the accept-destination chooser: " + ex.Message);
                VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                    "Accept-share destination chooser failed to open; the default incoming folder was used.",
                    ex);
                return defaultDestination;
            }

            // The picker only opens for the "different location" choice; other choices give
            // Resolve a null manual path.
            string? manualDestination = choice == AcceptShareDestinationChoice.ChooseDifferentLocation
                ? await PickJoinDestinationAsync(defaultDestination)
                : null;
            var destination = AcceptShareDestination.Resolve(choice, defaultDestination, manualDestination);
            if (destination != null)
                return destination;

            // A cancelled second step returns to the primary chooser.
        }
    }

    /// <summary>
    /// Returns null when the user cancels the picker, or when the base path trims to empty.
    /// Otherwise it returns the candidate or a sibling in a resolution record.
    /// </summary>
    private async Task<AcceptShareDestinationResolution?> ResolveAcceptDestinationCollisionAsync(
        string basePath,
        string folderId,
        string displayName,
        bool nonInteractive)
    {
        var candidate = basePath.Trim();
        while (candidate.Length > 0)
        {
            // This is true when a different folder id is mapped at the candidate. It forces a
            // Directory collision even if nothing exists on disk yet.
            var sameFolder = _folders.Any(folder =>
                !string.Equals(folder.FolderId, folderId, StringComparison.Ordinal) &&
                string.Equals(folder.LocalPath, candidate, StringComparison.OrdinalIgnoreCase));
            // Entries are only enumerated for an existing directory; a file or a missing path
            // passes false for that argument.
            var kind = AcceptShareDestination.ClassifyCollision(
                Directory.Exists(candidate),
                File.Exists(candidate),
                Directory.Exists(candidate) && DirectoryHasEntries(candidate));
            if (sameFolder)
                kind = AcceptShareDestinationCollisionKind.Directory;
            if (kind == AcceptShareDestinationCollisionKind.None)
                return new AcceptShareDestinationResolution(candidate, false);

            // The sibling skips paths that exist on disk and paths mapped to other folder ids,
            // mirroring the rule used in the collision check above.
            var freshSibling = LauncherHelpers.GetUniqueFolderPath(
                candidate,
                path => Directory.Exists(path) || File.Exists(path) ||
                        _folders.Any(folder => !string.Equals(folder.FolderId, folderId, StringComparison.Ordinal) &&
                                              string.Equals(folder.LocalPath, path, StringComparison.OrdinalIgnoreCase)));
            if (nonInteractive)
            {
                // Headless: no picker is possible, so only a fresh sibling is used and
                // nothing is overwritten.
                DiagLog.Step("JOIN", $"accept destination occupied at '{candidate}'; using '{freshSibling}' in headless flow");
                return new AcceptShareDestinationResolution(freshSibling, false);
            }

            var dialog = new AcceptShareDestinationCollisionDialog(displayName, candidate, kind, freshSibling);
            await dialog.ShowDialog(this);
            // A picked replacement becomes the new candidate, and the loop re-checks it from
            // scratch; a blank pick ends with null.
            if (dialog.Choice == AcceptShareDestinationCollisionChoice.ChooseDifferentLocation)
            {
                var replacement = await PickJoinDestinationAsync(candidate);
                if (string.IsNullOrWhiteSpace(replacement))
                    return null;
                candidate = replacement.Trim();
                continue;
            }

            // Every other collision choice is mapped by AcceptShareDestination.ResolveCollision,
            // given the collision kind, the candidate and the fresh sibling.
            var resolved = AcceptShareDestination.ResolveCollision(
                dialog.Choice,
                kind,
                candidate,
                freshSibling);
            return resolved;
        }

        // Reached only when the candidate is empty, which can only come from a base path that
        // trims to nothing.
        return null;
    }

    private static bool DirectoryHasEntries(string path)
    {
        try
        {
            // Any file or subdirectory counts, and Any stops enumerating at the first entry found.
            return Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            // Fail closed: an unreadable directory could be precious user data.
            return true;
        }
    }

    /// <summary>
    /// Returns an empty string when the picker is cancelled or its item has no local path. A queued
    /// QA folder answer is used before any picker is shown.
    /// </summary>
    private async Task<string> PickJoinDestinationAsync(string startPath)
    {
        if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var qaPath))
            return qaPath;

        // The picker starts at startPath only if that directory exists; otherwise it starts at the
        // launcher's default folder.
        var suggestedPath = Directory.Exists(startPath)
            ? startPath
            : LauncherHelpers.GetDefaultFolder();
        var provider = StorageProvider;
        var picked = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Loc.T("Main_Picker_SelectLocalFolderForShared"),
                SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(suggestedPath)
            }))
            .FirstOrDefault();
        var chosen = picked?.TryGetLocalPath();
        // A picked item without a local path looks the same as a cancel to callers, so only this
        // log and notice tell the two apart.
        if (picked != null && string.IsNullOrWhiteSpace(chosen))
        {
            DiagLog.Warn("JOIN", $"folder picker returned no local path for '{picked.Name}'");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "The folder picker returned an item with no usable local path, so choosing a join " +
                "destination was indistinguishable from cancelling the picker.",
                "folders",
                "folder-picker-no-local-path-join-destination");
        }
        return chosen ?? string.Empty;
    }

    /// <summary>
    /// Lets the user point an already configured folder at a local copy they choose. The chosen
    /// path is handed, unchecked, to RebindFolderToSelectedLocalCopyAsync.
    /// </summary>
    private async Task RebindFolderToExistingLocalCopyAsync(string requestedFolderId)
    {
        if (RefuseWhileFolderOperationBusy(requestedFolderId))
            return;

        var folderId = (requestedFolderId ?? string.Empty).Trim();
        var existing = _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.Ordinal));
        // An id with no configured entry on this device is handled by a separate flow.
        if (existing is null)
        {
            await HandleRebindOfFolderNotOnThisDeviceAsync(folderId);
            return;
        }

        // The account generation and original path are captured before the picker's await, so the
        // core can detect an account switch made while the dialog was open.
        var selectedAccount = _accountGeneration.Capture();
        var originalPath = existing.LocalPath;
        // Launcher self-test may satisfy this visible folder chooser from its queued
        // QA input; otherwise the picker is shown.
        string selectedPath;
        if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var qaPath))
        {
            selectedPath = qaPath;
        }
        else
        {
            var suggestedPath = Directory.Exists(existing.LocalPath)
                ? existing.LocalPath
                : LauncherHelpers.GetDefaultFolder();
            var provider = StorageProvider;
            var picked = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = Loc.T("Dash_UseExistingLocalCopy"),
                    SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(suggestedPath)
                }))
                .FirstOrDefault();
            // A cancelled picker yields an empty path, which is still passed on to the rebind
            // step.
            selectedPath = picked?.TryGetLocalPath() ?? string.Empty;
        }
        // On Windows the chosen root is checked by RootBindingPreflightProcess; on other systems
        // every root is reported as RootBindingCheck.Safe.
        await RebindFolderToSelectedLocalCopyAsync(
            existing,
            selectedPath,
            selectedAccount,
            originalPath,
            OperatingSystem.IsWindows()
                ? root => RootBindingPreflightProcess.CheckAsync(root)
                : _ => Task.FromResult(RootBindingCheck.Safe));
    }

    // The folder operation lease and the rebind reservation are held around the core;
    // the reservation is released once, either by the core or afterwards.
    private async Task RebindFolderToSelectedLocalCopyAsync(
        FolderEntry existing,
        string selectedPath,
        long selectedAccount,
        string originalPath,
        Func<string, Task<RootBindingCheck>> checkRoot)
    {
        // A stale account generation exits before any lease or reservation is taken.
        if (!_accountGeneration.IsCurrent(selectedAccount))
            return;

        var operationContext = CaptureTransferContext();
        using var lease = BeginFolderOperation(
            operationContext,
            [existing.FolderId],
            "Access_Toast_Busy");
        // A null lease means the folder is already busy with another operation, so nothing further
        // is done.
        if (lease == null)
            return;
        // A second rebind of the same id is refused. The lease is disposed at once and the states
        // are refreshed, so the folder does not stay shown as busy.
        if (!_pendingFolderRebinds.Add(existing.FolderId))
        {
            lease.Dispose();
            ApplyFolderOperationStates();
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("FolderOperation_WaitForRequest"));
            return;
        }

        // These run only after the reservation is added, so _pendingFolderRebinds already holds
        // this folder id when eligibility is recomputed.
        Interlocked.Increment(ref _agentStartRequestEpoch);
        UpdatePendingFolderSessionEligibility();
        var rebindReleased = false;
        try
        {
            // The core gets the release callback so it can free the reservation before it
            // finishes.
            await RebindFolderToSelectedLocalCopyCoreAsync(
                existing,
                selectedPath,
                selectedAccount,
                originalPath,
                checkRoot,
                ReleaseRebindReservation);
        }
        finally
        {
            // Releasing again here is harmless after an early release. Operation states are only
            // re-applied if the captured transfer context is still current.
            ReleaseRebindReservation();
            lease.Dispose();
            if (IsCurrentTransferContext(operationContext))
                ApplyFolderOperationStates();
        }

        // The flag makes release happen once. Without it, if the core released early and a new
        // rebind of the same id began, this finally block would remove that newer reservation.
        void ReleaseRebindReservation()
        {
            if (rebindReleased) return;
            rebindReleased = true;
            _pendingFolderRebinds.Remove(existing.FolderId);
        }
    }
}
