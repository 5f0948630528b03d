using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Switches the account-owned local stores off their outgoing account before the incoming one is called
    /// signed in. Exit of every folder Agent is observed first (bounded), the switch serialises against other
    /// switches and parks, and the safety hold stays on until the caller's session commit succeeded;
    /// otherwise the folder Agents could come back up and write under the still-outgoing owner marker.
    /// </summary>
    /// <param name="linkedFromUserId">
    /// The account adopted by "Add email"; when it is the account being switched away from, the move is a linked
    /// merge that moves only the adopted account's own entries and owes what is left, instead of carrying the
    /// whole owner store around.
    /// </param>
    /// <returns>
    /// A scope that withholds Agent availability until the caller finished its own session commit, or null when
    /// the switch could not run; the hold then stays on and no usable session may be committed.
    /// </returns>
    private async Task<AccountStoreSwitchScope> SwitchAccountLocalStoresAsync(string outgoingUserId, string incomingUserId, string linkedFromUserId = null)
    {
        // A second switch, a park in flight, a closing window or a sign-out refuses the switch
        // outright; null tells the caller no session may be committed.
        if (_accountStoreSwitchInFlight || _custodyParkInFlight || _isClosing || _signOutInProgress)
            return null;
        _accountStoreSwitchInFlight = true;
        // Captured before the first await so every later check can tell whether a newer account
        // change landed while this switch waited.
        var generation = _accountGeneration.Capture();
        // Set by the pause callback once the folder runner holds the Agents; it decides whether
        // the catch block must record the hold.
        var holdTaken = false;
        try
        {
            // Resolve any newly linked Mac's off-root partition for this account BEFORE the owner move, while that
            // partition's owner marker still names this device. Its owner is the signed-in account this switch is
            // about to move (incomingUserId).
            await ResolveOwedMacPartitionForReturningAccountOffUiAsync(incomingUserId, _deviceId);
            // A sign-out or a newer account generation that landed meanwhile must not let this still-in-flight
            // switch take the safety hold afterwards, nor report to a removed account.
            if (_isClosing || _signOutInProgress || !_accountGeneration.IsCurrent(generation))
            {
                _accountStoreSwitchInFlight = false;
                DiagLog.Warn("AUTH", "account store switch dropped after the owed-partition resolve: the session moved on");
                return null;
            }
            var root = LauncherRuntimeOptions.GetVellaTorPath();
            IReadOnlyList<(string Step, AccountLocalStoreMoveReport Report)> moves;
            moves = await AccountLocalStoreCustody.SwitchAfterExitAsync(root, incomingUserId,
                () => PauseAgentsForCustodyParkAsync(() => holdTaken = true, alwaysHold: true), () => !_isClosing && !_signOutInProgress && _accountGeneration.IsCurrent(generation),
                LinkedFromOutgoing(outgoingUserId, linkedFromUserId));
            // The callback may have taken a hold even when the move later returns null or fails,
            // so the hold is recorded before any throw.
            if (holdTaken)
            {
                // A hold already standing keeps the Agents off; the new one is released so only one hold remains.
                if (_accountStoreSwitchHold)
                    _folderRunner.ReleaseCustodyParkHold();
                // From here on the hold belongs to the switch; clearing holdTaken keeps the catch
                // block from recording it a second time.
                _accountStoreSwitchHold = true;
                holdTaken = false;
            }
            // A null return means the bounded Agent exit could not be confirmed: nothing moved and the owner
            // markers stay with the outgoing account.
            if (moves == null)
                throw new IOException("Folder Agent exit could not be confirmed for this account session.");
            foreach (var move in moves)
                ReportAccountLocalStoreMove(move.Step, move.Report, restoredUserId: incomingUserId);
            if (moves.Count > 0)
                InvalidateAccountLocalStoreCaches();
            // Any incomplete step leaves the owner markers split, so the switch fails as a whole
            // and the catch block keeps the Agents held.
            if (moves.Any(step => !step.Report.Complete))
                throw new IOException("Some account stores could not be moved.");
            // The parks succeeded, but the new account's session is still the caller's to commit after this
            // returns. Hand the caller a scope instead and keep the Agents withheld: the scope's seal re-checks
            // that the session now belongs to the incoming account and only then completes the switch and
            // releases the hold; its release path only clears the in-flight flag, so a failed commit never
            // starts the Agents under the outgoing account.
            return new AccountStoreSwitchScope(() =>
            {
                // The seal runs after the caller's commit, so it re-reads both the verified user
                // and the stored session owner; both must name the incoming account.
                if (_isClosing || _signOutInProgress
                    || !string.Equals(_verifiedUserId, incomingUserId, StringComparison.Ordinal)
                    || !string.Equals(_auth.ReadAccountSession()?.OwnerUserId, incomingUserId, StringComparison.Ordinal))
                {
                    // The freshness re-check (or sign-out) lost the race after the commit decision: the switch is
                    // NOT completed and the hold stays.
                    AppendUserLog("Account switching is paused because the new session could not be saved. Retry sign-in.");
                    return false;
                }
                try
                {
                    // The switch is completed before the hold is released, so Agents never start
                    // while the switch marker is still pending.
                    AccountLocalStoreCustody.CompleteSwitch(root, incomingUserId);
                    _folderRunner.ReleaseCustodyParkHold();
                    _accountStoreSwitchHold = false;
                    // A merge moved only the adopted account's entries and owed the rest: retry now so the
                    // incoming account's own history catches up.
                    ScheduleOwedLinkedMerges();
                    return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The switch marker stays until recovery can be retried: the hold keeps the Agents off.
                    AppendUserLog("Account switching is paused because local recovery could not finish. Retry sign-in.");
                    Telemetry.CaptureError("account store switch could not be completed", ex);
                    return false;
                }
            }, () => _accountStoreSwitchInFlight = false);
        }
        catch (Exception ex)
        {
            // Mirrors the success path: a hold taken by the pause callback is kept as the single
            // switch hold, releasing any duplicate.
            if (holdTaken)
            {
                if (_accountStoreSwitchHold)
                    _folderRunner.ReleaseCustodyParkHold();
                _accountStoreSwitchHold = true;
            }
            // The in-flight flag is cleared on every failure so a later sign-in can retry the
            // switch; the hold itself stays on.
            _accountStoreSwitchInFlight = false;
            // A park that moved only part of the owner lane leaves the outgoing account's marker in place;
            // folder agents on the shared root stores would still attribute every event to the old account
            // until recovery completes. Hold agents off until the lane recovers.
            AppendUserLog("Account switching is paused to protect local history and keys. Retry sign-in after the local store is available.");
            Telemetry.CaptureError("account local stores could not be switched", ex);
            return null;
        }
    }

    /// <summary>
    /// The account the whole-store park preserves when the switch is a linked "Add email" adoption. Only an
    /// adoption of the outgoing account is a link.
    /// </summary>
    internal static string LinkedFromOutgoing(string outgoingUserId, string linkedFromUserId)
        => !string.IsNullOrWhiteSpace(linkedFromUserId) && string.Equals(outgoingUserId?.Trim(), linkedFromUserId.Trim(), StringComparison.Ordinal) ? linkedFromUserId.Trim() : null;

    /// <summary>
    /// The custody-park resume decision, kept pure so the branches are unit-testable.
    /// </summary>
    /// <param name="stoppedByUser">The user paused sync; the resume must not restart what they stopped.</param>
    /// <param name="agentsRunningOrStarting">IsRunning || HasPendingStart || !startup preparation.IsCompleted.</param>
    /// <param name="folderCount">0 means folder state has not loaded; the resume must not fabricate "not running".</param>
    /// <param name="agentsBlockedOnPurpose">A release-in-flight or a newer park still owns the agents.</param>
    /// <param name="accountChanged">A resume must never restart agents after an account change.</param>
    internal static bool CustodyParkResumeLeftSyncStopped(
        bool stoppedByUser, bool closing, bool signingOut, bool agentsRunningOrStarting, int folderCount, bool agentsBlockedOnPurpose, bool accountChanged) =>
        !stoppedByUser && !closing && !signingOut && !agentsRunningOrStarting && folderCount > 0 && !agentsBlockedOnPurpose && !accountChanged;

    /// <summary>
    /// Whether folder Agents are running or a start is pending. Startup preparation that has not completed
    /// counts as starting, so a resume defers to Agents that are already coming up.
    /// </summary>
    private bool CustodyResumeAgentsRunningOrStarting() =>
        _folderRunner.IsRunning || _folderRunner.HasPendingStart || _startupFolderPreparation is { IsCompleted: false };

    /// <summary>
    /// Whether paused agents may resume after a custody park attempt. A superseded attempt resumes only the
    /// agents it paused itself, and never while the window closes or the user signs out.
    /// </summary>
    internal static bool CustodyParkResumesAfterward(bool agentsWereRunning, bool pausedForPark, bool superseded, bool closing, bool signingOut) =>
        superseded ? (pausedForPark && !closing && !signingOut) : agentsWereRunning;

    /// <summary>
    /// Exit of every folder Agent is confirmed before the account-owned local stores may move, so no account's
    /// local state can be read or written mid-move. The exit wait is bounded: a park that does not get there
    /// returns false, and the caller treats the move as incomplete instead of waiting on an Agent forever.
    /// </summary>
    private async Task<bool> PauseAgentsForCustodyParkAsync(Action holdTaken, bool alwaysHold = false)
    {
        // Nothing is running, starting or surviving, so there is nothing to pause; a switch passes
        // alwaysHold so it still takes the hold.
        if (!alwaysHold && !_folderRunner.IsRunning && !_folderRunner.HasPendingStart && !_folderRunner.HasCustodySurvivor)
            return true;

        DiagLog.Step("AGENT", "custody park: pausing folder Agents before the account's local stores move");
        ClearSyncCheckProofs();
        // The UI shows sync as stopping while the park runs; the flag is cleared afterwards unless
        // the user stopped sync meanwhile.
        _syncStopping = true;
        // The generation is NOT invalidated; the UI agent state reflects that sync is stopping while the park runs.
        _agentUiRuns.StopAll(DateTimeOffset.UtcNow);
        foreach (var vm in _folderViewModels)
        {
            if (vm.SyncState is not (FolderSyncState.AgentNotRunning or FolderSyncState.Unassigned))
                ApplyFolderState(vm, FolderSyncState.AgentNotRunning);
        }
        // The hold is taken before the bounded exit wait, so no resume can start the Agents while the stores move.
        holdTaken();
        // False means the bounded wait ran out before every Agent exited; the callers treat that
        // as a move that did not happen.
        var exited = await _folderRunner.PauseForCustodyParkAsync(CustodyParkAgentExitBudget);
        // A user stop during the park keeps sync in its stopping state.
        if (!_syncStoppedByUser)
            _syncStopping = false;
        _telemetry.Reset();
        ApplyResetTransferUi();
        return exited;
    }

    /// <summary>
    /// Parks the signed-out account's local stores under a separate root marker.
    /// </summary>
    private void ParkAccountLocalStores()
    {
        try
        {
            // Sign-out parking is best effort: a failure is only reported and never blocks the
            // sign-out.
            ReportAccountLocalStoreMove("park", AccountLocalStoreCustody.ParkAtSignOut(LauncherRuntimeOptions.GetVellaTorPath()));
            InvalidateAccountLocalStoreCaches();
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("account local stores could not be parked at sign-out", ex);
        }
    }

    /// <summary>
    /// Forgets a park that waits for a surviving folder Agent to exit, so a later survivor exit does not
    /// re-enter the park.
    /// </summary>
    private void DropCustodyParkSurvivorWait()
    {
        _custodyParkAwaitsSurvivor = false;
        _custodyParkRetry = default;
    }

    /// <summary>
    /// Waits for the surviving folder Agents to exit and then retries the deferred park under the captured
    /// generation; a session that changed while waiting drops the retry.
    /// </summary>
    private async Task RetryCustodyParkAfterSurvivorExitAsync()
    {
        try
        {
            // The wait ends early when the window closes, so a closing app does not hang on a
            // stuck Agent.
            await _folderRunner.WaitForCustodySurvivorsExitAsync(() => _isClosing);
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                _custodyParkAwaitsSurvivor = false;
                _custodyParkRetryTask = null;
                // The latest request stored while waiting wins, so the retry parks for the most
                // recent identity check, not the first.
                var (userId, sessionOwner, generation) = _custodyParkRetry;
                _custodyParkRetry = default;
                // A retry from an older generation is dropped; the current session's own identity
                // check takes over the stores.
                if (_isClosing || _signOutInProgress || !_accountGeneration.IsCurrent(generation))
                    return; // the session moved on: its own identity ceremony owns the stores now
                DiagLog.Step("AUTH", "stuck folder Agent exited; retrying the deferred account local stores park");
                await AdoptAuthoritativeAccountLocalStoreOwnerAsync(userId, sessionOwner ?? string.Empty);
            });
        }
        catch (Exception ex)
        {
            _custodyParkAwaitsSurvivor = false;
            _custodyParkRetryTask = null;
            Telemetry.CaptureError("the deferred account local stores park could not be retried", ex);
        }
    }

    /// <summary>
    /// The deferred notice reported when a park could not happen. Two wordings: the folder Agents could not be
    /// stopped (retried at the next identity check), or a folder Agent has not exited yet (retried once it exits).
    /// </summary>
    internal static (string UserText, string TelemetryText) CustodyParkDeferredText(bool awaitsSurvivor) => awaitsSurvivor
        ? ("account local stores not parked: a folder Agent has not exited; retried once it exits",
            "Account local stores of an unproven owner were not parked because a folder Agent has not exited; the park runs once that Agent exits")
        : ("account local stores not parked: the folder Agents could not be stopped; retried at the next identity check",
            "Account local stores of an unproven owner were not parked because the folder Agents could not be stopped; the park is retried at the next identity check");

    /// <summary>
    /// The identity flow re-verified the session's owner: re-label the local stores to it, or park them
    /// unattributed when the verified owner conflicts with the store's recorded one - see
    /// AccountLocalStoreCustody.AdoptAuthoritativeOwner. Agents are stopped first using the same park path
    /// sign-out uses. <paramref name="userId"/> is the owner the session was verified against.
    /// </summary>
    private void AdoptAuthoritativeAccountLocalStoreOwner(string userId, string sessionOwnerBefore) =>
        _ = AdoptAuthoritativeAccountLocalStoreOwnerAsync(userId, sessionOwnerBefore);

    private async Task AdoptAuthoritativeAccountLocalStoreOwnerAsync(string userId, string sessionOwnerBefore)
    {
        // Only one custody operation runs at a time; this identity check is skipped rather than
        // queued while another one is in flight.
        if (_custodyParkInFlight || _accountStoreSwitchInFlight)
            return;
        var generation = _accountGeneration.Capture();
        // While a survivor wait is armed, this request only replaces the stored retry arguments;
        // the waiting task runs it later.
        if (_custodyParkAwaitsSurvivor)
        {
            // A previous park in this generation was withheld for an unexited survivor: the retry parks only once
            // the survivor set empties, under the latest request.
            _custodyParkRetry = (userId, sessionOwnerBefore, generation);
            return;
        }
        _custodyParkInFlight = true;
        var agentsWereRunning = false;
        var survivorBlocked = false;
        var pausedForPark = false;
        var root = LauncherRuntimeOptions.GetVellaTorPath();
        var holdTaken = false;
        var recoveredStoreHold = false;
        // Unlike the switch, a sign-out alone does not make the adoption stale here; only closing
        // or a newer generation does.
        Func<bool> stillCurrent = () => !_isClosing && _accountGeneration.IsCurrent(generation);
        try
        {
            AccountLocalStoreCustody.AuthoritativeOwnerOutcome outcome;
            try
            {
                outcome = await AccountLocalStoreCustody.AdoptAuthoritativeOwnerAsync(root, userId, sessionOwnerBefore,
                    () =>
                    {
                        agentsWereRunning = _folderRunner.IsRunning || _folderRunner.HasPendingStart;
                        return PauseAgentsForCustodyParkAsync(() => { holdTaken = true; pausedForPark = agentsWereRunning; });
                    }, stillCurrent,
                    onCommitted: ScheduleOwedLinkedMerges);
                // An incomplete park or a pending switch means account-local reads/writes must wait until
                // recovery can be retried.
                if (stillCurrent() && (outcome.Parked is { Complete: false } || AccountLocalStoreCustody.HasPendingSwitch(root)))
                {
                    // Agents stay held until a later identity check or sign-in finishes recovery;
                    // the hold is taken only once.
                    HoldAgentsForIncompleteAccountSwitch();
                }
                else if (stillCurrent()
                        && AccountLocalStoreCustody.IsSafeUserId(userId?.Trim())
                        && !outcome.Superseded && !outcome.Deferred && _accountStoreSwitchHold)
                {
                    // The commit left no broken custody: retire a safety hold an earlier identity fault left standing.
                    _folderRunner.ReleaseCustodyParkHold();
                    // recoveredStoreHold lets the resume below restart Agents that this earlier
                    // hold had kept off.
                    _accountStoreSwitchHold = false;
                    recoveredStoreHold = true;
                }
            }
            catch
            {
                // A thrown custody operation withholds the agents pending a retry.
                if (stillCurrent())
                    HoldAgentsForIncompleteAccountSwitch();
                // The hold is recorded first, then the exception reaches the outer handlers for
                // logging.
                throw;
            }
            finally
            {
                _custodyParkInFlight = false;
                // The pause hold of an adoption lasts only for the operation; a lasting hold is
                // the separate switch hold set above.
                if (holdTaken)
                {
                    holdTaken = false;
                    _folderRunner.ReleaseCustodyParkHold();
                }
            }

            if (outcome.Relabelled)
                DiagLog.Ok("AUTH", "account local stores re-labelled to the relay-verified account");
            if (outcome.Superseded)
                DiagLog.Warn("AUTH", "account local stores park superseded: the session changed while the folder Agents stopped");
            if (outcome.Deferred)
            {
                // An incomplete park already holds the Agents and is reported as a move, so it
                // gets no deferred notice here.
                if (outcome.Parked is not { Complete: false })
                {
                    // A surviving Agent arms a wait that retries the park once it exits.
                    var survivorWaitNeeded = survivorBlocked || _folderRunner.HasCustodySurvivor;
                    var (parkUser, parkTelemetry) = CustodyParkDeferredText(survivorWaitNeeded);
                    // With no surviving Agent but a pending switch, the wording points at recovery
                    // rather than at stopping the Agents.
                    if (!survivorWaitNeeded && AccountLocalStoreCustody.HasPendingSwitch(root))
                    {
                        parkUser = "account local store recovery remains pending; retry sign-in after the store is available";
                        parkTelemetry = "Account local store recovery is incomplete; folder sync stays paused until recovery succeeds";
                    }
                    DiagLog.Warn("AUTH", parkUser);
                    Telemetry.CaptureNotice(parkTelemetry, "account-switch", "account-local-store-relabel-park-deferred");
                    // Only one survivor wait is armed at a time; a second deferred park only
                    // updates the stored retry through the early return above.
                    if (survivorWaitNeeded && !_custodyParkAwaitsSurvivor)
                    {
                        _custodyParkAwaitsSurvivor = true;
                        _custodyParkRetry = (userId, sessionOwnerBefore, generation);
                        // A retry task that is still waiting covers the pending generation; an extra one would
                        // re-enter the ceremony a second time.
                        if (_custodyParkRetryTask is not { IsCompleted: false })
                            _custodyParkRetryTask = RetryCustodyParkAfterSurvivorExitAsync();
                    }
                }
            }
            if (outcome.Parked is { } parked)
            {
                ReportAccountLocalStoreMove("park-unattributed-relabel-refused", parked);
                InvalidateAccountLocalStoreCaches();
            }
            // No resume while a switch hold stands, since that hold must keep the Agents off until
            // recovery.
            if (!_accountStoreSwitchHold
                && CustodyParkResumesAfterward(agentsWereRunning || recoveredStoreHold, pausedForPark || recoveredStoreHold,
                    outcome.Superseded, _isClosing, _signOutInProgress))
            {
                // The resume runs under a freshly captured generation, so a newer account change drops it.
                var resumeGeneration = _accountGeneration.Capture();
                Dispatcher.UIThread.Post(async () =>
                {
                    // Posted work runs later, so every condition is checked again on the UI thread
                    // before Agents are restarted.
                    if (_isClosing || _signOutInProgress || !_accountGeneration.IsCurrent(resumeGeneration))
                        return;
                    if (_custodyParkInFlight || _accountStoreSwitchHold)
                        return;
                    // StartMonitoring runs off the UI thread; the pure decision keeps user stops,
                    // pending starts and an unloaded folder list from being overridden.
                    if (CustodyParkResumeLeftSyncStopped(_syncStoppedByUser, _isClosing, _signOutInProgress,
                            CustodyResumeAgentsRunningOrStarting(), _folderViewModels.Count,
                            _folderRunner.IsReleaseInFlight || _folderRunner.CustodyHoldInProgress,
                            _folderRunner.AccountChangedFromPending))
                        await Task.Run(() => _folderRunner.StartMonitoring());
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or removed store keeps its owner marker; the next identity check retries the park.
            DiagLog.Warn("AUTH", "could not re-label the local store owner: " + ex.GetType().Name);
            Telemetry.CaptureNotice("Account local store owner could not be re-labelled after an identity correction", "account-switch",
                "account-local-store-relabel-failed", ex.GetType().Name);
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("account local store owner adoption failed", ex);
        }
    }

    /// <summary>
    /// A startup marker restore or the store-owner adoption: report the result and hold agents off when the
    /// switch could not complete, because an unattributed live store must never be followed by agents writing
    /// on the shared root.
    /// </summary>
    private void AdoptAccountLocalStoreOwnerAtStartup(string userId, string sessionOwnerUserId)
    {
        try
        {
            var steps = AccountLocalStoreCustody.AdoptOwnerAtStartup(
                LauncherRuntimeOptions.GetVellaTorPath(), userId, sessionOwnerUserId);
            foreach (var step in steps)
                ReportAccountLocalStoreMove(step.Step, step.Report);
            var pendingSwitch = AccountLocalStoreCustody.HasPendingSwitch(LauncherRuntimeOptions.GetVellaTorPath());
            // A failed step or a leftover switch marker means the stores are not fully attributed,
            // so Agents are held.
            if (steps.Any(step => !step.Report.Complete) || pendingSwitch)
                HoldAgentsForIncompleteAccountSwitch();
            ScheduleOwedLinkedMerges();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable or locked store at startup also holds the Agents, because the owner is
            // unproven.
            HoldAgentsForIncompleteAccountSwitch();
            DiagLog.Warn("AUTH", "could not record the local store owner: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Wakes the background retry for owed Add email merges on the UI thread; nothing is scheduled once the
    /// window is closing.
    /// </summary>
    private void ScheduleOwedLinkedMerges()
    {
        // Scheduling must happen on the UI thread, so calls from other threads are posted back
        // there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ScheduleOwedLinkedMerges);
            return;
        }
        if (_isClosing)
            return;
        (_owedLinkedMergeScheduler ??= new(RunOwedLinkedMergesAsync, () => _isClosing)).Wake();
    }

    /// <summary>
    /// One background pass over every owed merge; returns the next due time of the entries that stay owed
    /// (null when none are).
    /// </summary>
    private async Task<DateTimeOffset?> RunOwedLinkedMergesAsync()
    {
        try
        {
            var root = LauncherRuntimeOptions.GetVellaTorPath();
            var outcomes = await Task.Run(() => AccountLocalStoreCustody.RetryOwedMerges(root, DateTimeOffset.UtcNow));
            DateTimeOffset? nextDue = null;
            // Caches are refreshed whenever any merge moved entries, even if the window is closing
            // now.
            if (outcomes.Any(outcome => outcome.Report?.Moved is { Count: > 0 }))
                InvalidateAccountLocalStoreCaches();
            if (_isClosing)
                return null;
            foreach (var outcome in outcomes)
            {
                // Merged and exhausted outcomes are announced only on the pass where their state
                // changed, so each is told once.
                if (outcome is not { State: AccountLocalStoreCustody.OwedMergeState.Owed })
                {
                    if (outcome is { State: AccountLocalStoreCustody.OwedMergeState.Merged, StateChanged: true })
                    {
                        DiagLog.Ok("AUTH", $"owed account store merge finished moved={outcome.Report?.Moved.Count ?? 0}");
                        AppendUserLog("Earlier history of this account on this device is now merged.");
                    }
                    else if (outcome is { State: AccountLocalStoreCustody.OwedMergeState.Exhausted, StateChanged: true })
                    {
                        DiagLog.Warn("AUTH", "owed account store merge gave up: " + string.Join(", ", outcome.Report?.Failed ?? []));
                        var (exhaustedUserText, exhaustedKind) = OwedMergeExhaustedNotice(outcome);
                        Telemetry.CaptureNotice(exhaustedUserText, "account-switch", exhaustedKind);
                        ShowToast(Loc.T("AccountStores_ParkedTitle"), Loc.TF(OwedMergeExhaustedToastKey(outcome), outcome.Location));
                    }
                    continue;
                }

                // Keeps the earliest due time among the still-owed entries; null when no owed
                // entry has a due time.
                if (outcome.NextAttemptUtc is { } due && (nextDue is null || due < nextDue.Value))
                    nextDue = due;
            }
            return nextDue;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("owed account local store merge could not be retried", ex);
            return null;
        }
    }

    /// <summary>
    /// The toast wording for an owed merge that just exhausted its attempts, or the "kept apart" wording when
    /// conflicting entries were kept apart in the parked data.
    /// </summary>
    internal static string OwedMergeExhaustedToastKey(AccountLocalStoreCustody.OwedMergeOutcome outcome) =>
        outcome.KeptApart ? "AccountStores_MergeOwedKeptApart" : "AccountStores_MergeOwedExhausted";

    /// <summary>
    /// The (user_text, kind) notice for an owed merge that just exhausted its attempts, or for one that kept
    /// conflicting entries apart in the parked data.
    /// </summary>
    internal static (string UserText, string Kind) OwedMergeExhaustedNotice(AccountLocalStoreCustody.OwedMergeOutcome outcome) => outcome.KeptApart
        ? ("An Add email merge of account local stores found entries that conflict with the account's own; they were kept apart in the parked data",
            "account-local-store-linked-merge-kept-apart")
        : ("An Add email merge of account local stores kept failing; the attempts ran out and the parked data was left in place",
            "account-local-store-linked-merge-exhausted");

    private void HoldAgentsForIncompleteAccountSwitch()
    {
        // A single hold is kept: a second call neither holds the runner again nor repeats the user
        // message.
        if (_accountStoreSwitchHold)
            return;
        _folderRunner.HoldCustodyPark();
        _accountStoreSwitchHold = true;
        AppendUserLog("Local account history recovery is pending. Folder sync is paused; retry sign-in after the store is available.");
    }

    /// <summary>
    /// The user-facing toast for a park that moved something, or null when the move has nothing to say.
    /// Restores never toast; a park that landed in _unattributed/ names the root the data is reachable from,
    /// so the recovery is discoverable.
    /// </summary>
    internal static (string Title, string Message)? AccountLocalStoreNotice(string step, AccountLocalStoreMoveReport report, string root)
    {
        // A move of nothing or with no location has nothing to point the user at.
        if (report.Moved.Count == 0 || string.IsNullOrWhiteSpace(report.Location))
            return null;
        if (step is not ("park" or "park-unattributed" or "park-unattributed-stale-owner" or "park-unattributed-relabel-refused"))
            return null;
        // For a location such as root/_unattributed/item the parent name is _unattributed, so the
        // message also names the root.
        return string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(report.Location))), "_unattributed", StringComparison.Ordinal)
            ? (Loc.T("AccountStores_ParkedTitle"), Loc.TF("AccountStores_ParkedUnattributed", report.Location, root))
            : (Loc.T("AccountStores_ParkedTitle"), Loc.TF("AccountStores_ParkedForAccount", report.Location));
    }

    /// <summary>
    /// A move's report with its location reduced to its parent directory, unless that parent is the shared
    /// _unattributed directory.
    /// </summary>
    internal static AccountLocalStoreMoveReport SanitizedForNextUser(AccountLocalStoreMoveReport report)
    {
        if (string.IsNullOrWhiteSpace(report.Location)) return report;
        var group = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(report.Location));
        // A location with no parent directory is reported unchanged.
        if (string.IsNullOrEmpty(group))
            return report;
        // Other locations are cut to their parent, so the toast does not name the previous
        // account's own folder.
        return string.Equals(Path.GetFileName(group), "_unattributed", StringComparison.Ordinal)
            ? report
            : report with { Location = group };
    }

    private void ReportAccountLocalStoreMove(string step, AccountLocalStoreMoveReport report, string restoredUserId = null)
    {
        // An owed merge is reported as a pending background merge, not as a failure, and skips the
        // move reporting below.
        if (step == "merge-owed")
        {
            // The account's own entries were kept in the same store as other addresses'; that is data waiting, not a
            // fault: the live stores stay where they are and the merge is retried in the background.
            DiagLog.Warn("AUTH", "account local stores merge owed: " + string.Join(", ", (report.Kept ?? []).Take(20)));
            AppendUserLog("Some earlier history of this account on this device could not be merged yet. It is kept on this device and VellaTor retries in the background; nothing was deleted.");
            Telemetry.CaptureNotice("An Add email merge of account local stores could not finish; it is owed and retried in the background", "account-switch", "account-local-store-linked-merge-owed");
            return;
        }
        if (report.Moved.Count > 0)
            DiagLog.Ok("AUTH", $"account local stores {step} moved={report.Moved.Count}");
        // A successful restore puts the parked entries back into their own account's lane, so the deferred notice
        // for them must stop waiting.
        if (step == "restore" && report.Moved.Count > 0 && !string.IsNullOrEmpty(restoredUserId))
        {
            // Matches the key used when the park toast for that account was deferred past modals.
            var retireKey = "parked-stores:" + restoredUserId;
            Dispatcher.UIThread.Post(() => _noticeDeferredPastModals.Remove(retireKey));
        }
        if (AccountLocalStoreNotice(step, SanitizedForNextUser(report), LauncherRuntimeOptions.GetVellaTorPath()) is var (title, message))
        {
            // The key is built from the raw location, so repeated toasts for the same parked item
            // share one key.
            var toastKey = "parked-stores:" + Path.GetFileName(Path.TrimEndingDirectorySeparator(report.Location ?? string.Empty));
            Dispatcher.UIThread.Post(() => ShowToastAfterModals(title, message, false, toastKey));
        }
        if (report.Kept is { Count: > 0 } kept)
        {
            DiagLog.Warn("AUTH", $"account local stores {step} kept {kept.Count} parked item(s): {string.Join(", ", kept.Take(20))}");
            Telemetry.CaptureNotice($"Account local stores {step} kept {kept.Count} parked item(s) that no signed-in account was matched to", "account-switch", "account-local-store-" + step + "-kept");
        }
        if (step == "park-unattributed-relabel-refused")
            Telemetry.CaptureNotice($"An identity correction found the local store owner marker naming another account; the root's stores were parked as unattributed instead of re-labelled ({report.Moved.Count} item(s))",
                "account-switch", "account-local-store-relabel-refused");
        if (step == "park-unattributed-stale-owner")
            Telemetry.CaptureNotice($"The local store owner marker named a different account than the one signed in; the root's stores were parked as unattributed ({report.Moved.Count} item(s))",
                "account-switch", "account-local-store-stale-owner-marker");
        if (step == "park-unattributed" && report.Moved.Count > 0)
            Telemetry.CaptureNotice($"Account local stores of an unknown owner were parked as unattributed ({report.Moved.Count} item(s))",
                "account-switch", "account-local-store-park-unattributed");
        // Only incomplete moves go on to report the items left in place.
        if (report.Complete)
            return;
        DiagLog.Warn("AUTH", "account local stores " + step + " incomplete: " + string.Join(", ", report.Failed));
        Telemetry.CaptureNotice($"Account local stores {step} left {report.Failed.Count} item(s) in place", "account-switch", "account-local-store-" + step + "-incomplete");
    }

    private void InvalidateAccountLocalStoreCaches()
    {
        SentFileLocalStore.InvalidateCache();
        SentHistoryLocalStore.InvalidateCache();
        ShareLinkLocalStore.InvalidateCache();
        // The roster cache is reloaded only once the device catalog exists.
        _deviceCatalog?.ReloadRosterCache();
    }
}
