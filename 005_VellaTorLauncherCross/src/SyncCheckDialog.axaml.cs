/*
 * Runs one sync-check round against SyncCheckService and shows the result as a matrix of folders
 * by devices. RunRoundAsync opens the round with StartRoundAsync and then polls it every two
 * seconds. It stops when SyncCheckEvaluator says to finalize, when the handle's expiry passes, or
 * when the RoundTimeout token cancels. Each successful poll rebuilds the _rows collection bound to
 * FolderRows. Only a finalizing render paints status chips, the verdict banner and the offline
 * note, and reports verdict telemetry once. The window-open handler and Re-check both enter
 * through RunRoundAsync, which the _roundRunning flag gates, and closing the window cancels _cts
 * to stop any poll loop.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// "Check Sync Status" dialog. Fires one round and renders the per-folder
// device-agreement matrix plus an overall verdict. The round is opened first,
// then polled until it can be finalized or its deadline passes.
// No local database writes: the check is intrinsically online.

/// <summary>Check Sync Status dialog.</summary>
public partial class SyncCheckDialog : Window
{
    // Fixed status colours (hex only).
    private static readonly IBrush Green = new SolidColorBrush(Avalonia.Media.Color.Parse("#2EA043"));
    private static readonly IBrush Red = new SolidColorBrush(Avalonia.Media.Color.Parse("#DA3633"));
    private static readonly IBrush Amber = new SolidColorBrush(Avalonia.Media.Color.Parse("#BB8009"));
    private static readonly IBrush Neutral = new SolidColorBrush(Avalonia.Media.Color.Parse("#6E7681"));

    /// <summary>
    /// Null when the parameterless constructor is used; both round methods then return at once, and
    /// the dialog keeps its initial layout.
    /// </summary>
    private readonly SyncCheckService? _service;
    private readonly Action<string>? _onResyncFolder;
    private readonly ObservableCollection<FolderRow> _rows = [];
    // One CTS for the window's whole lifetime. Closing the dialog cancels
    // any in-flight round (OnClosed below), so the poll loop stops there.
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only after a round opens successfully. Render uses its FolderNames and FolderPaths maps
    /// to label rows, and sends verdict telemetry only when it is non-null.
    /// </summary>
    private SyncCheckRoundHandle? _handle;
    /// <summary>
    /// Set by the first finalizing Render or by FinalizeTimedOut, and cleared at the start of each
    /// round. It keeps verdict telemetry to one report per round and stops the post-loop timeout
    /// path from running after a verdict.
    /// </summary>
    private bool _finalized;
    /// <summary>
    /// 0 when idle and 1 while a round runs. Only the Interlocked calls in RunRoundAsync change it;
    /// RecheckClicked reads it.
    /// </summary>
    private int _roundRunning;
    /// <summary>
    /// Copy of the latest successful poll outcome. The catch blocks in RunRoundAsync cannot see the
    /// loop's local, so they use this to keep the last matrix.
    /// </summary>
    private SyncCheckOutcome? _lastRoundOutcome;

    /// <summary>
    /// Overall ceiling for one round, applied through CancelAfter. It is separate from the handle's
    /// ExpiresAtUtc, and whichever comes first ends the round.
    /// </summary>
    internal TimeSpan RoundTimeout { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Clock used for the loop deadline and both 45-second grace timers; it is settable so time can
    /// be supplied from outside.
    /// </summary>
    internal Func<DateTimeOffset> RoundUtcNow { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// Delay used between polls; it receives the round token so a close or timeout interrupts the
    /// wait.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> RoundDelayAsync { get; set; } = Task.Delay;

    /// <summary>
    /// Set only by a finalizing Render and cleared when a new round starts, so it stays null for a
    /// round that never got an outcome.
    /// </summary>
    public SyncCheckOutcome? FinalOutcome { get; private set; }
    /// <summary>
    /// Set as soon as a round opens, even if that round later times out without a verdict.
    /// </summary>
    public DateTimeOffset? FinalExpiresAtUtc { get; private set; }

    public SyncCheckDialog()
    {
        InitializeComponent();
        // The collection is bound once; Render's Clear and Add calls on it update the list in
        // place.
        FolderRows.ItemsSource = _rows;

        CloseButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CloseButton);
    }

    /// <summary>Production ctor: checks against the live service, runs one round on open.</summary>
    public SyncCheckDialog(SyncCheckService service, Action<string>? onResyncFolder = null) : this()
    {
        _service = service;
        _onResyncFolder = onResyncFolder;
        // RunRoundAsync catches its own exceptions, so this async event lambda does not let them
        // escape.
        Opened += async (_, _) => await RunRoundAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // The linked round source derives from this one, so cancelling it makes pending awaits
            // throw OperationCanceledException. RunRoundAsync's second catch swallows that without
            // painting anything.
            _cts.Cancel();
        }
        catch { /* never mask close */ }
        base.OnClosed(e);
    }

    // -- Round driver -----------------------------------------------------

    /// <summary>
    /// Opens a round, polls it to a verdict, and hands the terminal outcome plus
    /// handle to the service for the round's central verdict telemetry.
    /// </summary>
    private async Task RunRoundAsync()
    {
        // Coalesce all triggers for the entire open→poll→verdict round. A
        // trigger during that period is ignored; after the cycle returns to
        // idle, a later trigger can create the next independent round.
        if (_service is null || Interlocked.CompareExchange(ref _roundRunning, 1, 0) != 0)
            return;

        // Cancelled either by window close through _cts or by its own CancelAfter; the using
        // disposes it when the round ends.
        using var roundCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        try
        {
            roundCts.CancelAfter(RoundTimeout);
            await RunRoundCoreAsync(roundCts.Token);
        }
        catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
        {
            // The filter tells timeout apart from close: _cts is still live, so the cancellation
            // came from CancelAfter. The failure count is 0 and roundGone is false, so a round
            // with no successful poll reports the server as unreachable.
            FinalizeTimedOut(_lastRoundOutcome, 0, false);
        }
        catch (OperationCanceledException)
        {
            // The window closed, superseding the bounded-round token.
        }
        catch (Exception ex)
        {
            // Any other exception is also shown as a timed-out round, and a notice records only
            // the exception type name. After the window closes, nothing is painted.
            if (!_cts.IsCancellationRequested)
            {
                FinalizeTimedOut(_lastRoundOutcome, 0, false);
                Telemetry.CaptureNotice(
                    $"Check Sync Status failed ({ex.GetType().Name})",
                    "sync-check",
                    "sync-check-round-failed");
            }
        }
        finally
        {
            // Resetting in finally means every exit, including a throw, lets a later Re-check
            // start a new round.
            Interlocked.Exchange(ref _roundRunning, 0);
        }
    }

    /// <summary>The round body. <c>roundToken</c> is cancelled by the round timeout or window close.</summary>
    private async Task RunRoundCoreAsync(CancellationToken roundToken)
    {
        if (_service is null)
            return;

        // Clears all per-round state so a Re-check starts from an empty matrix. _finalized must be
        // false again for the new verdict's telemetry to be sent.
        _finalized = false;
        _handle = null;
        _lastRoundOutcome = null;
        _rows.Clear();
        OfflineNote.IsVisible = false;
        FinalOutcome = null;
        FinalExpiresAtUtc = null;
        // Disabled while the round is in flight; every path that ends a round below re-enables it.
        RecheckButton.IsEnabled = false;
        SetVerdict("…", Loc.T("SyncCheck_Checking_Title"), Loc.T("SyncCheck_Checking_Body"), Neutral);

        SyncCheckRoundHandle? handle;
        try
        {
            // The outer CancelAfter remains the round ceiling; a stalled
            // call cannot outlive it.
            handle = await _service.StartRoundAsync(false, roundToken, "user").WaitAsync(roundToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so RunRoundAsync can decide between timeout and window close.
            throw;
        }
        catch (Exception ex)
        {
            // A failed open ends here without FinalizeTimedOut, so _finalized stays false and only
            // a breadcrumb is recorded.
            _rows.Clear();
            SetVerdict("!", Loc.T("SyncCheck_Start_Failed_Title"),
                Loc.T("SyncCheck_Start_Failed_Server"), Amber);
            RecheckButton.IsEnabled = true;
            // Breadcrumb only, no capture: this is the expected offline /
            // not-signed-in path.
            Telemetry.AddBreadcrumb(
                $"Check Sync Status round open failed ({ex.GetType().Name})",
                "sync-check");
            return;
        }
        // A null handle gets its own message key, separate from the thrown-failure message above.
        if (handle is null)
        {
            _rows.Clear();
            SetVerdict("!", Loc.T("SyncCheck_Start_Failed_Title"),
                Loc.T("SyncCheck_Start_Failed_Folders"), Amber);
            RecheckButton.IsEnabled = true;
            return;
        }

        _handle = handle;
        FinalExpiresAtUtc = handle.ExpiresAtUtc;

        var expiresAtUtc = handle.ExpiresAtUtc;
        // One 45-second window is shared by the silent-device timer and the comparison-format
        // timer.
        var graceDuration = TimeSpan.FromSeconds(45);
        // Start of the current unbroken run of polls in which no device was silent; any poll that
        // names a silent device resets it to null.
        DateTimeOffset? silentResponseStartedAt = null;
        // Start of the current unbroken run of comparison-format-eligible polls; an ineligible
        // poll or a failed poll resets it.
        DateTimeOffset? comparisonFormatEligibleStartedAt = null;
        SyncCheckOutcome? lastRoundOutcome = null;
        // Only used in the unreachable notice text, counting failed polls since the last success.
        var consecutivePollFailures = 0;
        var roundGone = false;
        // Ends on window close or when the handle's expiry passes; the RoundTimeout cancellation
        // surfaces as an exception instead.
        while (!_cts.IsCancellationRequested && RoundUtcNow() < expiresAtUtc)
        {
            SyncCheckPoll? pollAttempt;
            try
            {
                pollAttempt = await _service.PollAsync(handle, roundToken).WaitAsync(roundToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SyncCheckRoundGoneException)
            {
                // Leaves the loop at once. The flag makes FinalizeTimedOut report a timeout rather
                // than an unreachable server, even when no outcome was ever seen.
                roundGone = true;
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException)
            {
                // One failed poll must not strand the dialog. Keep the round
                // token alive and continue until the deadline or a fresh
                // verdict is available.
                pollAttempt = null;
            }

            // Null here means an HTTP or JSON failure was caught, or the service returned null.
            if (pollAttempt is null)
            {
                consecutivePollFailures++;
                // Do not preserve a running comparison-format timer across a failed reply.
                comparisonFormatEligibleStartedAt = null;
            }
            else
            {
                var outcome = pollAttempt.Outcome;
                var expired = pollAttempt.Expired;
                lastRoundOutcome = outcome;
                _lastRoundOutcome = outcome;
                consecutivePollFailures = 0;
                // The ?? keeps the earliest timestamp. For example, with polls at 0, 2, … 46
                // seconds and no silent device, silentGrace becomes true at 46, since 46 − 0 ≥ 45.
                // A single poll with a silent device starts the count over.
                silentResponseStartedAt = outcome.SilentDeviceNames.Count > 0
                    ? null
                    : silentResponseStartedAt ?? RoundUtcNow();

                // The same rule as the silent timer: the earliest timestamp of an unbroken
                // eligible run is kept, and an ineligible outcome clears it.
                comparisonFormatEligibleStartedAt = SyncCheckEvaluator.IsComparisonFormatEligible(outcome)
                    ? comparisonFormatEligibleStartedAt ?? RoundUtcNow()
                    : null;
                var formatGrace = comparisonFormatEligibleStartedAt is { } formatAt
                    && RoundUtcNow() - formatAt >= graceDuration;
                var silentGrace = silentResponseStartedAt is { } silentAt
                    && RoundUtcNow() - silentAt >= graceDuration;
                // For an eligible outcome, the grace passed to the evaluator comes from the format
                // timer, not the silent timer.
                if (SyncCheckEvaluator.IsComparisonFormatEligible(outcome))
                    silentGrace = formatGrace;
                // SyncCheckEvaluator decides from the outcome, the server's expired flag and the
                // chosen grace.
                var shouldFinalize = SyncCheckEvaluator.ShouldFinalizeRound(outcome, expired, silentGrace);
                // The cause is ContinuousComparisonGrace only when finalizing, the format grace
                // has elapsed and the poll was not expired. That cause becomes the telemetry flag
                // in Render.
                Render(outcome, finalizing: shouldFinalize,
                    shouldFinalize && formatGrace && !expired
                        ? FinalizationCause.ContinuousComparisonGrace
                        : FinalizationCause.Observed);
                // Render has already set _finalized and re-enabled Re-check, so the timeout path
                // is skipped.
                if (shouldFinalize)
                    return;
            }

            try
            {
                // Two seconds between polls, including after a failed poll. The delay honours the
                // round token, so close or timeout interrupts it.
                await RoundDelayAsync(TimeSpan.FromSeconds(2), roundToken).WaitAsync(roundToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }

        // Reached after the handle expires or the round is reported gone. These checks skip a
        // closed window and a round that already has a verdict.
        if (!_cts.IsCancellationRequested && !_finalized)
            FinalizeTimedOut(lastRoundOutcome, consecutivePollFailures, roundGone);
    }

    /// <summary>Finalizes a round that ran out of time: keeps the last matrix if any, else reports the server as unreachable.</summary>
    private void FinalizeTimedOut(
        SyncCheckOutcome? lastOutcome, int consecutivePollFailures, bool roundGone)
    {
        // Unreachable only when no poll ever succeeded and the round was not reported gone. For
        // example, failures until expiry give null and false, so the notice reads "3 consecutive
        // failures" after three failed polls.
        var permanentlyUnreachable =
            lastOutcome is null && !roundGone;
        // This finalizing Render sets _finalized, sends verdict telemetry with a false grace flag
        // and paints a banner. SetVerdict below then replaces that banner with the timeout or
        // unreachable text.
        if (lastOutcome is not null)
        {
            // Preserve the latest matrix as the final one.
            Render(lastOutcome, finalizing: true,
                FinalizationCause.CachedTimeout);
        }
        else
        {
            // Without any outcome the matrix is left empty.
            _rows.Clear();
        }

        // Needed for the branch with no outcome, where Render never ran.
        _finalized = true;
        RecheckButton.IsEnabled = true;
        if (permanentlyUnreachable)
        {
            SetVerdict("!",
                Loc.T("SyncCheck_Unreachable_Title"),
                Loc.T("SyncCheck_Unreachable_Body"),
                Amber);
        }
        else
        {
            SetVerdict("!",
                Loc.T("SyncCheck_Timeout_Title"),
                Loc.T("SyncCheck_Timeout_Body"),
                Amber);
        }

        // Only the unreachable notice carries the failure count; each case uses its own notice
        // key.
        Telemetry.CaptureNotice(
            permanentlyUnreachable
                ? $"Check Sync Status round expired with no successful poll ({consecutivePollFailures} consecutive failures)"
                : "Check Sync Status round expired before every device reported",
            "sync-check",
            permanentlyUnreachable
                ? "sync-check-round-expired-unreachable"
                : "sync-check-round-expired-incomplete");
    }

    /// <summary>
    /// Only ContinuousComparisonGrace turns the telemetry flag true; Observed and CachedTimeout
    /// both pass false.
    /// </summary>
    private enum FinalizationCause
    {
        Observed,
        ContinuousComparisonGrace,
        CachedTimeout,
    }

    // -- Rendering --------------------------------------------------------

    /// <summary>
    /// Paints folder rows + cells and, when finalizing, the verdict banner.
    /// Non-finalizing renders show every folder as still being checked.
    /// </summary>
    private void Render(SyncCheckOutcome outcome, bool finalizing,
        FinalizationCause cause = FinalizationCause.Observed)
    {
        // Rows are rebuilt from scratch on every render; nothing is diffed or reused.
        _rows.Clear();
        foreach (var folder in outcome.Folders)
        {
            // Falls back to the raw folder id when there is no handle or the map lacks the id.
            var name = _handle is not null && _handle.FolderNames.TryGetValue(folder.FolderId, out var n)
                ? n
                : folder.FolderId;

            string statusText;
            IBrush statusBrush;
            // Before finalizing, every folder shows a neutral "checking" chip, with no detail and
            // no resync button.
            if (!finalizing)
            {
                statusText = Loc.T("SyncCheck_Folder_Checking");
                statusBrush = Neutral;
            }
            else
            {
                (statusText, statusBrush) = FolderStatusChip(folder);
            }

            // LocalPath stays empty when unknown, which makes HasLocalPath false. Resync is
            // offered only on a finalized Divergence folder and only when a callback was supplied.
            var row = new FolderRow
            {
                FolderId = folder.FolderId,
                FolderName = name,
                LocalPath = _handle is not null && _handle.FolderPaths.TryGetValue(folder.FolderId, out var p)
                    ? p
                    : string.Empty,
                StatusText = statusText,
                StatusBrush = statusBrush,
                Detail = finalizing ? folder.Detail : null,
                CanResync = finalizing && folder.Status is SyncCheckStatus.Divergence
                            && _onResyncFolder is not null
            };
            // Cells are built even while not finalizing, so device glyphs show live progress under
            // the neutral chips.
            foreach (var cell in folder.Cells)
                row.Cells.Add(BuildCell(cell));
            _rows.Add(row);
        }

        // The banner and the offline note change only on finalizing renders.
        if (finalizing)
        {
            FinalOutcome = outcome;
            UpdateBanner(outcome);
            if (outcome.SilentDeviceNames.Count > 0)
            {
                OfflineNote.IsVisible = true;
                OfflineNote.Text = Loc.TF("SyncCheck_NoResponse",
                    string.Join(", ", outcome.SilentDeviceNames));
            }
            else
            {
                OfflineNote.IsVisible = false;
            }
        }

        // Once finalized, a round is only re-opened by the user clicking
        // Re-check (which resets _finalized).
        if (finalizing && !_finalized)
        {
            // The guard sends verdict telemetry at most once per round. FinalOutcome and the
            // banner above are still repainted if a later finalizing render comes.
            _finalized = true;
            RecheckButton.IsEnabled = true;
            if (_handle is not null)
            {
                // Needs the handle; the last argument is true only for the continuous
                // comparison-format grace cause.
                _service?.CaptureVerdictTelemetry(_handle, outcome,
                    cause == FinalizationCause.ContinuousComparisonGrace);
            }
        }
    }

    /// <summary>
    /// Appended to the body of both passing verdicts.
    /// </summary>
    internal static string NotComparedNote => Loc.T("SyncCheck_NotCompared_Note");

    /// <summary>
    /// Overall banner from the verdict. A disagreement/incomplete outcome
    /// never wears green.
    /// </summary>
    private void UpdateBanner(SyncCheckOutcome outcome)
    {
        // Any single-device folder switches the pass title to its single variant and appends the
        // single-device note.
        var singleDevice = outcome.Folders.Any(IsSingleDeviceFolder);
        var singleDeviceNote = singleDevice ? Loc.T("SyncCheck_SingleDevice_Note") : string.Empty;

        // Checked before the switch, so even a Match overall can show the amber Incomplete banner.
        // Its body is only the single-device note, which may be empty.
        if (SyncCheckPresentation.MustRefuseGreenVerdict(outcome))
        {
            SetVerdict("!", Loc.T("SyncCheck_Incomplete_Title"),
                singleDeviceNote.Trim(),
                Amber);
            return;
        }

        // An Overall value without a case here leaves the banner as it was.
        switch (outcome.Overall)
        {
            case SyncCheckStatus.Match:
                // A folder with no other device to compare against is uncompared,
                // not failed. Say that rather than presenting an inert round as proof.
                SetVerdict("✓",
                    Loc.T(singleDevice ? "SyncCheck_Pass_Title_Single" : "SyncCheck_Pass_Title"),
                    Loc.T("SyncCheck_Pass_Body") + singleDeviceNote + NotComparedNote,
                    Green);
                break;
            case SyncCheckStatus.MatchOffline:
                // One offline device picks the singular word; zero or two or more pick the plural.
                var offlineCount = outcome.OfflineDeviceNames.Count;
                var offlineNames = string.Join(", ", outcome.OfflineDeviceNames);
                var deviceWord = Loc.T(offlineCount == 1
                    ? "SyncCheck_Device_Singular"
                    : "SyncCheck_Device_Plural");
                SetVerdict("✓", Loc.T("SyncCheck_Pass_Title_Online"),
                    Loc.TF("SyncCheck_PassOffline_Body", offlineCount, deviceWord, offlineNames) + singleDeviceNote + NotComparedNote,
                    Green);
                break;
            case SyncCheckStatus.Divergence:
                SetVerdict("✗", Loc.T("SyncCheck_Divergence_Title"),
                    Loc.T("SyncCheck_Divergence_Body"),
                    Red);
                break;
            case SyncCheckStatus.NotResponding:
                SetVerdict("!", Loc.T("SyncCheck_Incomplete_Title"),
                    Loc.T("SyncCheck_Incomplete_Body"),
                    Amber);
                break;
            case SyncCheckStatus.InProgress:
                // The InProgress message depends on whether any cell flags an unverified
                // comparison format.
                var authoritativeFormatIssue = outcome.Folders.Any(folder =>
                    folder.Cells.Any(cell => cell.ComparisonFormatUnverified));
                var verdict = Loc.T(authoritativeFormatIssue
                    ? "SyncCheck_ComparisonFormat_Body"
                    : "SyncCheck_Busy_Body");
                // When flagged cells and ordinary busy-after-response cells are both present, the
                // busy text is added after the format text.
                if (authoritativeFormatIssue
                    && outcome.Folders.Any(folder => folder.Cells.Any(cell =>
                        cell.State == SyncCheckCellState.ResponseThenBusy
                        && !cell.ComparisonFormatUnverified)))
                {
                    verdict += " " + Loc.T("SyncCheck_Busy_Body");
                }
                // Silent and offline names are merged without duplicates, but they are listed only
                // in the comparison-format case.
                var silentNames = outcome.SilentDeviceNames
                    .Concat(outcome.OfflineDeviceNames).Distinct().ToArray();
                if (authoritativeFormatIssue && silentNames.Length > 0)
                    verdict += " " + Loc.TF("SyncCheck_NoResponse",
                        string.Join(", ", silentNames));
                SetVerdict("⏳",
                    Loc.T(authoritativeFormatIssue
                        ? "SyncCheck_ComparisonFormat_Title" : "SyncCheck_Busy_Title"),
                    verdict, Amber);
                break;
            case SyncCheckStatus.Blocked:
                SetVerdict("!", Loc.T("SyncCheck_Blocked_Title"),
                    Loc.T("SyncCheck_Blocked_Body"), Amber);
                break;
            case SyncCheckStatus.Donor:
                SetVerdict("⏳", Loc.T("SyncCheck_Donor_Title"),
                    Loc.T("SyncCheck_Donor_Body"),
                    Amber);
                break;
        }
    }

    /// <summary>Paints the verdict banner in <paramref name="color"/> at 16 % alpha.</summary>
    private void SetVerdict(string glyph, string text, string sub, IBrush color)
    {
        VerdictGlyph.Text = glyph;
        VerdictText.Text = text;
        VerdictSub.Text = sub;
        // The banner background reuses the colour at 0.16 opacity. The cast needs a
        // SolidColorBrush, which each of the four banner brushes is.
        VerdictBanner.Background = new SolidColorBrush(((SolidColorBrush)color).Color, 0.16);
        VerdictGlyph.Foreground = color;
    }

    private static (string Text, IBrush Brush) FolderStatusChip(SyncCheckFolderResult folder)
    {
        var text = SyncCheckPresentation.FolderStatusText(folder);
        // The guarded Match arm must stay before the plain Match arm. It makes single-device,
        // unsubscribed or offline-device matches neutral rather than green.
        var brush = folder.Status switch
        {
            SyncCheckStatus.Match when IsSingleDeviceFolder(folder)
                                      || SyncCheckPresentation.HasNoSubscribedDevices(folder)
                                      || SyncCheckPresentation.HasOfflineDevice(folder) => Neutral,
            SyncCheckStatus.Match => Green,
            SyncCheckStatus.Divergence => Red,
            SyncCheckStatus.Blocked => Amber,
            SyncCheckStatus.Donor => Amber,
            SyncCheckStatus.InProgress => Amber,
            _ => Neutral,
        };
        return (text, brush);
    }

    /// <summary>Builds one device cell's display glyph, colour and tooltip.</summary>
    private static Cell BuildCell(SyncCheckCell cell)
    {
        // The display name comes from both the device name and the device id.
        var deviceName = FolderPeerDisplayName.Resolve(cell.DeviceName, cell.DeviceId);
        return cell.State switch
        {
            SyncCheckCellState.Quarantined => new Cell
            {
                DeviceName = deviceName,
                Glyph = "!",
                Brush = CellAmber,
                Tip = Loc.T("SyncCheck_Blocked_Body")
            },
            SyncCheckCellState.Agree => new Cell
            {
                DeviceName = deviceName,
                Glyph = "✓",
                Brush = CellGreen,
                Tip = Loc.T("SyncCheck_Cell_Match")
            },
            SyncCheckCellState.Disagree => new Cell
            {
                DeviceName = deviceName,
                Glyph = "✗",
                Brush = CellRed,
                Tip = Loc.T("SyncCheck_Cell_Differs")
            },
            SyncCheckCellState.ResponseThenBusy => new Cell
            {
                DeviceName = deviceName,
                Glyph = "⏳",
                Brush = CellAmber,
                Tip = Loc.T(cell.ComparisonFormatUnverified
                    ? "SyncCheck_Cell_ComparisonFormat"
                    : "SyncCheck_Cell_Busy")
            },
            SyncCheckCellState.Donor => new Cell
            {
                DeviceName = deviceName,
                Glyph = "⏳",
                Brush = CellAmber,
                Tip = Loc.T("SyncCheck_Cell_Donor")
            },
            SyncCheckCellState.Missing => new Cell
            {
                DeviceName = deviceName,
                Glyph = "!",
                Brush = CellAmber,
                Tip = Loc.TF("SyncCheck_FolderMissingOnDevice", deviceName)
            },
            SyncCheckCellState.NotSubscribed => new Cell
            {
                DeviceName = deviceName,
                Glyph = "—",
                Brush = CellMuted,
                Tip = Loc.T("SyncCheck_Cell_NotSubscribed")
            },
            // Every other state shares the same restrained "no response" treatment.
            _ => new Cell
            {
                DeviceName = deviceName,
                Glyph = "?",
                Brush = CellMuted,
                Tip = Loc.T("SyncCheck_Cell_NoResponse")
            },
        };
    }

    // Fixed status colours (hex only), translated tips.
    private static readonly IBrush CellGreen = new SolidColorBrush(Avalonia.Media.Color.Parse("#3FB950"));
    private static readonly IBrush CellRed = new SolidColorBrush(Avalonia.Media.Color.Parse("#F85149"));
    private static readonly IBrush CellAmber = new SolidColorBrush(Avalonia.Media.Color.Parse("#D29922"));
    private static readonly IBrush CellMuted = new SolidColorBrush(Avalonia.Media.Color.Parse("#8B949E"));

    /// <summary>One device cell: name, glyph, fixed colour brush and tooltip.</summary>
    public sealed class Cell
    {
        public string DeviceName { get; init; } = string.Empty;
        public string Glyph { get; init; } = string.Empty;
        public string Tip { get; init; } = string.Empty;
        public IBrush Brush { get; init; } = CellMuted;
    }

    /// <summary>One folder row in the matrix (id + resolved name + chip + cells).</summary>
    public sealed class FolderRow
    {
        public string FolderId { get; init; } = string.Empty;
        public string FolderName { get; init; } = string.Empty;
        public string LocalPath { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public IBrush StatusBrush { get; init; } = Neutral;
        public ObservableCollection<Cell> Cells { get; }
            = new ObservableCollection<Cell>();

        /// <summary>
        /// A whitespace-only path counts as absent.
        /// </summary>
        public bool HasLocalPath => !string.IsNullOrWhiteSpace(LocalPath);

        /// <summary>Detail text shown under a finalized folder row.</summary>
        public string? Detail { get; init; }
        /// <summary>
        /// Detail is null on non-finalizing renders, so no detail shows while checking.
        /// </summary>
        public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

        /// <summary>Targeted Re-sync offered only on a Divergence folder.</summary>
        public bool CanResync { get; init; }
    }

    /// <summary>
    /// Shared by the banner's single-device note and the folder chip colour.
    /// </summary>
    private static bool IsSingleDeviceFolder(SyncCheckFolderResult folder)
        => SyncCheckPresentation.IsSingleDeviceFolder(folder);

    private async void RecheckClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A disabled button or a running round makes the click a no-op. RunRoundAsync also guards
        // itself with CompareExchange.
        if (!RecheckButton.IsEnabled || Volatile.Read(ref _roundRunning) != 0)
            return;
        await RunRoundAsync();
    }

    /// <summary>"Re-sync this folder" on a Divergence row: hands the folder id to the resync callback.</summary>
    private void ResyncClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The folder id comes from the button's Tag; a missing or blank id does nothing.
        if (sender is not Button b)
            return;

        if (b.Tag is string folderId && !string.IsNullOrWhiteSpace(folderId))
        {
            _onResyncFolder?.Invoke(folderId);
            // The note is queued on the UI thread after the callback returns. It lasts only until
            // the next finalizing render rewrites or hides it.
            Dispatcher.UIThread.Post(() =>
            {
                OfflineNote.IsVisible = true;
                OfflineNote.Text = Loc.T("SyncCheck_ResyncRequested");
            });
        }
    }
}
