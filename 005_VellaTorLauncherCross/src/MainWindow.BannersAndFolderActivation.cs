/*
 * Keeps the main window's status banners and its folder list in step with launcher state, and
 * moves folder encryption keys into and out of invites. Banner refreshes run on the UI thread and
 * share fields such as the last held kind, the account generation and the cached probe request.
 * The backup nudge starts a background data probe, and its callback is dropped when the account or
 * the folder list has changed since the request. Activating a folder first cancels any pending
 * removal, then clears runtime parking state and puts the folder at index 0 of _folders, which is
 * the active folder. Invites wrap the folder key with a random secret carried in the join link,
 * and joining unwraps and stores that key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// held-uploads and backup banners, folder list upkeep, and folder key handling for invites.
public partial class MainWindow
{
    private void RefreshUploadsHeldBanner()
    {
        // Callers may be on other threads, so the method re-posts itself and every control access
        // below happens on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshUploadsHeldBanner);
            return;
        }
        var kind = UploadLedgerStartup.HeldKind;
        // The previous kind must be read here, before the line after this overwrites it, so the
        // recheck decision can compare the old and new held kinds.
        if (UploadLedgerStartup.ShouldRecheckAfterAgentReport(_lastUploadsHeldBannerKind, kind,
                _lastLedgerLostAutoRecheckUtc, DateTimeOffset.UtcNow, UploadLedgerStartup.LastClearedAt))
            ScheduleLedgerLostRecheck();
        _lastUploadsHeldBannerKind = kind;
        UploadsHeldBanner.IsVisible = kind != UploadLedgerFailureKind.None;
        // When nothing is held, the banner is hidden and its text and retry button are left as
        // they were.
        if (kind == UploadLedgerFailureKind.None) return;
        var subject = UploadLedgerStartup.HeldSubject;
        // Whether a subject exists picks the key variant, and the same flag decides below whether
        // the text is formatted with the subject.
        var key = UploadsHeldBannerKey(kind, subject is not null);
        UploadsHeldBannerText.Text = subject is null ? Loc.T(key) : Loc.TF(key, subject);
        UploadsHeldRetryButton.IsVisible = UploadLedgerStartup.CanRetry(kind);
        // The retry button can stay visible while a check is running, but it is disabled until
        // UploadLedgerStartup.Checking clears.
        UploadsHeldRetryButton.IsEnabled = !UploadLedgerStartup.Checking;
    }

    private void ScheduleLedgerLostRecheck()
    {
        // The time is stamped before the delay starts, so refreshes during the wait already see
        // this as the last auto-recheck.
        _lastLedgerLostAutoRecheckUtc = DateTimeOffset.UtcNow;
        // The result is not awaited: the delay continues on the thread pool and then posts back to
        // the UI thread.
        _ = Task.Delay(UploadLedgerStartup.AgentReportRecheckDelay).ContinueWith(_ =>
            Dispatcher.UIThread.Post(() =>
            {
                // State is checked again after the delay: nothing happens if the window is closing
                // or the held kind is no longer LedgerLost.
                if (_isClosing || UploadLedgerStartup.HeldKind != UploadLedgerFailureKind.LedgerLost) return;
                _ = UploadLedgerStartup.RetryNow();
            }), TaskScheduler.Default);
    }

    private void UploadsHeldRetryClicked(object sender, RoutedEventArgs e)
    {
        _ = UploadLedgerStartup.RetryNow();
    }

    /// <summary>
    /// Examples: LedgerUnwritable with no subject falls through to the Pending key, and OtherAgents
    /// picks OtherAgent with a subject or OtherPrograms without one. Keys chosen with hasSubject
    /// true are formatted with the subject by the caller.
    /// </summary>
    internal static string UploadsHeldBannerKey(UploadLedgerFailureKind kind, bool hasSubject = false) => kind switch
    {
        UploadLedgerFailureKind.AgentMissing or UploadLedgerFailureKind.AgentTooOld => "Main_UploadsHeldBanner_AgentBroken",
        UploadLedgerFailureKind.OwnFolderAgents => "Main_UploadsHeldBanner_Restart",
        UploadLedgerFailureKind.LedgerLost => "Main_UploadsHeldBanner_LedgerLost",
        UploadLedgerFailureKind.LedgerUnwritable when hasSubject => "Main_UploadsHeldBanner_Unwritable",
        UploadLedgerFailureKind.OtherAgents => hasSubject ? "Main_UploadsHeldBanner_OtherAgent" : "Main_UploadsHeldBanner_OtherPrograms",
        _ => "Main_UploadsHeldBanner_Pending"
    };

    private void UpdateEmailReminderBanner()
    {
        QueueShellMenuRefresh();
        // The signed-out banner is set first because its visibility decides whether the backup
        // nudge is evaluated at all.
        var signedOutVisible = ShouldShowSignedOutBanner();
        SignedOutBanner.IsVisible = signedOutVisible;
        if (!ShouldEvaluateBackupNudge(IsSignedIn, signedOutVisible))
        {
            // Leaving nudge evaluation drops the in-flight probe and the cached request, so a
            // stale result cannot show the banner again later.
            _backupNudgeDataProbe.Invalidate();
            _backupNudgeCachedRequest = null;
            EmailReminderBanner.IsVisible = false;
        }
        else
            UpdateBackupNudgeVisibility();
        RefreshAccountStatus();
        RefreshSyncUiTruth();
    }

    private void UpdateBackupNudgeVisibility()
    {
        var emailBound = IsEmailBound;
        var dismissed = _settingsService.Raw?.BackupNudgeDismissed ?? false;
        var sessionExpiredVisible = SessionExpiredBanner.IsVisible;
        var crossAccount = HasKnownCrossAccountMembership();
        // The plan decides whether the folders must be probed in the background, or whether the
        // known flags already settle visibility.
        var plan = PlanBackupNudgeDataProbe(emailBound, _accountDeviceCount, dismissed, sessionExpiredVisible,
            crossAccount, _emailSkippedSessionDismissed);
        if (!plan.Required)
        {
            _backupNudgeDataProbe.Invalidate();
            _backupNudgeCachedRequest = null;
            // No probe runs on this path, so hasData is false. The banner can still show through
            // cross-account membership. Example: not email-bound, 1 device, a known cross-account
            // folder and nothing dismissed gives true.
            EmailReminderBanner.IsVisible = ShouldShowBackupNudge(emailBound, _accountDeviceCount, false, dismissed,
                sessionExpiredVisible, crossAccount, _emailSkippedSessionDismissed);
            return;
        }
        // The request captures the account generation, whether user data is needed, and the
        // current folder paths. These are the things the callback checks before applying a result.
        var request = new BackupNudgeProbeRequest(_accountGeneration.Capture(), plan.IncludeUserData, SnapshotBackupNudgeFolderPaths());
        // A cached result is reused only when the last applied request matches this one. Otherwise
        // the default result is shown until the probe answers.
        BackupNudgeProbeResult cached = _backupNudgeCachedRequest?.Matches(request) == true
            ? _backupNudgeCachedResult
            : default;
        ApplyBackupNudgeProbeResult(cached);
        _backupNudgeDataProbe.Request(request, result =>
        {
            // The probe answers later, so the result is discarded if the window is closing, the
            // account generation has moved on, or the folder paths differ from the snapshot.
            if (!CanApplyBackupNudgeProbeResult(request, _isClosing,
                    _accountGeneration.IsCurrent(request.AccountGeneration), SnapshotBackupNudgeFolderPaths()))
                return;
            _backupNudgeCachedRequest = request;
            _backupNudgeCachedResult = result;
            ApplyBackupNudgeProbeResult(result);
        });
    }

    private void ApplyBackupNudgeProbeResult(BackupNudgeProbeResult result)
    {
        // Pending staging found by the probe counts the same as a known cross-account membership.
        var crossAccount = result.HasPendingStaging || HasKnownCrossAccountMembership();
        EmailReminderBanner.IsVisible = ShouldShowBackupNudge(IsEmailBound, _accountDeviceCount, result.HasUserData,
            _settingsService.Raw?.BackupNudgeDismissed ?? false, SessionExpiredBanner.IsVisible, crossAccount,
            _emailSkippedSessionDismissed);
    }

    private bool ShouldShowSignedOutBanner() =>
        ShouldShowSignedOutBanner(_settingsService.Raw is not null, IsSignedIn, OnboardingOverlay.IsVisible);

    internal static bool ShouldShowSignedOutBanner(bool configured, bool signedIn, bool onboardingVisible) =>
        configured && !signedIn && !onboardingVisible;

    internal static bool ShouldEvaluateBackupNudge(bool signedIn, bool signedOutBannerVisible) =>
        signedIn && !signedOutBannerVisible;

    private void SignedOutSignInClicked(object sender, RoutedEventArgs e)
    {
        OpenSignInDialog(false);
    }

    internal static bool ShouldShowBackupNudge(bool emailBound, int accountDeviceCount, bool hasData, bool dismissed,
        bool sessionExpiredVisible, bool hasCrossAccountMembership = false, bool dismissedThisSession = false)
    {
        // Because !emailBound is also required, backedUp only matters through 2 or more devices.
        // Example: not bound, 1 device, data present, dismissed earlier, no cross-account gives
        // false. The same case with cross-account membership gives true, because it overrides the
        // stored dismissal but not a dismissal made this session.
        var backedUp = emailBound || accountDeviceCount >= 2;
        return !emailBound
            && (hasData || hasCrossAccountMembership)
            && !backedUp
            && !dismissedThisSession
            && (!dismissed || hasCrossAccountMembership)
            && !sessionExpiredVisible;
    }

    private IReadOnlyList<string> SnapshotBackupNudgeFolderPaths() =>
        _folders.Select(folder => folder.LocalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();

    /// <summary>
    /// The ordinal sequence comparison also rejects a result when the same folders were merely
    /// reordered or renamed by case.
    /// </summary>
    internal static bool CanApplyBackupNudgeProbeResult(BackupNudgeProbeRequest request, bool isClosing,
        bool accountGenerationCurrent, IReadOnlyList<string> currentFolderPaths) =>
        !isClosing && accountGenerationCurrent
        && request.FolderPaths.SequenceEqual(currentFolderPaths, StringComparer.Ordinal);

    internal static BackupNudgeProbePlan PlanBackupNudgeDataProbe(bool emailBound, int accountDeviceCount, bool dismissed,
        bool sessionExpiredVisible, bool hasKnownCrossAccountMembership, bool dismissedThisSession)
    {
        // A probe is needed only when no cheaper fact already hides the banner or, through
        // cross-account membership, already shows it.
        var required = !emailBound && accountDeviceCount < 2 && !sessionExpiredVisible && !dismissedThisSession
            && !hasKnownCrossAccountMembership;
        // When the nudge was dismissed, user data cannot make it show, so the probe skips user
        // data. It is still run, since pending staging can still count as cross-account.
        return new BackupNudgeProbePlan(required, required && !dismissed);
    }

    private bool HasKnownCrossAccountMembership() =>
        _contactStore.Current.Folders.Any(folder =>
            !folder.IsOwner && folder.MyState is MembershipState.Accepted or MembershipState.Active);

    internal static bool HasUserData(IEnumerable<FolderEntry> folders) =>
        HasUserDataPaths(folders.Select(folder => folder.LocalPath));

    private static bool HasUserDataPaths(IEnumerable<string> folderPaths)
    {
        foreach (var folderPath in folderPaths)
        {
            // Blank or missing folders are skipped, so a list of only missing folders yields
            // false.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) continue;
            try
            {
                // A folder holding only the internal .vellator entry counts as empty; unreadable
                // folders are skipped, not treated as data.
                if (Directory.EnumerateFileSystemEntries(folderPath).Any(path =>
                        !string.Equals(Path.GetFileName(path), ".vellator", StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return false;
    }

    /// <summary>
    /// The first entry is the active folder, because activation inserts the activated folder at
    /// index 0.
    /// </summary>
    private FolderEntry? GetActiveFolder() => _folders.Count > 0 ? _folders[0] : null;

    private string GetActiveFolderPath() => GetActiveFolder()?.LocalPath ?? string.Empty;

    /// <summary>
    /// With no folders, the id falls back to "default-folder".
    /// </summary>
    private string GetActiveFolderId() => GetActiveFolder()?.FolderId ?? "default-folder";

    private string? GetAccessTokenForFolder(string folderId) =>
        GetAccessTokenForFolder(folderId,
            RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')));

    private string? GetAccessTokenForFolder(string folderId, string? requestUrl)
    {
        requestUrl ??= RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        var folder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        // An id not in the folder list falls back to the current folder's token. A known id looks
        // its token up by local path.
        return folder is null
            ? _auth.GetCurrentFolderAccessTokenForRelay(requestUrl)
            : _auth.GetFolderAccessTokenForRelay(folder.LocalPath, requestUrl);
    }

    private static bool IsInternalVellatorPath(string localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath)) return false;
        // Matching whole segments ignoring case, so "x/.Vellator/y" counts but ".vellator-old"
        // does not.
        return localPath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.Equals(".vellator", StringComparison.OrdinalIgnoreCase));
    }

    // trims paths/ids/names, drops incomplete entries, and keeps one entry per folder id
    // (a manually added entry wins over an auto-discovered one).
    internal static List<FolderEntry> NormalizeFolderEntries(IEnumerable<FolderEntry>? folders)
    {
        // A null input yields an empty list rather than null.
        if (folders is null) return new List<FolderEntry>();
        var normalized = new List<FolderEntry>();
        var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            var localPath = (folder.LocalPath ?? string.Empty).Trim();
            var folderId = (folder.FolderId ?? string.Empty).Trim();
            // Path and id are trimmed first, so entries with whitespace-only paths or ids are
            // dropped.
            if (string.IsNullOrWhiteSpace(localPath) || string.IsNullOrWhiteSpace(folderId)) continue;
            // The display name falls back to the last path segment. A path ending in a separator
            // gives an empty segment, and the localized default is used instead.
            var displayName = string.IsNullOrWhiteSpace(folder.DisplayName)
                ? Path.GetFileName(localPath)
                : folder.DisplayName.Trim();
            var entry = folder with
            {
                LocalPath = localPath,
                FolderId = folderId,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? Loc.T("Main_SharedFolderDefault") : displayName
            };
            // Record value equality is used here: when normalization changed nothing, the original
            // instance is kept instead of the copy.
            if (entry == folder) entry = folder;
            // The first occurrence of an id fixes the position. Example: [auto A, manual A, auto
            // A] leaves one entry at index 0 holding the manual one. The second auto-discovered
            // duplicate does not replace it.
            if (!indexById.TryGetValue(folderId, out var index))
            {
                indexById[folderId] = normalized.Count;
                normalized.Add(entry);
            }
            else if (normalized[index].AutoDiscovered && !entry.AutoDiscovered)
                normalized[index] = entry;
        }
        return normalized;
    }

    private Task<bool> UpsertAndActivateFolderAsync(string localPath, string folderId, string displayName, bool received = false) =>
        UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, received, default, null, false);

    private Task<bool> UpsertAndActivateFolderWithCancellationAsync(string localPath, string folderId, string displayName,
        CancellationToken cancellationToken, bool paused = false) =>
        UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, false, cancellationToken, null, paused);

    private Task<bool> UpsertAndActivateFolderForPendingJoinAsync(string localPath, string folderId, string displayName,
        CancellationToken cancellationToken) =>
        UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, true, cancellationToken, null, false);

    private async Task<bool> UpsertAndActivateFolderCoreAsync(string localPath, string folderId, string displayName,
        bool received, CancellationToken cancellationToken, Func<bool>? isCurrent = null, bool paused = false,
        Func<bool>? isCurrentRun = null, bool updateDiagnostics = true, bool requireInteractiveApproval = false)
    {
        // isCurrentRun is the rebind loop's name for isCurrent. A folder that needs the user's
        // approval before it syncs is activated paused; without diagnostics updates the folder's
        // reported opt-out refusals stay as they are.
        isCurrent ??= isCurrentRun;
        // A folder that needs approval is always activated paused, whatever the caller passed.
        paused |= requireInteractiveApproval;
        // Cancellation and currency are checked both before and after the awaited removal
        // cancellation, since either can change across the await.
        if (cancellationToken.IsCancellationRequested || isCurrent?.Invoke() == false) return false;
        var removalCancelled = await _folderRemovalPersistence.CancelPendingAsync(folderId, isCurrent);
        if (cancellationToken.IsCancellationRequested || isCurrent?.Invoke() == false) return false;
        // If the earlier removal intent could not be cancelled, the method stops before touching
        // the folder list, runner state or the folder directory.
        if (!removalCancelled)
        {
            AppendUserLog("Could not safely reactivate folder '" + folderId + "' because its earlier removal is still pending; no local files were deleted.");
            Telemetry.CaptureNotice("Folder " + folderId + " could not be reactivated because its durable removal intent could not be cancelled.",
                "launcher-sync", new[] { "launcher-folder-removal-cancel-failed" });
            return false;
        }
        FolderServiceBinding.Record(localPath, folderId);
        // Parking, resting and structured-folder state are cleared before the entry is rebuilt.
        // The returned flag records whether the folder had been parked.
        var wasParked = ClearExplicitFolderActivationRuntimeState(folderId, _folderGoneParkedUntilUtc, _folderRunner,
            _folderRestingStates, _structuredFolders);
        // A match by path ignores case, while a match by id is ordinal. Either one reuses the
        // existing entry's other fields.
        var index = _folders.FindIndex(f =>
            string.Equals(f.LocalPath, localPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        var entry = new FolderEntry(localPath, folderId, displayName, "", false, received, false, false, false,
            FolderAccessRemovalReason.None, false);
        if (index >= 0)
        {
            entry = _folders[index] with
            {
                LocalPath = localPath,
                FolderId = folderId,
                DisplayName = displayName,
                Received = received || _folders[index].Received
            };
            // The old entry is removed so it can be reinserted at index 0 as the active folder.
            _folders.RemoveAt(index);
        }
        // Creation failures are swallowed, and RootEstablished records whether the directory
        // exists afterwards.
        try { Directory.CreateDirectory(localPath); } catch { }
        entry = entry with
        {
            RootEstablished = Directory.Exists(localPath),
            RootMissingParked = false,
            AccessRemovalReason = FolderAccessRemovalReason.None
        };
        if (updateDiagnostics)
            _optOutRefusalsReported.Remove(folderId);
        _deviceFolderOptOuts.Forget(folderId);
        if (paused)
        {
            entry = entry with { Paused = true };
            _folderRunner.SetPaused(folderId, true);
            // Pausing sets the runner flag and also stops any process already running for the
            // folder.
            _folderRunner.StopProcessForFolder(folderId);
        }
        _folders.Insert(0, entry);
        // Normalizing after insertion removes other entries with the same id. The new entry stays
        // first unless it is auto-discovered and a later duplicate is not.
        _folders = NormalizeFolderEntries(_folders);
        RefreshFolderViewModels();
        // A folder that was parked is shown as Checking right away rather than keeping its parked
        // state.
        if (wasParked)
        {
            var viewModel = _folderViewModels.FirstOrDefault(v =>
                string.Equals(v.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            if (viewModel is not null)
                ApplyFolderState(viewModel, FolderSyncState.Checking);
        }
        return true;
    }

    internal static bool ClearExplicitFolderActivationRuntimeState(string folderId,
        ConcurrentDictionary<string, DateTimeOffset> goneParks, FolderRunnerService runner,
        IDictionary<string, string> restingStates, ISet<string> structuredFolders)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return false;
        // If the gone-park entry is removed, the runner is not asked. The runner's access-parked
        // flag is cleared in both cases.
        var wasParked = goneParks.TryRemove(folderId, out _) || runner.IsAccessParked(folderId);
        runner.SetAccessParked(folderId, false);
        restingStates.Remove(folderId);
        structuredFolders.Remove(folderId);
        return wasParked;
    }

    // wraps the folder key with a fresh secret and uploads the envelope; returns the
    // secret for the join link, or null when nothing was uploaded.
    private async Task<string?> TryUploadInviteEnvelopeAsync(InviteService service, string folderId,
        CreateInviteResponse created, string? accessToken = null)
    {
        try
        {
            // Without a folder id or join URL nothing is minted or uploaded, and null means the
            // link gets no secret.
            if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(created.JoinUrl)) return null;
            // 32 random bytes become a 64-character uppercase hex string, which needs no escaping
            // in the link.
            var wrapSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _folderKeyStore ??= FolderKeyStore.Create();
            // GetOrCreate means the first invite for a folder mints its key.
            var folderKey = RunOwnKeyOperation("folder-key." + folderId,
                () => _folderKeyStore.GetOrCreateFolderKey(folderId));
            // The handoff is written before the upload, so it happens even when the upload then
            // fails.
            WriteGlobalFolderKeyHandoff(folderId, folderKey);
            var envelope = InviteEnvelope.Wrap(folderKey, wrapSecret, folderId);
            // The upload passes CancellationToken.None, so it cannot be cancelled from here.
            var result = await service.SetInviteEnvelopeAsync(created.InviteId, envelope.CiphertextBase64,
                envelope.NonceBase64, accessToken, CancellationToken.None);
            if (result.IsSuccess)
            {
                DiagLog.Ok("E2E", "invite envelope uploaded invite=" + created.InviteId);
                return wrapSecret;
            }
            DiagLog.Warn("E2E", $"envelope upload failed invite={created.InviteId}: {result.FailureReason}");
            return null;
        }
        catch (Exception ex)
        {
            // Any failure, including in key creation, is logged and turned into null, so the
            // invite link is sent without a secret.
            DiagLog.Warn("E2E", "envelope upload error: " + ex.Message);
            return null;
        }
    }

    private static string AppendWrapSecretToJoinUrl(string joinUrl, string wrapSecret)
    {
        if (string.IsNullOrWhiteSpace(joinUrl) || string.IsNullOrWhiteSpace(wrapSecret)) return joinUrl;
        // The secret goes after '#' when possible so it stays in the fragment; a link already
        // carrying '#' gets it appended with '&'.
        var separator = joinUrl.Contains('#') ? "&" : "#";
        // Example: "/j/abc" becomes "/j/abc#k=SECRET", and "/j/abc#t=1" becomes
        // "/j/abc#t=1&k=SECRET".
        return joinUrl + separator + "k=" + Uri.EscapeDataString(wrapSecret);
    }

    private FolderKeyImportOutcome TryStoreJoinedFolderKey(ConsumeInviteResponse consumed, string wrapSecret, string folderPath) =>
        TryStoreJoinedFolderKeyCore(consumed.FolderId, consumed.E2eFolderKeyCiphertext, consumed.E2eFolderKeyNonce,
            wrapSecret, folderPath);

    private FolderKeyImportOutcome TryStoreJoinedFolderKeyCore(string folderId, string ciphertext, string nonce,
        string wrapSecret, string folderPath)
    {
        // A missing envelope is checked before a missing secret, so a link with neither reports
        // NoEnvelope.
        if (string.IsNullOrWhiteSpace(ciphertext) || string.IsNullOrWhiteSpace(nonce))
        {
            DiagLog.Warn("E2E", "joined folder " + folderId + " has no key envelope (inviter pre-E2E or upload failed)");
            return FolderKeyImportOutcome.NoEnvelope;
        }
        if (string.IsNullOrWhiteSpace(wrapSecret))
        {
            DiagLog.Warn("E2E", "join link for " + folderId + " carried no wrap secret; folder key not unwrapped");
            return FolderKeyImportOutcome.NoWrapSecret;
        }
        FolderKey folderKey;
        try
        {
            // Any exception from unwrapping, such as one caused by a secret that does not match,
            // is reported as UnwrapFailed and nothing is stored.
            folderKey = InviteEnvelope.Unwrap(new InviteEnvelope.Sealed(ciphertext, nonce), wrapSecret, folderId);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", "could not unwrap joined folder key: " + ex.Message);
            return FolderKeyImportOutcome.UnwrapFailed;
        }
        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            _folderKeyStore.StoreFolderKey(folderId, folderKey);
            // The stored key is read back, and anything other than Found counts as
            // StoreUnavailable. The handoff is written only after the read-back succeeds.
            var readBack = _folderKeyStore.ReadFolderKey(folderId);
            if (readBack.State != SecureStoreState.Found)
            {
                DiagLog.Warn("E2E", $"folder key for joined folder {folderId} did not survive a read-back ({readBack.State})");
                Telemetry.CaptureNotice(
                    $"The folder key for newly-joined folder {folderId} could not be stored durably. The invite is already consumed, so the folder stays unreadable on this device until the protected store answers and the key is re-issued.",
                    "folder-key-grant", new[] { "joined-folder-key-store-readback-failed" });
                return FolderKeyImportOutcome.StoreUnavailable;
            }
            WriteGlobalFolderKeyHandoff(folderId, folderKey);
            DiagLog.Ok("E2E", "stored folder key for joined folder " + folderId);
            return FolderKeyImportOutcome.Imported;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", "could not store joined folder key: " + ex.Message);
            Telemetry.CaptureNotice(
                $"The protected store refused the folder key for newly-joined folder {folderId} ({ex.GetType().Name}). The invite is already consumed and nothing in this folder can be decrypted until key access is restored; no replacement key was minted.",
                "folder-key-grant", new[] { "joined-folder-key-store-unavailable", ex.GetType().Name });
            return FolderKeyImportOutcome.StoreUnavailable;
        }
    }

    private void NotePendingFolderKeyImport(string folderId, FolderKeyImportOutcome outcome)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        // Only StoreUnavailable creates a pending record, and Imported clears one. Other outcomes
        // leave an existing record unchanged.
        if (outcome == FolderKeyImportOutcome.StoreUnavailable)
        {
            _pendingFolderKeys.Record(folderId, outcome, DateTimeOffset.UtcNow);
            return;
        }
        if (outcome == FolderKeyImportOutcome.Imported)
            _pendingFolderKeys.Clear(folderId);
    }

    private void ReportPendingFolderKeyImportsOnce()
    {
        if (_pendingFolderKeysReported) return;
        // The flag is set before the count check, so this runs at most once per window even when
        // nothing is pending.
        _pendingFolderKeysReported = true;
        var pending = _pendingFolderKeys.All();
        if (pending.Count == 0) return;
        // Each pending folder gets its own user log line, followed by one telemetry notice with
        // the total count.
        foreach (var item in pending)
            AppendUserLog($"Folder {item.FolderId} was joined on {item.ObservedAtUtc} but its encryption key could not be saved on this device, so nothing in it can be read here yet. The key is being requested again automatically — the invite link does not need to be used again.");
        Telemetry.CaptureNotice(
            $"{pending.Count} folder(s) joined earlier still hold no key on this device; the key is being re-requested through the folder-key channel. No folder was re-keyed and no invite was re-consumed.",
            "folder-key-grant", new[] { "joined-folder-key-still-pending-at-launch" });
    }

    /// <summary>
    /// Returns true only after a key was obtained or minted and handed off. A blank id returns
    /// false without touching the store.
    /// </summary>
    private bool EnsureFolderEncryptionKey(string folderId, string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return false;
        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            var folderKey = RunOwnKeyOperation("folder-key." + folderId,
                () => _folderKeyStore.GetOrCreateFolderKey(folderId));
            WriteGlobalFolderKeyHandoff(folderId, folderKey);
            return true;
        }
        catch (SecureStoreException)
        {
            return false;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", "could not mint folder key for " + folderId + ": " + ex.Message);
            Telemetry.CaptureError("Could not mint the folder content key for '" + folderId + "'; folder-content E2E is left OFF for it and the relay can read its contents.", ex);
            return false;
        }
    }

    /// <summary>
    /// The pending-join variant of post-sign-in materialization passes the polling lease through
    /// with the final flag false.
    /// </summary>
    private Task MaterializeEnabledFoldersForPendingJoinAsync(string accessToken, string verifiedServerUrl,
        PendingJoinPollingOwner.Lease pollingLease) =>
        MaterializeEnabledFoldersAfterSignInAsync(accessToken, verifiedServerUrl, pollingLease, false);
}
