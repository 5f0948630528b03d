/*
 * Drives a macOS key-replacement recovery for one profile, from reading the stored recovery record
 * through remote progress, grant comparison, optional email sign-in and final activation. Opening
 * the window runs LoadLocalAsync under the profile lock, then starts a 5-second poll timer and may
 * send one resume request. Every user or timer action goes through RunAsync or SignInAsync, which
 * share _pending as the single busy flag and cancellation handle. Once the server reports
 * readiness, ActivateAndRestartAsync prepares a generation, writes a handoff, waits for the helper
 * and shuts the app down. A prepared generation held in _prepared blocks closing until it is
 * either handed off or aborted by DisarmAsync.
 */
using System.Net;
using Avalonia.Automation;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Service-neutral recovery/resume shown only by the exact new macOS instance owning this exact operation ID.</summary>
internal sealed class MacOwnKeyReplacementWindow : Window
{
    /// <summary>
    /// Labels each recovery step for diagnostics; RunAsync keeps a local stage that
    /// ActivateAndRestartAsync updates through a callback, so a failure is reported against the
    /// last step actually reached.
    /// </summary>
    internal enum RecoveryStage { Load, ResumeRequest, ImportGrant, PrepareActivation, WriteHandoff, StartHelper, AbortActivation, SignInAvailability, SendEmail, VerifyEmail }
    /// <summary>
    /// Substituted into the source-device step text as the name this requesting device appears
    /// under, next to the chosen source device's name and platform.
    /// </summary>
    internal const string RecoveryRequestDeviceName = "Mac key recovery";
    /// <summary>
    /// Counts consecutive transient failures of background polls only; it is reset by any
    /// successful RunAsync request, by a Resume click and by a successful email verification.
    /// </summary>
    private readonly BackgroundPollFailureTracker _pollFailures = new();
    /// <summary>
    /// _profile is the profile directory used both for the profile lock and for locating
    /// account-session.json.
    /// </summary>
    private readonly string _profile; private readonly TextBlock _headerTitle = new() { FontSize = 22 }; private readonly TextBlock _recoveryOnlyBody = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap }; private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap }, _pairing = new() { FontSize = 20, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, _sourcePrompt = new()
    {
        FontWeight = Avalonia.Media.FontWeight.Medium,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };
    private readonly ComboBox _sourceCombo = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly TextBlock _sourceSteps = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly StackPanel _sourcePanel;
    /// <summary>
    /// Holds the last non-null candidate list; it starts empty, so the picker stays hidden until
    /// RunAsync supplies candidates.
    /// </summary>
    private IReadOnlyList<OwnDeviceKeySourceCandidate> _currentCandidates;
    /// <summary>
    /// Kept across list refreshes so the user's choice survives re-rendering as long as a candidate
    /// with the same ordinal device ID is still listed.
    /// </summary>
    private string? _selectedSourceDeviceId;
    /// <summary>
    /// Stored so a culture change can re-format the pairing text without re-reading the record; it
    /// stays null if the fingerprint cannot be derived.
    /// </summary>
    private string? _pairingCodeDigits;
    /// <summary>
    /// True only while RefreshSourceCandidatesView assigns ItemsSource and SelectedIndex, so those
    /// programmatic changes are not treated as a user choice.
    /// </summary>
    private bool _suppressSelectionChange;
    internal string? SelectedSourceDeviceId => _selectedSourceDeviceId;
    /// <summary>
    /// Cleared by RunAsync once activation is ready or a grant code exists, which hides the picker
    /// even when candidates remain.
    /// </summary>
    private bool _sourcePickerAllowed = true;
    private readonly TextBlock _grant = new() { FontSize = 20, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button _resume = new(), _confirm = new() { IsVisible = false }, _cancel = new() { IsVisible = false };
    private readonly Button _sendCode = new(), _verifyCode = new();
    private readonly TextBlock _email = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Six characters at most, masked; the box is emptied after every sign-in attempt.
    /// </summary>
    private readonly TextBox _code = new() { MaxLength = 6, PasswordChar = '●' };
    private readonly TextBlock _registrationConsentText = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly CheckBox _registrationConsent;
    private readonly StackPanel _signIn = new() { Spacing = 10, IsVisible = false };
    private readonly Avalonia.Threading.DispatcherTimer _autoPollTimer;
    /// <summary>
    /// Set after a non-transient RunAsync failure; it stops background polling until Resume is
    /// clicked or email verification succeeds.
    /// </summary>
    private bool _autoPollHalted;
    /// <summary>
    /// _activationReady sends RunAsync straight into activation. _exitApproved is set only after
    /// the helper acknowledges, and it lets Closing proceed and stops DisarmAsync from aborting.
    /// </summary>
    private bool _activationReady, _exitApproved;
    /// <summary>
    /// Non-null from PrepareActivationAsync until the app exits or an abort succeeds; while it is
    /// set, closing the window is refused.
    /// </summary>
    private MacOwnKeyPreparedGeneration? _prepared;
    /// <summary>
    /// Stays Guid.Empty until LoadLocalAsync reads a record, and every action returns early while
    /// it is empty.
    /// </summary>
    private Guid _operationId;
    /// <summary>
    /// The grant code last returned by the server; a confirm run requires it, and while it is set
    /// background polling pauses.
    /// </summary>
    private string? _comparedGrantCode;
    /// <summary>
    /// Cancellation source of the one in-flight operation; a non-null value means busy, and each
    /// operation clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Localization key of the current status, so OnCultureChanged can re-translate the text.
    /// </summary>
    private string? _statusKey;
    /// <summary>
    /// Reduces an exception to a stage, a coarse category and an optional HTTP status, never the
    /// exception message; for example, an HttpRequestException carrying 503 during ResumeRequest
    /// yields "stage=ResumeRequest category=http status=503".
    /// </summary>
    internal static string FailureDiagnostic(RecoveryStage stage, Exception error)
    {
        // Arms match in order, so any IOException subtype such as a missing file maps to
        // storage-unavailable, and TaskCanceledException maps to cancelled.
        var category = error switch
        {
            HttpRequestException http => "http",
            InvalidDataException => "state-changed",
            UnauthorizedAccessException => "access-denied",
            IOException => "storage-unavailable",
            OperationCanceledException => "cancelled",
            _ => "unexpected"
        };
        // A status is added only when the HttpRequestException carries a StatusCode; a request
        // that got no response contributes nothing.
        var status = error is HttpRequestException { StatusCode: { } httpStatus } ? $" status={(int)httpStatus}" : "";
        return $"stage={stage} category={category}{status}";
    }
    private static void ReportFailure(RecoveryStage stage, Exception error)
    {
        DiagLog.Notice("MAC-KEY-RECOVERY", FailureDiagnostic(stage, error),
            "mac-key-recovery", stage.ToString());
    }
    internal MacOwnKeyReplacementWindow(string profile)
    {
        _profile = profile;
        // The consent label is a separate TextBlock so ApplyStaticLocalization can re-translate it
        // in place.
        _registrationConsent = new() { Content = _registrationConsentText };
        _sourcePanel = new StackPanel { Spacing = 8, IsVisible = false };
        _sourcePanel.Children.Add(_sourcePrompt);
        _sourcePanel.Children.Add(_sourceCombo);
        _sourcePanel.Children.Add(_sourceSteps);
        _currentCandidates = Array.Empty<OwnDeviceKeySourceCandidate>();
        // The tick interval is the tracker's PollInterval, so 36 consecutive transient failures
        // span roughly three minutes; the timer is started only after a successful load.
        _autoPollTimer = new() { Interval = BackgroundPollFailureTracker.PollInterval };
        // Each tick goes through PollRemoteProgressAsync, which drops the tick unless the window
        // is idle in the waiting state.
        _autoPollTimer.Tick += async (_, _) => await PollRemoteProgressAsync();
        Width = 660; Height = 540; MinWidth = 520; MinHeight = 440;
        // Test-only automation contract; users still read the localized text.
        AutomationProperties.SetAutomationId(this, "MacOwnKeyReplacement");
        AutomationProperties.SetAutomationId(_resume, "MacReplacementResume");
        AutomationProperties.SetAutomationId(_confirm, "MacReplacementConfirmGrant");
        AutomationProperties.SetAutomationId(_status, "MacReplacementStatus");
        AutomationProperties.SetAutomationId(_sourceCombo, "OwnDeviceKeySourceCombo");
        AutomationProperties.SetAutomationId(_sourceSteps, "OwnDeviceKeySourceSteps");
        _sourceCombo.SelectionChanged += OnSourceSelectionChanged;
        _signIn.Children.Add(_registrationConsent); _signIn.Children.Add(_email); _signIn.Children.Add(_sendCode); _signIn.Children.Add(_code); _signIn.Children.Add(_verifyCode);
        AutomationProperties.SetAutomationId(_sendCode, "MacReplacementSendCode");
        AutomationProperties.SetAutomationId(_verifyCode, "MacReplacementVerifyCode");
        AutomationProperties.SetAutomationId(_registrationConsent, "MacReplacementRegistrationConsent");
        // Texts are set before the layout is built so the first render is already localized.
        ApplyStaticLocalization();
        Content = new ScrollViewer { Content = new StackPanel { Margin = new(24), Spacing = 16, Children =
        {
            _headerTitle,
            _recoveryOnlyBody,
            _pairing, _sourcePanel, _grant, _status, _signIn,
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                Children = { _resume, _confirm, _cancel } }
        } } };
        // Opening the window, not construction, triggers the load, the culture subscription and
        // the first remote request.
        Opened += async (_, _) => await OpenRecoveryAsync();
        // A manual Resume clears the halt flag and the failure count, so background polling
        // restarts with a fresh retry window.
        _resume.Click += async (_, _) => { _autoPollHalted = false; _pollFailures.Reset(); await RunAsync(compare:false); };
        // RunAsync ignores a confirm run unless a grant code has been received.
        _confirm.Click += async (_, _) => await RunAsync(compare:true);
        _sendCode.Click += async (_, _) => await SignInAsync(verify:false);
        _verifyCode.Click += async (_, _) => await SignInAsync(verify:true);
        // Cancel only signals the token; status, abort and button cleanup happen in the running
        // operation's catch and finally blocks.
        _cancel.Click += (_, _) => _pending?.Cancel();
        Closing += (_, e) =>
        {
            // Closing is refused while an operation runs or a prepared generation exists, unless
            // activation already approved exit; the pending cancellation then lets RunAsync
            // disarm, after which a later close can succeed.
            if (!_exitApproved && (_pending is not null || _prepared is not null))
            {
                e.Cancel = true; _pending?.Cancel();
                SetStatus("MacKeyRecovery_ActivationUnresolved");
            }
        };
        // A retained window handler must not keep the recovery DTO, cancellation,
        // image, or window object alive after the window closes.
        Closed += (_, _) =>
        {
            // Closed undoes everything OpenRecoveryAsync and RunAsync started: the timer, the
            // culture subscription and any in-flight request.
            _autoPollTimer.Stop();
            VellaTor.Core.Localization.Loc.Instance.CultureChanged -= OnCultureChanged;
            _pending?.Cancel();
        };
    }

    private void SetStatus(string key)
    {
        // The key is stored before translation so a culture change re-translates the current
        // status.
        _statusKey = key;
        _status.Text = VellaTor.Core.Localization.Loc.T(key);
    }

    private void OnCultureChanged()
    {
        // Posts to the UI dispatcher so controls are updated on the UI thread whichever thread
        // raises the culture event.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ApplyStaticLocalization();
            if (_statusKey is not null)
            {
                _status.Text = VellaTor.Core.Localization.Loc.T(_statusKey);
            }
            if (_pairingCodeDigits is not null)
            {
                _pairing.Text = string.Format(
                    VellaTor.Core.Localization.Loc.T("MacReplacement_PairingCode"),
                    _pairingCodeDigits);
            }
            if (_comparedGrantCode is not null)
            {
                _grant.Text = string.Format(
                    VellaTor.Core.Localization.Loc.T("MacReplacement_GrantCode"),
                    _comparedGrantCode);
            }
            // Rebuilding the picker re-translates its prompt and step text while keeping the
            // stored selection.
            RefreshSourceCandidatesView();
        });
    }

    private void ApplyStaticLocalization()
    {
        Title = VellaTor.Core.Localization.Loc.T("MacReplacement_Title");
        _headerTitle.Text = VellaTor.Core.Localization.Loc.T("MacReplacement_Title");
        _recoveryOnlyBody.Text = VellaTor.Core.Localization.Loc.T("MacReplacement_RecoveryOnly");
        _resume.Content = VellaTor.Core.Localization.Loc.T("MacReplacement_Resume");
        _confirm.Content = VellaTor.Core.Localization.Loc.T("MacReplacement_ConfirmGrant");
        _cancel.Content = VellaTor.Core.Localization.Loc.T("MacKeyRecovery_Cancel");
        _sendCode.Content = VellaTor.Core.Localization.Loc.T("SignIn_SendCode");
        _verifyCode.Content = VellaTor.Core.Localization.Loc.T("MacReplacement_SignInAction");
        _code.Watermark = VellaTor.Core.Localization.Loc.T("MacReplacement_Code");
        _registrationConsentText.Text = VellaTor.Core.Localization.Loc.T("MacReplacement_SignInConsent");
    }

    /// <summary>
    /// Ready adds the same selection surface used by the normal paired-Mac flow;
    /// the peer comparison consent remains the durable account authorization.
    /// </summary>
    internal void UpdateSourceCandidates(
        IReadOnlyList<OwnDeviceKeySourceCandidate> candidates,
        bool allowVisible = true)
    {
        // The visibility flag is always applied, but a null list keeps the previous candidates
        // instead of clearing them.
        _sourcePickerAllowed = allowVisible;
        if (candidates is not null)
        {
            _currentCandidates = candidates;
        }
        RefreshSourceCandidatesView();
    }

    private void RefreshSourceCandidatesView()
    {
        // With no candidates or no permission the panel is hidden and the combo is left as it was.
        if (!_sourcePickerAllowed || _currentCandidates.Count == 0)
        {
            _sourcePanel.IsVisible = false;
            return;
        }
        _sourcePrompt.Text = VellaTor.Core.Localization.Loc.T(
            "OwnDeviceKey_SourceDevicePrompt");
        // Selection rule: keep the stored device if it is still listed; otherwise take the first
        // online candidate, or index 0 if none is online. For example, with [A offline, B online,
        // C online] and nothing stored, B is chosen and its ID is stored.
        var selectedIndex = -1;
        if (!string.IsNullOrWhiteSpace(_selectedSourceDeviceId))
        {
            for (var index = 0; index < _currentCandidates.Count; index++)
            {
                if (string.Equals(
                    _currentCandidates[index].DeviceId, _selectedSourceDeviceId,
                    StringComparison.Ordinal))
                {
                    selectedIndex = index;
                    break;
                }
            }
        }
        if (selectedIndex < 0)
        {
            selectedIndex = 0;
            for (var index = 0; index < _currentCandidates.Count; index++)
            {
                if (_currentCandidates[index].IsOnline)
                {
                    selectedIndex = index;
                    break;
                }
            }
            // Storing the fallback choice means later refreshes keep it even if another device
            // comes online first.
            _selectedSourceDeviceId = _currentCandidates[selectedIndex].DeviceId;
        }
        // The try/finally keeps an exception during assignment from leaving selection handling
        // permanently muted.
        _suppressSelectionChange = true;
        try
        {
            _sourceCombo.ItemsSource = _currentCandidates
                .Select(candidate => candidate.FormatOptionLabel())
                .ToList();
            _sourceCombo.SelectedIndex = selectedIndex;
        }
        finally
        {
            _suppressSelectionChange = false;
        }
        // selectedIndex is in range here because the list was checked non-empty and the index came
        // from it.
        UpdateSelectedSourceSteps(_currentCandidates[selectedIndex]);
        _sourcePanel.IsVisible = true;
    }

    private void OnSourceSelectionChanged(
        object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionChange)
        {
            return;
        }
        var selectedIndex = _sourceCombo.SelectedIndex;
        // A negative index appears when the combo has no selection, for example while items are
        // being replaced.
        if (selectedIndex < 0 || selectedIndex >= _currentCandidates.Count)
        {
            return;
        }
        var selected = _currentCandidates[selectedIndex];
        _selectedSourceDeviceId = selected.DeviceId;
        UpdateSelectedSourceSteps(selected);
    }

    private void UpdateSelectedSourceSteps(
        OwnDeviceKeySourceCandidate selected)
    {
        // Step text names the chosen source device, its formatted platform and this device's
        // request name.
        _sourceSteps.Text = VellaTor.Core.Localization.Loc.TF(
            "OwnDeviceKey_SourceDeviceSteps", selected.DeviceName,
            OwnDeviceKeySourceCandidate.FormatPlatform(selected.Platform),
            RecoveryRequestDeviceName);
    }

    private async Task OpenRecoveryAsync()
    {
        // Removing before adding keeps a single handler if Opened is raised more than once.
        VellaTor.Core.Localization.Loc.Instance.CultureChanged -= OnCultureChanged;
        VellaTor.Core.Localization.Loc.Instance.CultureChanged += OnCultureChanged;
        await LoadLocalAsync();
        // A failed load leaves the ID empty, so neither the timer nor any request starts.
        if (_operationId == Guid.Empty) return;
        _autoPollTimer.Start();
        // Do not make a POST /reconcile request merely to display awaiting/ready:
        // stored credentials/grants resume without that request. Send exactly one
        // request when there is no durable remote progress at all.
        if (!_activationReady && !_signIn.IsVisible)
        {
            await RunAsync(compare:false);
        }
    }

    /// <summary>
    /// Polling runs only in the plain waiting state: it skips when hidden, exiting, busy, ready to
    /// activate, awaiting grant comparison, showing sign-in, halted, or without an operation.
    /// </summary>
    private async Task PollRemoteProgressAsync()
    {
        if (!IsVisible || _exitApproved || _pending is not null ||
            _activationReady || _comparedGrantCode is not null || _signIn.IsVisible ||
            _autoPollHalted || _operationId == Guid.Empty) return;
        await RunAsync(compare:false, isBackgroundPoll:true);
    }

    private async Task LoadLocalAsync()
    {
        try
        {
            // Lock acquisition is bounded to five seconds; a timeout surfaces as cancellation and
            // is reported like any other load failure.
            using var loadBudget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var recoveryLock = await VellaTor.DesktopUpdate.ProfileEpochGuard
                .AcquireAsync(_profile, loadBudget.Token);
            var recovery = MacOwnKeyReplacement.Read(recoveryLock);
            // A missing or unreadable pointer becomes an IOException, so it is reported under the
            // storage-unavailable category.
            if (recovery.State != SecureStoreState.Found)
            {
                throw new IOException("Recovery is unavailable.");
            }
            var record = MacOwnKeyReplacement.ReadRequiredRecovery(
                recoveryLock, recovery.Value!.OperationId);
            _operationId = record.OperationId;
            // These are the local record phases; RunAsync judges readiness from the different set
            // of states returned by the remote calls.
            _activationReady = record.Phase is "grant-imported" or "generation-prepared";
            // Sign-in starts visible only when a submitted credential is recorded, which also
            // suppresses the automatic first request.
            _signIn.IsVisible = record.Credential?.Phase == "submitted";
            _pairingCodeDigits =
                VellaTor.Core.Crypto.PairingFingerprint.TryFromPublicKeyBase64(record.CandidatePublicKey);
            _pairing.Text = string.Format(
                VellaTor.Core.Localization.Loc.T("MacReplacement_PairingCode"),
                _pairingCodeDigits);
            SetStatus(record.Phase is "grant-imported" or "generation-prepared"
                      ? "MacReplacement_ReadyToActivate" : "MacReplacement_Waiting");
        }
        catch (Exception error)
        {
            // Corrupt/colliding state is a support fact, not an empty setup.
            ReportFailure(RecoveryStage.Load, error);
            SetStatus("MacReplacement_Unavailable");
            // Resume stays disabled because RunAsync returns before its finally block while the
            // operation ID is empty.
            _resume.IsEnabled = false;
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:MacOwnKeyPreparedGeneration ownership transfers to the bounded activation launch.")]
    private async Task RunAsync(bool compare, bool isBackgroundPoll = false)
    {
        // Re-entry is refused while another operation holds _pending, so a timer tick cannot
        // overlap a button click.
        if (_pending is not null || _operationId == Guid.Empty ||
            (compare && _comparedGrantCode is null)) return;
        using var cancellation = new CancellationTokenSource();
        _pending = cancellation;
        _resume.IsEnabled = false;
        _confirm.IsEnabled = false;
        // Background polls show neither Cancel nor the working text, so the last meaningful status
        // stays on screen.
        if (!isBackgroundPoll)
        {
            _cancel.IsVisible = true;
            SetStatus("MacKeyRecovery_Working");
        }
        var stage = compare ? RecoveryStage.ImportGrant : RecoveryStage.ResumeRequest;
        try
        {
            // Readiness known from the stored record skips the remote request and goes straight to
            // activation.
            if (_activationReady && !compare)
            {
                await ActivateAndRestartAsync(cancellation.Token, value => stage = value);
                return;
            }

            var progress = compare
                ? await MacOwnKeyReplacement.ImportConfirmedGrantAsync(
                    _profile, _operationId, _comparedGrantCode!, cancellation.Token)
                : await MacOwnKeyReplacement.ResumeRemoteRequestAsync(
                    _profile, _operationId, cancellation.Token);
            // Any successful request clears the transient-failure count.
            _pollFailures.Reset();
            var state = progress.State;
            // Readiness here comes from the remote state strings; any other state leaves
            // activation for a later run.
            _activationReady = state is "grant-imported" or "rekey-after-restart" or
                "ready-to-activate";
            _comparedGrantCode = progress.GrantCode;
            // The picker is offered only while waiting: once activation is ready or a grant code
            // must be compared, it is hidden.
            UpdateSourceCandidates(
                progress.SourceCandidates,
                allowVisible: !_activationReady && progress.GrantCode is null);
            _grant.Text = progress.GrantCode is null ? "" : string.Format(
                VellaTor.Core.Localization.Loc.T("MacReplacement_GrantCode"), progress.GrantCode);
            // The old Mac must compare the immutable successor in its own pinned
            // profile. Hiding consent until the server claims waiting was false.
            _confirm.IsVisible = state == "comparison-required";
            _resume.IsVisible = state != "comparison-required";
            // Unrecognized states fall through to the waiting text.
            SetStatus(state == "grant-imported" ? "MacReplacement_GrantImported" :
                      state == "comparison-required" ? "MacReplacement_Compare" :
                      state == "retry-request" ? "MacReplacement_RetryRequest" :
                      state == "rekey-after-restart" ? "MacReplacement_RekeyRequired" :
                      state == "ready-to-activate" ? "MacReplacement_ReadyToActivate" :
                      "MacReplacement_Waiting");
            if (_activationReady)
            {
                // A user who leaves Resume open still proceeds from the stored
                // import; restart does not require a second button activation.
                await ActivateAndRestartAsync(
                    cancellation.Token, value => stage = value);
            }
        }
        catch (Exception error) when (
            isBackgroundPoll &&
            _prepared is null &&
            _pollFailures.ShouldKeepWaiting(error, cancellation.IsCancellationRequested))
        {
            // An ordinary temporary outage gets a bounded automatic retry window.
            // Cancellation, local recovery/file failures, malformed 4xx state, and
            // prolonged server outage remain explicit. Typing into the sign-in stage
            // blocks this branch; once POST succeeds it records failure 0.
        }
        catch (OperationCanceledException)
        {
            // A cancelled run re-offers Resume and aborts any prepared generation before showing
            // the paused status.
            _resume.IsVisible = true;
            await DisarmAsync("MacReplacement_Paused");
        }
        catch (Exception error)
        {
            // A non-transient or over-limit failure stops polling and, after disarming, re-checks
            // whether the email sign-in step should appear.
            _autoPollHalted = true;
            _resume.IsVisible = true;
            ReportFailure(stage, error);
            await DisarmAsync("MacReplacement_Unavailable");
            await RefreshSignInAvailabilityAsync();
        }
        finally
        {
            // Clearing _pending here is what re-enables later timer ticks and button clicks.
            _pending = null;
            _resume.IsEnabled = true;
            _confirm.IsEnabled = true;
            _cancel.IsVisible = false;
        }
    }

    /// <summary>
    /// Order matters: discard any earlier prepared generation, prepare a new one, write the handoff
    /// under the profile lock, then wait for the helper; each step sets the stage first so a
    /// failure is attributed to it.
    /// </summary>
    private async Task ActivateAndRestartAsync(CancellationToken token, Action<RecoveryStage> setStage)
    {
        // Aborting abandons one generation construction transaction, not arbitrary
        // current mission processing queued by a lifecycle-lock waiter.
        if (_prepared is not null)
        {
            setStage(RecoveryStage.AbortActivation);
            // _prepared is cleared only after the abort returns, so a failing abort leaves it set
            // and DisarmAsync tries again.
            await MacOwnKeyActivation.AbortWithIndependentBudgetAsync(_prepared);
            _prepared = null;
        }
        setStage(RecoveryStage.PrepareActivation);
        _prepared = await MacOwnKeyReplacement.PrepareActivationAsync(_profile, _operationId, token);
        setStage(RecoveryStage.WriteHandoff);
        MacCustodyActivationHandoff handoff;
        // The lock covers only reading the record and writing the handoff, and it is released
        // before the helper is started.
        using (var recoveryLock = await VellaTor.DesktopUpdate.ProfileEpochGuard
            .AcquireAsync(_profile, token))
        {
            var replacement = MacOwnKeyReplacement.ReadRequiredRecovery(recoveryLock, _operationId);
            handoff = MacOwnKeyReplacement.CreateActivationHandoff(recoveryLock, replacement, _prepared);
            MacOwnKeyActivation.WriteHandoff(recoveryLock, handoff);
        }
        setStage(RecoveryStage.StartHelper);
        // A helper that does not report ready becomes an IOException under StartHelper, and
        // RunAsync's handler then aborts the prepared generation.
        if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(handoff, token))
        {
            throw new IOException("The helper has not acknowledged this activation.");
        }
        // Every helper liveness/timeout expression has already completed. Once the
        // authenticated READY handoff is honored no further fail-closed cancellation
        // may run, so an elapsed desktop-scan budget cannot remove the successful
        // confirmation and instead restore the old key via *.macnewkeyrestart.
        token.ThrowIfCancellationRequested();
        // Set before shutdown so Closing no longer blocks and DisarmAsync will not abort the
        // handed-off generation.
        _exitApproved = true;
        _autoPollTimer.Stop();
        SetStatus("MacKeyRecovery_Restarting");
        // Under a classic desktop lifetime the whole application shuts down; otherwise only this
        // window closes.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Aborts any prepared generation unless exit was approved, then shows the fallback status; if
    /// the abort fails, _prepared is kept, so closing stays blocked and the unresolved status
    /// replaces the fallback.
    /// </summary>
    private async Task DisarmAsync(string fallback)
    {
        if (_prepared is not null && !_exitApproved)
        {
            try
            {
                // No current-mission/lifecycle budget may decide whether this
                // unexported prepared custody can stop holding its scoped locks.
                await MacOwnKeyActivation.AbortWithIndependentBudgetAsync(_prepared);
                _prepared = null;
            }
            catch (Exception error)
            {
                // Deliberately keep the printing/refinement locks and existing
                // handoff; the user may retry only by restarting this same phase.
                ReportFailure(RecoveryStage.AbortActivation, error);
                SetStatus("MacKeyRecovery_ActivationUnresolved");
                return;
            }
        }
        SetStatus(fallback);
    }

    /// <summary>
    /// Re-decides sign-in visibility after a failure: shown when a submitted credential is
    /// recorded, or when the stored refresh token's expiry is at or before now; a token expiring
    /// exactly now counts as expired.
    /// </summary>
    private async Task RefreshSignInAvailabilityAsync()
    {
        try
        {
            // The bounded request completes above this budget; this danger timer
            // therefore cannot run concurrently with the mission's bootstrap wrapper.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var recoveryLock = await VellaTor.DesktopUpdate.ProfileEpochGuard
                .AcquireAsync(_profile, budget.Token);
            var record = MacOwnKeyReplacement.ReadRequiredRecovery(
                recoveryLock, _operationId);
            AgentAuthSessionFile? session = null;
            // Hidden is the fail-closed recovery default until losing custody can be
            // proven by the secured account-session snapshot.
            var sessionPath = Path.Combine(_profile, "account-session.json");
            session = System.Text.Json.JsonSerializer.Deserialize<AgentAuthSessionFile>(
                MacOwnKeyReplacement.ReadMetadataText(sessionPath));
            // A session file containing JSON null deserializes to null, leaving only the
            // credential phase to decide.
            _signIn.IsVisible = record.Credential?.Phase == "submitted" ||
                (session is not null && session.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow);
        }
        catch (Exception error)
        {
            // A decoded record is required. An existing session alone can never make
            // an unrelated/no-active-operation profile show account-recovery UI.
            // MacOwnKeyReplacementWindow.LoadLocalAsync owns the redacted
            // unavailable-state report and disables Resume for malformed recovery.
            ReportFailure(RecoveryStage.SignInAvailability, error);
        }
    }

    private async Task SignInAsync(bool verify)
    {
        // Both actions require the consent box to be checked and share the busy flag with
        // RunAsync, so they cannot overlap a resume or poll.
        if (_pending is not null || _operationId == Guid.Empty ||
            _registrationConsent.IsChecked != true) return;
        using var cancellation = new CancellationTokenSource();
        _pending = cancellation;
        _sendCode.IsEnabled = false;
        _verifyCode.IsEnabled = false;
        _resume.IsEnabled = false;
        _confirm.IsEnabled = false;
        _cancel.IsVisible = true;
        SetStatus("MacKeyRecovery_Working");
        try
        {
            if (verify)
            {
                var code = (_code.Text ?? "").Trim();
                // The localized consent text passes along with the trimmed code, so the wording
                // the user saw accompanies the verification.
                await MacOwnKeyReplacement.VerifyRecoveryEmailAsync(
                    _profile, _operationId, code,
                    VellaTor.Core.Localization.Loc.T("MacReplacement_SignInConsent"),
                    cancellation.Token);
                // Successful verification makes the temporary code obsolete.
                _code.Text = "";
                // Hiding sign-in and clearing the halt lets the next timer tick resume background
                // polling.
                _signIn.IsVisible = false;
                _autoPollHalted = false;
                _pollFailures.Reset();
                SetStatus("MacReplacement_Waiting");
            }
            else _email.Text = await MacOwnKeyReplacement.StartRecoveryEmailAsync(
                _profile, _operationId, cancellation.Token);
        }
        catch (OperationCanceledException) { SetStatus("MacReplacement_Paused"); }
        catch (Exception error)
        {
            ReportFailure(verify ? RecoveryStage.VerifyEmail : RecoveryStage.SendEmail, error);
            SetStatus("MacReplacement_Unavailable");
        }
        finally
        {
            // The code box is emptied after every attempt, including a failed verification, so the
            // user must type the code again.
            _code.Text = ""; _pending = null;
            _sendCode.IsEnabled = true; _verifyCode.IsEnabled = true;
            _resume.IsEnabled = true; _confirm.IsEnabled = true; _cancel.IsVisible = false;
        }
    }

    /// <summary>
    /// Returns false without showing anything if either key yields no fingerprint or the two keys
    /// are identical; otherwise shows both fingerprints modally and returns true only when Accept
    /// was clicked and the token was not cancelled.
    /// </summary>
    internal static async Task<bool> ConfirmChangedIdentityAsync(
        Window owner, string oldPublic, string candidatePublic, CancellationToken token)
    {
        var oldFingerprint = VellaTor.Core.Crypto.PairingFingerprint.TryFromPublicKeyBase64(oldPublic);
        var newFingerprint = VellaTor.Core.Crypto.PairingFingerprint.TryFromPublicKeyBase64(candidatePublic);
        if (oldFingerprint is null || newFingerprint is null || oldPublic == candidatePublic) return false;
        var dialog = new Window { Title = VellaTor.Core.Localization.Loc.T("MacReplacement_Title"), Width = 640,
            SizeToContent = SizeToContent.Height, MinHeight = 260, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var accept = new Button { Content = VellaTor.Core.Localization.Loc.T("MacReplacement_ConsentAction") };
        var cancel = new Button { Content = VellaTor.Core.Localization.Loc.T("MacKeyRecovery_Cancel") };
        AutomationProperties.SetAutomationId(accept, "MacReplacementConsentAccept");
        AutomationProperties.SetAutomationId(cancel, "MacReplacementConsentCancel");
        dialog.Content = new StackPanel { Margin = new(24), Spacing = 16, Children =
        {
            new TextBlock { Text = VellaTor.Core.Localization.Loc.T("MacReplacement_ConsentBody"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            new TextBlock { Text = string.Format(VellaTor.Core.Localization.Loc.T("MacReplacement_Fingerprints"),
                oldFingerprint, newFingerprint), FontSize = 18, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                Children = { accept, cancel } }
        } };
        accept.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        // Cancellation closes the dialog with false via the UI dispatcher; disposing the
        // registration after the dialog returns stops a later cancellation from touching the
        // closed window.
        using var registration = token.Register(() =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Close(false)));
        var accepted = await dialog.ShowDialog<bool>(owner);
        // Checking the token again makes an Accept that races with cancellation count as refusal.
        return !token.IsCancellationRequested && accepted;
    }
    /// <summary>Converts repeated transient polling failures into an explicit state.</summary>
    internal sealed class BackgroundPollFailureTracker
    {
        /// <summary>
        /// ShouldKeepWaiting accepts failures while the incremented count stays below this limit,
        /// so failures 1 through 35 are absorbed and the 36th becomes explicit.
        /// </summary>
        internal const int MaxConsecutiveTransientFailures = 36;
        internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private int _consecutive;

        /// <summary>
        /// Treats as transient a cancellation not requested by the caller, a timeout, a request
        /// with no HTTP status, 408, 429 and any status of 500 or above; for example 503 is
        /// transient and 404 is not.
        /// </summary>
        internal static bool IsTransient(Exception error, bool callerCancelled)
        {
            return error is OperationCanceledException ? !callerCancelled :
                error is TimeoutException or HttpRequestException
                    { StatusCode: null } or HttpRequestException
                    {
                        StatusCode: HttpStatusCode.RequestTimeout or
                            HttpStatusCode.TooManyRequests or
                            >= HttpStatusCode.InternalServerError
                    };
        }
        /// <summary>
        /// Non-transient errors leave the counter untouched because of short-circuit evaluation;
        /// only Reset brings it back to zero.
        /// </summary>
        internal bool ShouldKeepWaiting(Exception error, bool callerCancelled) =>
            IsTransient(error, callerCancelled) &&
            ++_consecutive < MaxConsecutiveTransientFailures;
        internal void Reset() => _consecutive = 0;
    }
}
