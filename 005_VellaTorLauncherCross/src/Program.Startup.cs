using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross;

internal static class Program
{
    /// <summary>Stdout token the bundled Agent emits after initializing the local upload
    /// ledger. Stdout — which the launcher already captures — sidesteps the Unix
    /// Agent's random debug-log filename, which this process could not guess.</summary>
    internal const string UploadBudgetBootstrapSuccess =
        "VELLATOR_UPLOAD_BUDGET_BOOTSTRAP_V1_OK";

    internal const string GenericMacStartupRefusalMessage =
        "VellaTor could not safely prepare this profile or finish encryption-key recovery. " +
        "Existing keys were kept; normal background services remain paused. Restore private profile access and restart the matching current launcher.";

    internal const string GenericMacProcessCustodyRefusalMessage =
        "VellaTor could not safely open this profile's encryption-key custody. " +
        "Existing keys were kept. Use the current launcher and restart after resolving profile access.";

    /// <summary>Stdout token that means this attempt quarantined an invalid ledger and
    /// ran a complete bootstrap, not that the steady anchor was already valid.</summary>
    internal const string UploadBudgetRepaired = "VELLATOR_UPLOAD_BUDGET_REPAIRED";
    private static int _uploadLedgerRepairReported;
    internal const string OwnAgentsVariable = "VELLATOR_BOOTSTRAP_OWN_AGENTS";
    internal const string FirstSetupVariable = "VELLATOR_BOOTSTRAP_FIRST_SETUP";
    private const int ExitBadArguments = 2;
    private const int ExitBlockedByRunningInstance = 3;
    private const int ExitInviteForwardFailed = 4;

    /// <summary>How long this launcher keeps asking an in-flight legacy bootstrap for
    /// upload coordination before giving up and opening the main window with only
    /// uploads held. Anchor migration finishes in seconds on a healthy disk; this
    /// window therefore mostly guards the handoff against an older build that held
    /// the setup lock when this launcher started, so this launcher's own reopening
    /// cannot make the next launcher force-terminate it mid-migration.</summary>
    internal static readonly TimeSpan UploadBudgetRetryWindow = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan UploadBudgetRetryInterval = TimeSpan.FromSeconds(2);

    /// <summary>Children must be terminated after this. Five seconds was tight enough
    /// that a machine with other VellaTor work in flight was declared dead even though
    /// the setup-lock contender in front of it eventually finished.</summary>
    private static readonly TimeSpan UploadBudgetStartupTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan UploadBudgetReadyLedgerTimeout = TimeSpan.FromSeconds(4);

    /// <summary>The user initiated this probe, so no message loop is blocked and there
    /// is no supervisor deadline to respect. Give a contending install operation room to
    /// finish before reporting that protection is unavailable.</summary>
    private static readonly TimeSpan UploadBudgetManualRetryTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Prepares the normal (non-isolated) macOS profile before anything else
    /// starts: pins the profile root, resumes any pending key replacement, retirement or
    /// activation, and checks custody admission under the profile epoch lease. Any
    /// failure, including a profile identity change between steps, refuses startup.</summary>
    internal static MacStartupResult PrepareMacNormalProfileStartupCore(
        string profile,
        Func<Guid, int> resumeHelper,
        Action<string>? observe = null,
        Action? normalBootstrap = null,
        Action? afterParentPinned = null,
        Action? afterRootPinned = null,
        bool publishRecoverySelection = false)
    {
        var requestedProfile = profile;
        var stage = "profile";
        try
        {
            observe?.Invoke(stage);
            var root = MacOwnKeyCustodyFiles.PrepareProfileRoot(
                profile, afterParentPinned, afterRootPinned);

            // The root is checked between every stage. A profile folder swapped or renamed during
            // startup becomes an IOException, which the catch below turns into a refusal.
            void EnsureCurrent()
            {
                if (!root.IsCurrent())
                {
                    throw new IOException("The startup profile identity changed.");
                }
            }

            // This null check comes after the local function is declared but before its first
            // call, so EnsureCurrent never runs on a null root.
            if (root is null)
            {
                return CreateMacStartupRefusal(requestedProfile, 72, stage);
            }

            // From here on, the pinned root path is used instead of the requested string. The
            // catch block still reports the path as originally requested.
            profile = root.DirectoryPath;
            stage = "replacement";
            EnsureCurrent();
            observe?.Invoke(stage);
            EnsureCurrent();
            var recoveryOnly = MacOwnKeyReplacement.PrepareRecoveryStartupCore(
                profile, publishRecoverySelection);
            EnsureCurrent();

            stage = "retirement";
            observe?.Invoke(stage);
            EnsureCurrent();
            if (!MacOwnKeyRetirement.ResumeBeforeStartup(profile))
            {
                return CreateMacStartupRefusal(profile, 72, stage);
            }
            EnsureCurrent();
            // Retirement runs even in recovery-only mode. Activation and custody admission are
            // skipped in that mode.
            if (recoveryOnly)
            {
                return new MacStartupResult(MacStartupBranch.RecoveryOnly, 0, "recovery-only");
            }

            stage = "activation";
            observe?.Invoke(stage);
            EnsureCurrent();
            // When a pending activation was resumed, this process does not go on to normal
            // startup. It exits with the helper's code, and only 0 counts as success.
            if (MacOwnKeyActivation.TryResumeCore(profile, resumeHelper, out var activationExit))
            {
                return activationExit == 0
                    ? new MacStartupResult(MacStartupBranch.Resumed, activationExit, stage)
                    : CreateMacStartupRefusal(profile, activationExit, stage);
            }
            EnsureCurrent();

            // The epoch lease must be taken within 2 seconds; a timeout throws, and the catch
            // below turns it into a refusal. The reader fence is checked before custody admission
            // is consulted.
            using (var admissionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                using var lease = ProfileEpochGuard.AcquireAsync(profile, admissionTimeout.Token)
                    .GetAwaiter().GetResult();
                lease.ValidateReaderFence(1);
                EnsureCurrent();
                if (!MacOwnKeyCustody.AdmissionOpen(lease))
                {
                    return CreateMacStartupRefusal(profile, 72, stage);
                }
            }
            EnsureCurrent();

            stage = "normal-bootstrap";
            observe?.Invoke(stage);
            EnsureCurrent();
            normalBootstrap?.Invoke();
            return new MacStartupResult(MacStartupBranch.Normal, 0, stage);
        }
        catch
        {
            // Every exception becomes exit code 72 at the last stage reached, so the user sees the
            // stage that failed rather than a crash.
            return CreateMacStartupRefusal(requestedProfile, 72, stage);
        }
    }

    internal static MacStartupResult CreateMacStartupRefusal(string profile, int exitCode, string stage)
    {
        if (!TryInspectMacProfileBindingMismatch(profile, out var mismatch))
        {
            return new MacStartupResult(
                MacStartupBranch.Refused, exitCode, stage,
                MacStartupRefusalKind.CustodyOrAccessUnavailable);
        }

        return new MacStartupResult(
            MacStartupBranch.Refused, exitCode, stage,
            MacStartupRefusalKind.ProfileVolumeMismatch, mismatch);
    }

    internal static bool TryInspectMacProfileBindingMismatch(
        string profile, out MacProfileVolumeMismatch? mismatch)
    {
        if (MacProfileVolumeIdentity.TryInspectMismatch(profile, out mismatch))
        {
            return true;
        }

        return MacOwnKeyCustody.TryInspectActivationJournalPathMismatch(profile, out mismatch);
    }

    internal static string FormatMacStartupRefusalAlert(MacStartupResult startup)
    {
        if (startup.RefusalKind == MacStartupRefusalKind.ProfileVolumeMismatch
            && startup.VolumeMismatch is { } mismatch)
        {
            return FormatMacProfileVolumeMismatchAlert(mismatch);
        }

        return GenericMacStartupRefusalMessage;
    }

    internal static string FormatMacProfileVolumeMismatchAlert(MacProfileVolumeMismatch mismatch)
    {
        var current = SanitizeDisplayPath(mismatch.CurrentProfileRoot);
        var bound = SanitizeDisplayPath(mismatch.BoundProfileRoot);
        var nl = Environment.NewLine;
        if (mismatch.Kind == MacProfileVolumeMismatchKind.ProfileFolderMoved)
        {
            return "VellaTor paused startup because this macOS profile folder moved or was renamed from its bound location." + nl + nl +
                   "Current profile folder: " + current + nl +
                   "Bound profile folder: " + bound + nl + nl +
                   "Existing encryption-key custody files were kept untouched and were not overwritten." + nl + nl +
                   "To recover safely:" + nl +
                   "1. Move or archive the current profile folder above (for example, rename it to VellaTor.archived) so your previous local custody files stay preserved." + nl +
                   "2. Open VellaTor again to sign in cleanly on this Mac, then re-approve this Mac from an existing signed-in device or email verification.";
        }

        return "VellaTor paused startup because this macOS profile folder no longer matches the APFS volume or physical folder identity it was bound to (for example, after macOS Migration Assistant or a backup restore)." + nl + nl +
               "Profile folder: " + current + nl + nl +
               "Existing encryption-key custody files were kept untouched and were not overwritten." + nl + nl +
               "To recover safely:" + nl +
               "1. Move or archive the profile folder above (for example, rename it to VellaTor.archived) so your previous local custody files stay preserved." + nl +
               "2. Open VellaTor again to sign in cleanly on this Mac, then re-approve this Mac from an existing signed-in device or email verification.";
    }

    internal static string SanitizeDisplayPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "(unknown path)";
        }

        var trimmed = path.Trim();
        // Paths longer than 512 characters, or with control characters, are not shown in the
        // alert. That keeps a crafted folder name from reshaping the message.
        if (trimmed.Length > 512 || trimmed.Any(char.IsControl))
        {
            return "(unprintable path)";
        }

        return trimmed;
    }

    internal static int HandleMacStartupRefusal(
        MacStartupResult startup, Action markExpectedExit, Action<string> showAlert)
    {
        markExpectedExit();
        showAlert(FormatMacStartupRefusalAlert(startup));
        return startup.ExitCode;
    }

    internal static int HandleMacProcessCustodyRefusal(
        string profile, Action markExpectedExit, Action<string> showAlert)
    {
        // A process-custody failure still checks for a volume or folder binding mismatch, because
        // that alert gives concrete recovery steps.
        var message = TryInspectMacProfileBindingMismatch(profile, out var mismatch) && mismatch is not null
            ? FormatMacProfileVolumeMismatchAlert(mismatch)
            : GenericMacProcessCustodyRefusalMessage;
        markExpectedExit();
        showAlert(message);
        return 72;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Helper sub-process modes are dispatched before any argument parsing, telemetry or
        // single-instance checks. Their argument vectors are not the launcher's own.
        if (MacOwnKeyActivation.TryDispatch(args, out var activationExit))
        {
            return activationExit;
        }

        if (MacKeyAccessRecoveryProcess.TryDispatch(args, out var recoveryExit))
        {
            return recoveryExit;
        }

        if (args.Contains("--update-identity", StringComparer.Ordinal))
        {
            if (args.Length != 1)
            {
                return ExitBadArguments;
            }

            Console.WriteLine(UpdateLauncherIdentity.Serialize(
                ClientVersionInfo.Version,
                ClientVersionInfo.GitSha,
                ClientVersionInfo.Platform,
                1));
            return 0;
        }

        if (args.Length == 1 && (args[0] == "selfcheck" || args[0] == "doctor"))
        {
            var missing = LauncherDependencySelfCheck.FindMissing();
            if (missing.Count == 0)
            {
                Console.WriteLine(
                    "[launcher][SELFCHECK] OK — all critical launcher dependencies load: " +
                    string.Join(", ", LauncherDependencySelfCheck.CriticalDependencies()) + ".");
                return 0;
            }

            var names = string.Join(", ", missing.Select(name =>
                name.EndsWith(".dylib", StringComparison.Ordinal) ? name : name + ".dll"));
            Console.Error.WriteLine(
                "[launcher][FATAL][SELFCHECK] Missing launcher dependencies: " + names +
                ". This launcher package is incomplete — rebuild and redeploy it before shipping.");
            return 70;
        }

        if (args.Length == 1 && args[0] == "ui-selfcheck")
        {
            try
            {
                BuildAvaloniaApp().SetupWithoutStarting();
                Console.WriteLine("[launcher][UI-SELFCHECK] OK — Avalonia application and compiled XAML loaded.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[launcher][FATAL][UI-SELFCHECK] " + ex.GetType().Name + ": " + ex.Message);
                return 71;
            }
        }

        if (ClientVersionInfo.TryHandleVersionArgument(args, "vellator-launcher"))
        {
            return 0;
        }

        var options = LauncherCommandLine.Parse(args);
        if (options.HasError)
        {
            StartupAlert.Show("VellaTor did not start: " + options.Error);
            return ExitBadArguments;
        }
        LauncherCommandLine.Apply(options);

        var shellAction = ShellActionRequest.Parse(args, out var shellActionError);
        if (shellActionError is not null)
        {
            StartupAlert.Show("VellaTor did not start: " + shellActionError);
            return ExitBadArguments;
        }

        if (LauncherRuntimeOptions.UiAutomationMode && !LauncherRuntimeOptions.HasIsolatedQaStorage)
        {
            Console.Error.WriteLine(
                "QA automation requires an existing separate physical profile. The default profile was not opened.");
            return ExitBadArguments;
        }

        // Isolated profiles skip macOS key-custody preparation. The RecoveryOnly and Normal
        // results both fall through to the normal startup below.
        if (OperatingSystem.IsMacOS() && !LauncherRuntimeOptions.IsIsolatedProfile)
        {
            var startup = PrepareMacNormalProfileStartupCore(
                LauncherRuntimeOptions.GetVellaTorPath(),
                MacOwnKeyActivation.ResumeProductionHelper,
                publishRecoverySelection: true);
            if (startup.Branch == MacStartupBranch.Resumed)
            {
                return startup.ExitCode;
            }
            if (startup.Branch == MacStartupBranch.Refused)
            {
                return HandleMacStartupRefusal(startup, MarkExpectedLoginExit, StartupAlert.Show);
            }
        }

        DiagLog.Step("STARTUP",
            $"Main enter (arguments={args.Length}, inviteLink={FindInviteUrl(args) is not null})");

        var errorReporting = StartupPrivacyPreference.ReadErrorReportingEnabled();
        if (!DiagnosticsConsentHandoff.InitializeLauncher(
                LauncherRuntimeOptions.GetVellaTorPath("diagnostics-consent"), errorReporting))
        {
            DiagLog.Step("STARTUP",
                "diagnostics consent handoff unavailable; child-agent reporting will fail closed");
        }

        Telemetry.Init("launcher", errorReporting);
        Telemetry.LocalDiagSink = DiagLog.Write;
        DiagLog.Step("STARTUP", "telemetry " + Telemetry.StatusSummary());
        Telemetry.StartIngestProbe(msg => DiagLog.Step("STARTUP", msg));
        ProductAnalytics.Init("launcher", errorReporting);
        ProductAnalytics.LocalDiagSink = DiagLog.Write;
        DiagLog.Step("STARTUP", "analytics " + ProductAnalytics.StatusSummary());

        try
        {
            var swept = MacPasteboardTextBridge.SweepPreFixTempResidue(Path.GetTempPath(), DateTime.UtcNow);
            if (swept > 0)
            {
                DiagLog.Step("STARTUP", $"deleted {swept} leftover clipboard temp file(s) from an older build");
            }
        }
        catch (Exception ex)
        {
            DiagLog.Fail("STARTUP", "clipboard temp residue sweep", "skipped", ex);
            Telemetry.CaptureError("Launcher could not sweep leftover clipboard temp files", ex);
        }

        // The handler flushes telemetry for up to 3 s. Any failure inside it is swallowed so the
        // handler cannot throw during process teardown.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var exception = e.ExceptionObject as Exception;
            DiagLog.Fail("STARTUP", "UnhandledException", $"terminating={e.IsTerminating}", exception);
            try
            {
                if (exception is not null)
                {
                    Telemetry.CaptureError(
                        $"Launcher fatal: unhandled exception (terminating={e.IsTerminating})", exception);
                }
                else
                {
                    Telemetry.CaptureError("Launcher fatal: unhandled exception (no exception object)", null);
                }
                Telemetry.Flush(3000);
            }
            catch
            {
            }
        };

        try
        {
            var inviteUrl = FindInviteUrl(args);
            var mutexName = ResolveMutexName();
            DiagLog.Step("STARTUP",
                $"acquire single-instance mutex '{mutexName}' profile='{LauncherRuntimeOptions.GetAppDataFolder()}'");
            var guard = SingleInstanceGuard.TryAcquire(mutexName);
            var profilePath = LauncherRuntimeOptions.GetVellaTorPath();

            // Takeover is tried only when the running holder's version classification allows it.
            // The mutex is acquired again after the holder is stopped, and that second attempt can
            // still fail.
            if (guard is null)
            {
                var holder = RunningInstanceMarker.TryRead(profilePath);
                if (UpgradeTakeover.ShouldAttempt(
                        RunningInstanceMarker.Classify(holder?.Version, ClientVersionInfo.Version), holder)
                    && RunningInstanceStopper.TryStop(
                        holder,
                        UpgradeTakeover.DefaultStopTimeout,
                        message => DiagLog.Step("STARTUP", "upgrade takeover: " + message)))
                {
                    guard = SingleInstanceGuard.TryAcquire(mutexName);
                    if (guard is not null)
                    {
                        DiagLog.Step("STARTUP",
                            $"upgrade takeover: {ClientVersionInfo.Version} replaced " +
                            $"version {holder!.Version} as the running instance");
                    }
                }
            }

            // guard may be null here; using on a null value is allowed and disposes nothing.
            using (guard)
            {
                if (guard is null)
                {
                    var running = RunningInstanceMarker.TryRead(profilePath);
                    var thisVersion = ClientVersionInfo.Version;
                    var kind = RunningInstanceMarker.Classify(running?.Version, thisVersion);
                    var stale = running is not null && RunningInstanceStopper.MarkerLooksStale(running);
                    var blocking = RunningInstanceMarker.DescribeBlockingInstance(running, stale);

                    // Shell actions are forwarded only to the same installation, and the process
                    // exits before any invite handling.
                    if (shellAction is not null && kind == SecondInstanceKind.SameInstallation)
                    {
                        var forwarded = ShellActionForwarder.TryForward(
                            shellAction, mutexName, SingleInstanceGuard.TryForwardUrl, null);
                        MarkExpectedLoginExit();
                        Telemetry.Flush(2000);
                        return forwarded ? 0 : ExitBlockedByRunningInstance;
                    }

                    bool? inviteForwarded = inviteUrl is null
                        ? null
                        : ProfileDeepLinkForwarder.TryForward(
                            inviteUrl,
                            mutexName,
                            SingleInstanceGuard.TryForwardUrl,
                            () =>
                            {
                                try
                                {
                                    Loc.Instance.Initialize(
                                        LauncherRuntimeOptions.GetLocalizationSettingsDirectory(),
                                        LauncherHelpers.GetSystemPreferredLanguages());
                                }
                                catch (Exception ex)
                                {
                                    DiagLog.Fail("STARTUP", "invite-forward localization", "using fallback", ex);
                                }
                                StartupAlert.Show(Loc.T("Startup_InviteForwardFailed"));
                            },
                            fingerprint => Telemetry.CaptureNotice(
                                "Could not forward invitation URL to the selected running profile; no alternate profile was tried.",
                                "launcher-startup",
                                fingerprint));

                    // Exit code 4 is used only when an invite was present and its forwarding
                    // failed. The branches below may raise the code to 3.
                    var exitCode = inviteForwarded == false ? ExitInviteForwardFailed : 0;
                    if (kind == SecondInstanceKind.SameInstallation)
                    {
                        DiagLog.Step("STARTUP", "mutex held by " + blocking + " -> forward url and exit");
                        if (ShouldActivateExistingWindow(
                                kind, inviteUrl is not null, options.ProfileDirectory is not null))
                        {
                            if (SingleInstanceGuard.TryRequestActivation(mutexName))
                            {
                                DiagLog.Ok("STARTUP", "requested existing window activation");
                            }
                            else
                            {
                                exitCode = ExitBlockedByRunningInstance;
                                DiagLog.Warn("STARTUP", "existing window activation could not be delivered");
                            }
                        }

                        // An explicit profile that another instance of this installation is
                        // already running gets an alert, unless an invite was forwarded there.
                        if (options.ProfileDirectory is not null && inviteUrl is null)
                        {
                            exitCode = ExitBlockedByRunningInstance;
                            StartupAlert.Show(
                                $"VellaTor did not start the profile you asked for: {blocking} is " +
                                $"already running it ({options.ProfileDirectory}). Quit that instance " +
                                "first, or pass a different --profile directory to run a second, independent profile alongside it.");
                        }
                    }
                    else
                    {
                        // When the invite forward failed, its own alert was already shown, so the
                        // version-blocked alert and exit code are not added on top.
                        if (inviteForwarded != false)
                        {
                            exitCode = ExitBlockedByRunningInstance;
                        }

                        DiagLog.Fail("STARTUP", "single-instance",
                            $"this build ({thisVersion}) could not start: {blocking} already holds the " +
                            "single-instance mutex. The upgrade will not take effect until that instance exits.",
                            null);
                        Telemetry.CaptureNotice(
                            $"Launcher {thisVersion} exited at startup because {blocking} already holds the " +
                            "single-instance mutex; the newer build never ran.",
                            "launcher-startup",
                            "launcher-upgrade-blocked-by-running-instance");

                        if (inviteForwarded != false)
                        {
                            StartupAlert.Show(
                                $"VellaTor {thisVersion} did not start: {blocking} is already running. " +
                                "Quit it first, then launch this version again." +
                                Environment.NewLine + Environment.NewLine +
                                "To run a SECOND, separate profile alongside it, launch with --profile <directory> (on macOS: open -n VellaTor.app --args --profile <directory>).");
                        }
                    }

                    MarkExpectedLoginExit();
                    Telemetry.Flush(2000);
                    return exitCode;
                }

                // A recovery profile opens the window straight away, without process custody or
                // the upload ledger bootstrap. The running-instance marker is still written so
                // other launches can find this one.
                if (MacOwnKeyReplacement.RecoveryProfile is not null)
                {
                    RunningInstanceMarker.Write(profilePath, new RunningInstanceInfo(
                        Environment.ProcessId, ClientVersionInfo.Version, DateTimeOffset.UtcNow));
                    MacRenderStartupGuard.Arm();
                    BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
                    MarkExpectedLoginExit();
                    return 0;
                }

                if (OperatingSystem.IsMacOS() && !LauncherRuntimeOptions.IsIsolatedProfile)
                {
                    try
                    {
                        MacOwnKeyCustody.InitializeProcessProfile(profilePath);
                    }
                    catch
                    {
                        return HandleMacProcessCustodyRefusal(
                            profilePath, MarkExpectedLoginExit, StartupAlert.Show);
                    }
                }

                // Uploads stay barred from the start until a bootstrap proves the ledger. Any
                // Agent started in the meantime cannot upload without the shared budget.
                AgentProcessFactory.SetUploadBudgetReady(false);
                var retryCancellation = new CancellationTokenSource();
                // The manual Retry path uses the longer 15 s timeout. It also resets the ready
                // flag from its own result, so a later failure closes uploads again.
                UploadLedgerStartup.Configure(token =>
                {
                    var manual = TryInitializeUploadBudget(UploadBudgetManualRetryTimeout, token);
                    AgentProcessFactory.SetUploadBudgetReady(manual.Ready);
                    return manual;
                }, retryCancellation.Token);
                UploadLedgerStartup.Report = ReportUploadLedger;

                var started = Stopwatch.GetTimestamp();
                // A ledger already on disk only needs a quick check, so 4 s is used. Without one,
                // the 10 s supervisor timeout is used, so a slow first setup is not killed
                // mid-commit.
                var bootstrapTimeout = UploadLedgerAlreadyReady()
                    ? UploadBudgetReadyLedgerTimeout
                    : UploadBudgetStartupTimeout;
                var attempt = TryInitializeUploadBudget(bootstrapTimeout, CancellationToken.None);
                while (DecideUploadBudgetStartup(attempt, Stopwatch.GetElapsedTime(started))
                       == UploadBudgetStartup.Retry)
                {
                    Thread.Sleep(UploadBudgetRetryInterval);
                    attempt = TryInitializeUploadBudget(bootstrapTimeout, CancellationToken.None);
                }

                AgentProcessFactory.SetUploadBudgetReady(attempt.Ready);
                if (!attempt.Ready)
                {
                    OpenAfterUploadBudgetFailure(attempt);
                }

                // The marker is written only after the bootstrap, so a second launcher waiting on
                // this one sees the version that actually owns the profile.
                RunningInstanceMarker.Write(profilePath, new RunningInstanceInfo(
                    Environment.ProcessId, ClientVersionInfo.Version, DateTimeOffset.UtcNow));

                if (guard.RecoveredFromStaleMutex)
                {
                    DiagLog.Step("STARTUP",
                        "single-instance mutex was stale (no live peer on pipe) -> recovered as primary");
                    Telemetry.CaptureNotice(
                        "Launcher recovered a stale single-instance mutex (previous instance force-killed?)",
                        "launcher-startup",
                        "launcher-singleinstance-stale-recovered");
                }

                // Handlers are attached before StartListening, so no URL or activation that
                // arrives early is lost.
                guard.UrlReceived += url => App.RaiseInviteUrlReceived(url);
                guard.ActivationRequested += App.RequestWindowActivation;
                guard.ShellActionReceived += ShellActionForwarder.Deliver;
                guard.StartListening();

                if (inviteUrl is not null)
                {
                    App.PendingInviteUrl = inviteUrl;
                }

                if (shellAction is not null)
                {
                    // StartedForShellAction is set only when no invite is pending, so an invite
                    // launch keeps its normal window flow.
                    App.StartedForShellAction = inviteUrl is null;
                    App.RaiseShellAction(shellAction);
                }

                DiagLog.Step("STARTUP", "build Avalonia app + start desktop lifetime");
                MacRenderStartupGuard.Arm();
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
                DiagLog.Ok("STARTUP", "desktop lifetime returned (window closed)");
                // Cancelling after the window closes kills any manual retry child still holding
                // the bootstrap lock. The launcher then does not exit while it leaks.
                retryCancellation.Cancel();
                MarkExpectedLoginExit();
                Telemetry.Flush(5000);
                return 0;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Fail("STARTUP", "Main", "unhandled exception", ex);
            Telemetry.Flush(3000);
            if (StartupFailureExit.TryHandle(ex, StartupAlert.Show, MarkExpectedLoginExit, out var failureExit))
            {
                return failureExit;
            }
            throw;
        }
    }

    /// <summary>Decides what an unsuccessful bootstrap means for THIS launcher process.</summary>
    internal static UploadBudgetStartup DecideUploadBudgetStartup(UploadLedgerAttempt attempt, TimeSpan elapsed)
    {
        if (attempt.Ready)
        {
            return UploadBudgetStartup.Proceed;
        }

        // Only contention (other Agents or a busy ledger) is worth waiting for. Timeouts, missing
        // Agents and unwritable ledgers open immediately with uploads held.
        var retryable = attempt.Kind is
            UploadLedgerFailureKind.OtherAgents or UploadLedgerFailureKind.Busy;
        // With a 12 s window and 2 s sleeps, plus each attempt's own timeout, the loop in Main
        // runs a few attempts at most. An attempt that starts just before the window closes can
        // still run its full timeout.
        if (retryable && elapsed < UploadBudgetRetryWindow)
        {
            return UploadBudgetStartup.Retry;
        }

        return UploadBudgetStartup.OpenWithUploadsHeld;
    }

    /// <summary>The anonymous fingerprint asks for one sanitized error per distinct
    /// holder kind, so each cause is represented without turning every held response
    /// into another event in this process's per-fingerprint rate limit.</summary>
    internal static string UploadBudgetHeldFingerprint(UploadLedgerFailureKind kind) => kind switch
    {
        UploadLedgerFailureKind.OtherAgents => "launcher-upload-budget-bootstrap-peers",
        UploadLedgerFailureKind.Busy => "launcher-upload-budget-bootstrap-busy",
        UploadLedgerFailureKind.TimedOut => "launcher-upload-budget-bootstrap-timeout",
        UploadLedgerFailureKind.LedgerLost => "launcher-upload-budget-ledger-lost",
        UploadLedgerFailureKind.AgentMissing => "launcher-upload-budget-agent-missing",
        UploadLedgerFailureKind.AgentTooOld => "launcher-upload-budget-agent-too-old",
        UploadLedgerFailureKind.OwnFolderAgents => "launcher-upload-budget-own-agents",
        UploadLedgerFailureKind.LedgerUnwritable => "launcher-upload-budget-ledger-unwritable",
        _ => "launcher-upload-budget-bootstrap-failed",
    };

    internal static UploadLedgerFailureKind ResolveUploadBudgetFailure(UploadLedgerAttempt attempt)
    {
        if (attempt.Ready)
        {
            return UploadLedgerFailureKind.None;
        }

        return attempt.Kind == UploadLedgerFailureKind.None
            ? UploadLedgerFailureKind.Other
            : attempt.Kind;
    }

    /// <summary>Whether a usable ledger already exists on disk. This decides how much time
    /// the bootstrap may spend: waiting for a contender to <i>initialize</i> realistically
    /// needs the whole supervisor timeout, but a brief check is a quick
    /// compare-and-swap whose only possible delay is queueing behind that same contender —
    /// waiting the full timeout for that then force-kills a bootstrap that had already
    /// committed. Mis-estimating "ready" here costs at most one short wait before the
    /// full retry.</summary>
    private static bool UploadLedgerAlreadyReady()
    {
        try
        {
            return HasMatchingUploadBudgetAnchor();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Leaves the user in the launcher when ordinary work can still proceed.
    /// Malformed bootstrap output and introduction failures remain non-blocking too;
    /// only the restart prompt is reserved for the old-install recovery case.</summary>
    private static void OpenAfterUploadBudgetFailure(UploadLedgerAttempt attempt)
    {
        var kind = ResolveUploadBudgetFailure(attempt);
        UploadLedgerStartup.MarkHeld(kind, attempt.Subject);

        var reported = attempt with { Kind = kind };
        UploadLedgerStartup.ReportStartup(reported);

        try
        {
            // The window is the durable indicator; do not also create a startup modal.
            var summary = UploadLedgerStartup.IsTransient(kind)
                ? $"VellaTor opened with folder uploads held (downloads keep syncing): upload coordination setup did not complete ({attempt.Error}). " +
                  "Choose Retry in the window, or restart VellaTor."
                : $"VellaTor opened, but sync cannot run: the bundled Agent is missing or does not match this VellaTor ({attempt.Error}). " +
                  "Reinstall VellaTor.";
            Console.Error.WriteLine(summary);
        }
        catch
        {
        }
    }

    /// <summary>Settles the structured main-window notice and launch supervision for one
    /// reported upload-ledger phase.</summary>
    private static void ReportUploadLedger(UploadLedgerAttempt attempt, string phase)
    {
        if (phase == "cleared")
        {
            DiagLog.Ok(
                "STARTUP",
                "upload budget bootstrap completed on Retry; uploads resume");
            return;
        }

        DiagLog.Warn(
            "STARTUP",
            $"upload budget {phase} kind={attempt.Kind} detail={attempt.Error}");

        // A recovery-launch announcement (phase "attempt") is NOT a report of what
        // happened, so it is logged but not sent as a telemetry event.
        if (phase == "attempt")
        {
            return;
        }

        // Anonymous fingerprint: one sanitized error per holder kind, so every cause
        // is represented without turning held responses into extra events.
        Telemetry.CaptureNotice(
            $"Upload ledger {phase}: kind={attempt.Kind}: {attempt.Error}",
            "launcher-startup",
            UploadBudgetHeldFingerprint(attempt.Kind));
    }

    /// <summary>Maps the bootstrap result to an <see cref="UploadLedgerAttempt"/>. Pure and
    /// injectable so the decision is testable without spawning a process or touching the
    /// filesystem.</summary>
    internal static UploadLedgerAttempt MapUploadBudgetBootstrap(
        int? exitCode,
        string stdout,
        string stderr,
        Func<bool> anchorMatches,
        TimeSpan timeout)
    {
        UploadLedgerAttempt Fail(UploadLedgerFailureKind kind, string error) =>
            new(false, kind, error);

        stderr = stderr.Trim();
        // Case order does not matter in a C# switch. The default arm is written before 0 and null,
        // but it only handles exit codes not listed here.
        switch (exitCode)
        {
            case 76:
            {
                var peers = Fail(
                    UploadLedgerFailureKind.OtherAgents,
                    stderr.Length == 0 ? "Other VellaTor processes were running." : stderr);
                peers.Subject = StderrField(stderr, marker: "first counted process: ");
                return peers;
            }
            case 77:
                return Fail(
                    UploadLedgerFailureKind.OwnFolderAgents,
                    stderr.Length == 0 ? "This launcher's own folder Agents are running." : stderr);
            case 79:
            {
                var unwritable = Fail(
                    UploadLedgerFailureKind.LedgerUnwritable,
                    stderr.Length == 0 ? "The local upload ledger could not be written." : stderr);
                unwritable.Subject = StderrField(
                    stderr, marker: "[UNWRITABLE] ", stopAt: ": ");
                return unwritable;
            }
            case 75:
                return Fail(UploadLedgerFailureKind.Busy, "The local upload ledger is temporarily busy.");
            // Not CONFIG_ERROR, 78: that code is shared with unrelated Agent
            // configuration errors, which are not a fault in this installation.
            case 70:
                return Fail(
                    UploadLedgerFailureKind.AgentMissing,
                    stderr.Length == 0
                        ? "The bundled Agent is incomplete (exit 70)."
                        : stderr);
            default:
                return Fail(
                    UploadLedgerFailureKind.Other,
                    stderr.Length == 0
                        ? $"The bundled Agent refused local ledger initialization (exit {exitCode})."
                        : stderr);
            // A zero exit alone is not trusted. The success token must appear on its own stdout
            // line, and the on-disk anchor must match, before the attempt counts as ready.
            case 0:
                // markerMatches is passed as true here because the anchor check is done separately
                // below. That keeps the older-Agent case (no token) distinct from the
                // identity-mismatch case.
                if (!HasConfirmedUploadBudgetBootstrap(0, stdout, true))
                {
                    return Fail(
                        UploadLedgerFailureKind.AgentTooOld,
                        "The bundled Agent did not confirm upload ledger initialization; the package may contain an older Agent.");
                }
                if (!anchorMatches())
                {
                    return Fail(
                        UploadLedgerFailureKind.Other,
                        "The bundled Agent reported initialization, but the upload ledger identity marker did not match.");
                }
                return UploadLedgerAttempt.Success;
            // A null exit code means the caller gave up waiting and killed the child. Stdout and
            // stderr are then ignored.
            case null:
                return Fail(
                    UploadLedgerFailureKind.TimedOut,
                    $"Local ledger initialization did not finish within {timeout.TotalSeconds:0} seconds.");
        }
    }

    /// <summary>The value of a structured <c>marker:</c> field on the first stderr line
    /// that carries it, or <c>null</c> when absent or empty. <paramref name="stopAt"/>
    /// truncates the value where trailing optional evidence begins, so it cannot enter an
    /// exact user-visible identification.</summary>
    internal static string? StderrField(string stderr, string marker, string? stopAt = null)
    {
        // The first line that holds the marker wins, even when its value is empty. In that case
        // null is returned and later lines are not searched.
        foreach (var raw in stderr.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var at = line.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0)
            {
                continue;
            }

            var value = line[(at + marker.Length)..];
            if (stopAt is not null)
            {
                var end = value.IndexOf(stopAt, StringComparison.Ordinal);
                // end > 0 rather than >= 0: if stopAt starts the value, the whole value is kept
                // rather than cut to empty.
                if (end > 0)
                {
                    value = value[..end];
                }
            }

            var trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        return null;
    }

    /// <summary>The deeper consequence this converts: with no anchor, uploads fall
    /// back to the configured speed cap **per agent**, so a limit of N silently
    /// allows N × N when several accounts upload at once.</summary>
    /// <param name="timeout">Upper bound on the bootstrap run.</param>
    /// <param name="cancellationToken">Lets a retry cut short a probe a hang kept
    /// occupying the single bootstrap lock.</param>
    internal static UploadLedgerAttempt TryInitializeUploadBudget(
        TimeSpan timeout,
        CancellationToken cancellationToken,
        string? ledgerRoot = null)
    {
        var info = AgentProcessFactory.BuildStartInfo("init-upload-budget --launcher-startup");
        if (info is null)
        {
            return new UploadLedgerAttempt(
                false,
                UploadLedgerFailureKind.AgentMissing,
                "The bundled Agent could not be found for local ledger initialization.");
        }

        if (ledgerRoot is not null)
        {
            info.Environment["VELLATOR_UPLOAD_LEDGER_DIR"] = ledgerRoot;
        }

        // The first bootstrap on a machine has no anchor yet, so the Agent's single
        // lock cannot observe a concurrent sibling THIS launcher sees as a live
        // Agent process. Hand it that process as a definitive stop; clear the
        // admission variable when this launcher could not see one itself.
        ApplyBootstrapEnvironment(
            info.EnvironmentVariables,
            UploadLedgerStartup.FormatOwnAgents(),
            firstSetupBarred: !AgentProcessFactory.MayBootstrapAsFirstSetup);

        try
        {
            using var child = Process.Start(info);
            if (child is null)
            {
                return new UploadLedgerAttempt(
                    false,
                    UploadLedgerFailureKind.AgentMissing,
                    "The bundled Agent could not start local ledger initialization.");
            }

            // Cancellation kills the whole process tree, so a hung helper cannot keep holding the
            // single bootstrap lock after a retry gives up on it.
            var registration = cancellationToken.Register(() =>
            {
                try
                {
                    child.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            });
            Task<string> stdoutTask;
            Task<string> stderrTask;
            try
            {
                // Both streams are read asynchronously before waiting. Otherwise a child that
                // fills one pipe buffer would block, and the wait would time out.
                stdoutTask = child.StandardOutput.ReadToEndAsync();
                stderrTask = child.StandardError.ReadToEndAsync();

                // Kill the whole tree on every timeout path, not only in the Agent's
                // own ExitTimeout(): this process must never be the leak it guards
                // the user against.
                if (!child.WaitForExit(timeout))
                {
                    try
                    {
                        child.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }

                    // On timeout the output is discarded and the anchor is treated as not
                    // matching. MapUploadBudgetBootstrap then reports TimedOut for the null exit
                    // code.
                    return MapUploadBudgetBootstrap(null, string.Empty, string.Empty,
                        () => false, timeout);
                }

                // The parameterless form drains the async output buffers.
                child.WaitForExit();
                // Each stream gets at most 2 more seconds. A grandchild still holding the pipe
                // open yields empty text rather than a hang.
                var stdout = stdoutTask.Wait(TimeSpan.FromSeconds(2)) ? stdoutTask.Result : string.Empty;
                var stderr = stderrTask.Wait(TimeSpan.FromSeconds(2)) ? stderrTask.Result : string.Empty;
                var result = MapUploadBudgetBootstrap(child.ExitCode, stdout, stderr,
                    () => HasMatchingUploadBudgetAnchorUnder(ledgerRoot), timeout);
                // A repair is reported only when the attempt also ended ready. The token alone, on
                // a failed run, is ignored.
                if (result.Ready && stdout.Contains(
                        UploadBudgetRepaired, StringComparison.Ordinal))
                {
                    ReportUploadLedgerRepaired();
                }
                return result;
            }
            finally
            {
                registration.Dispose();
            }
        }
        catch (Win32Exception ex)
        {
            return new UploadLedgerAttempt(
                false,
                ClassifyAgentStartFailure(ex.NativeErrorCode),
                $"The bundled Agent could not be started ({ex.Message}, error {ex.NativeErrorCode}).");
        }
        catch (Exception ex)
        {
            return new UploadLedgerAttempt(
                false,
                ex is IOException and not FileNotFoundException and not DirectoryNotFoundException
                    ? UploadLedgerFailureKind.LedgerUnwritable
                    : UploadLedgerFailureKind.Other,
                $"Local ledger initialization failed ({ex.GetType().Name}: {ex.Message}).");
        }
    }

    /// <summary>Automatic startup and sync probes must never refresh anchor liveness -- that
    /// would turn read-only verification into first-setup authority. The user-initiated
    /// manual check calls the full variant and is what actually repairs a broken ledger.</summary>
    /// <remarks>
    /// <paramref name="temporaryContention"/> is true while another operation genuinely holds
    /// setup, so a caller's automatic synchronous recheck can retry without treating an
    /// active bootstrap as a broken or twice-running install. That is kept distinct from
    /// <see cref="UploadLedgerFailureKind.TimedOut"/>: a hung or slow helper must reach the
    /// restart prompt, not recheck forever.
    /// </remarks>
    internal static bool TryInitializeUploadBudget(
        out string error, out bool temporaryContention)
        => ApplyAutomaticUploadBudgetProbeResult(
            TryInitializeUploadBudget(
                UploadBudgetStartupTimeout,
                CancellationToken.None),
            out error,
            out temporaryContention);

    /// <summary>Applies one bootstrap observation to this launcher's process-local
    /// and main-window admission gate. Sanitization is kept in this same boundary
    /// so callers may render <see cref="UploadLedgerAttempt.Error"/> directly.</summary>
    internal static bool ApplyAutomaticUploadBudgetProbeResult(
        UploadLedgerAttempt attempt,
        out string error,
        out bool temporaryContention)
    {
        // A failed attempt with kind None would look like success to callers that test the kind,
        // so it is widened to Other here. ResolveUploadBudgetFailure does the same on the startup
        // path.
        if (!attempt.Ready && attempt.Kind == UploadLedgerFailureKind.None)
        {
            attempt = attempt with { Kind = UploadLedgerFailureKind.Other };
        }

        AgentProcessFactory.SetUploadBudgetReady(attempt.Ready);
        UploadLedgerStartup.ApplyCheckResult(attempt);

        error = attempt.Ready ? string.Empty : attempt.Error;
        // Only Busy and OtherAgents count as temporary. TimedOut stays permanent so that a hung
        // helper leads to the restart prompt instead of endless rechecks.
        temporaryContention = !attempt.Ready &&
            attempt.Kind is UploadLedgerFailureKind.Busy or UploadLedgerFailureKind.OtherAgents;
        return attempt.Ready;
    }

    internal static UploadLedgerFailureKind ClassifyAgentStartFailure(int nativeErrorCode) =>
        ClassifyAgentStartFailure(nativeErrorCode, OperatingSystem.IsWindows());

    /// <summary>Start errors that mean the bundled Agent cannot be run as shipped (file or
    /// path not found, access denied or bad image on Windows; ENOENT, ENOEXEC or EACCES
    /// elsewhere) invite replacing the package. Every other OS denial remains an ordinary
    /// sanitized protection failure.</summary>
    internal static UploadLedgerFailureKind ClassifyAgentStartFailure(
        int nativeErrorCode, bool windows)
    {
        // Windows codes: 2 file not found, 3 path not found, 5 access denied, 193 bad image.
        // Elsewhere they are errno values: 2 ENOENT, 8 ENOEXEC, 13 EACCES.
        var missing = windows
            ? nativeErrorCode is 2 or 3 or 5 or 193
            : nativeErrorCode is 2 or 8 or 13;
        return missing
            ? UploadLedgerFailureKind.AgentMissing
            : UploadLedgerFailureKind.Other;
    }

    private static void ReportUploadLedgerRepaired()
    {
        DiagLog.Warn(
            "STARTUP",
            "upload ledger identity was inconsistent; rebuilt under quiescence");
        // Interlocked.Exchange makes the telemetry notice fire once per process, however many
        // retries repair the ledger. The log line is still written every time.
        if (Interlocked.Exchange(ref _uploadLedgerRepairReported, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "The local upload ledger identity was missing or did not match its marker; " +
                "it was rebuilt with no live Agent or reservation.",
                "launcher-startup",
                "launcher-upload-budget-ledger-repaired");
        }
    }

    internal static void ApplyBootstrapEnvironment(
        System.Collections.Specialized.StringDictionary environment,
        string ownAgents,
        bool firstSetupBarred)
    {
        // An empty own-agents list leaves any existing value untouched rather than clearing it.
        if (ownAgents.Length > 0)
        {
            environment[OwnAgentsVariable] = ownAgents;
        }
        // When first setup is barred, the variable is removed, not set to another value. That way
        // a value inherited from this process's own environment cannot grant it.
        if (firstSetupBarred)
        {
            environment.Remove(FirstSetupVariable);
        }
        else
        {
            environment[FirstSetupVariable] = "1";
        }
    }

    internal static bool HasConfirmedUploadBudgetBootstrap(
        int exitCode,
        string output,
        bool markerMatches) =>
        exitCode == 0 && markerMatches && output
            .Split('\n')
            .Any(line => string.Equals(
                line.TrimEnd('\r'),
                UploadBudgetBootstrapSuccess,
                StringComparison.Ordinal));

    private static bool HasMatchingUploadBudgetAnchor()
        => HasMatchingUploadBudgetAnchorUnder(null);

    /// <summary>Proves the helper completed in the same ledger it reported as ready.
    /// A sibling helper from an unrelated selected profile cannot satisfy this check.</summary>
    internal static bool HasMatchingUploadBudgetAnchorUnder(string? ledgerRoot)
        => HasMatchingUploadBudgetAnchorWithRetry(UploadBudgetDirectory(ledgerRoot));

    internal static string UploadBudgetDirectory(string? ledgerRoot)
        => ledgerRoot is null
            ? UploadLedgerLocation.Directory()
            : UploadLedgerLocation.DirectoryUnder(ledgerRoot);

    /// <summary>Reads through a writer's transient identity-transition error. A genuinely
    /// incomplete ledger still fails after the bounded retry.</summary>
    internal static bool HasMatchingUploadBudgetAnchorWithRetry(
        string directory, Action? onIdentityContention = null)
    {
        // Only IOExceptions other than file or directory not found are retried, every 25 ms for up
        // to 2 seconds. After that the exception propagates, so a ledger that stays unreadable
        // still fails instead of looping.
        var started = Stopwatch.GetTimestamp();
        while (true)
        {
            try
            {
                return HasMatchingUploadBudgetAnchor(directory);
            }
            // The writer briefly holds the process lock while transitioning. Retrying
            // only a sharing violation preserves fail-closed behavior for missing, torn,
            // or UID-unsafe ledger.id.
            catch (IOException ex) when (
                ex is not FileNotFoundException
                    and not DirectoryNotFoundException
                && Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(2))
            {
                onIdentityContention?.Invoke();
                Thread.Sleep(25);
            }
        }
    }

    internal static bool HasMatchingUploadBudgetAnchor(string directory)
    {
        // The marker sits beside the ledger directory, not inside it: for a directory ".../ledger"
        // it is ".../ledger.identity.lock".
        var markerBytes = File.ReadAllBytes(
            directory + ".identity.lock");
        var identityBytes = File.ReadAllBytes(
            Path.Combine(directory, "ledger.id"));
        // The anchor is valid only when the sibling marker file and ledger.id hold the same 33
        // bytes: 32 hex characters forming a GUID in "N" format, then a newline. A missing file
        // throws and is not caught here, so callers decide how to treat absence.
        return markerBytes.Length == 33
            && markerBytes.AsSpan().SequenceEqual(identityBytes)
            && markerBytes[32] == (byte)'\n'
            && Guid.TryParseExact(
                Encoding.ASCII.GetString(markerBytes, 0, 32),
                "N",
                out _);
    }

    /// <summary>
    /// Records that the previous login session ended via the supervised,
    /// expected path (task exited 0 or was restarted). Crashes and
    /// force-terminations do not write this marker, which is what lets the
    /// supervisor distinguish "user quit normally" from "launcher died".
    ///
    /// Called only immediately before a reached normal return; error paths
    /// that exit non-zero must not set the marker.
    /// </summary>
    internal static void MarkExpectedLoginExit()
    {
        var markerPath =
            Environment.GetEnvironmentVariable("VELLATOR_LAUNCHER_EXIT_MARKER");
        // Without the environment variable there is no supervisor, so nothing is written.
        if (string.IsNullOrWhiteSpace(markerPath)) return;
        try
        {
            var dir = Path.GetDirectoryName(markerPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(
                markerPath,
                DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHUTDOWN", "login supervisor marker",
                "could not mark expected exit", ex);
        }
    }

    /// <summary>
    /// Single-instance guard token. Normally the fixed production name.
    ///
    /// UI-automation builds (<see cref="LauncherRuntimeOptions.UiAutomationMode"/>) and
    /// launches with a configured profile directory (<c>VELLATOR_APPDATA_DIR</c>) get a
    /// suffix derived deterministically from the profile path instead, so every profile
    /// has its own guard while same-profile singleton enforcement is kept.
    /// </summary>
    private static string ResolveMutexName()
    {
        return ResolveMutexName(
            LauncherRuntimeOptions.UiAutomationMode,
            Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"),
            LauncherRuntimeOptions.GetAppDataFolder());
    }

    internal static string ResolveMutexName(
        bool automation, string? configuredProfile, string appDataFolder)
    {
        if (automation)
        {
            return "VellaTor.Launcher.SingleInstance.v1.automation."
                + StableProfileSuffix(appDataFolder);
        }
        if (!string.IsNullOrWhiteSpace(configuredProfile))
        {
            return "VellaTor.Launcher.SingleInstance.v1.profile."
                + StableProfileSuffix(appDataFolder);
        }
        return "VellaTor.Launcher.SingleInstance.v1";
    }

    internal static bool ShouldActivateExistingWindow(
        SecondInstanceKind kind, bool hasInvite, bool explicitProfile) =>
        // A manual relaunch from Finder/Explorer is unambiguous user intent to
        // navigate to the existing window. Invitation/link launches remain explicit
        // workflows; never cross to another profile to activate a window.
        kind == SecondInstanceKind.SameInstallation && !hasInvite && !explicitProfile;

    private static string StableProfileSuffix(string appDataFolder)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(
            NormalizeProfilePath(appDataFolder)));
        // The suffix is the first 8 hex characters of SHA-256 over the normalized path, so the
        // same profile always maps to the same mutex name. Changing normalization would split one
        // profile across two mutexes.
        return Convert.ToHexString(bytes)[..8].ToLowerInvariant();
    }

    internal static string NormalizeProfilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        try
        {
            var full = Path.GetFullPath(path.Trim());
            var trimmed = full.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming separators from a root such as "/" leaves nothing, so in that case the full
            // path is kept.
            return trimmed.Length == 0 ? full : trimmed;
        }
        catch (Exception)
        {
            return path.Trim();
        }
    }

    private static string? FindInviteUrl(string[] args)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith("vellator://", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (InviteService.TryParseInviteLink(arg, out _))
                    return arg;
            }
        }

        return null;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // The clipboard atoms are set up before setup and released after it, so they cover the
        // window in which the platform initializes.
        X11ClipboardAtoms.EnsureInterned();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .AfterSetup(_ => X11ClipboardAtoms.Release())
            .AfterSetup(WindowsClipboardPersistence.RegisterBackend)
            .WithInterFont()
            // CJK fallbacks: the bundled Noto Sans KR first, then common system fonts.
            .With(new FontManagerOptions
            {
                FontFallbacks = new[]
                {
                    new FontFallback { FontFamily = new FontFamily("avares://VellaTor.Launcher.Cross/Assets/Fonts#Noto Sans KR") },
                    new FontFallback { FontFamily = new FontFamily("Noto Sans SC") },
                    new FontFallback { FontFamily = new FontFamily("Noto Sans JP") },
                    new FontFallback { FontFamily = new FontFamily("Noto Sans KR") },
                    new FontFallback { FontFamily = new FontFamily("Microsoft YaHei") },
                    new FontFallback { FontFamily = new FontFamily("PingFang SC") },
                    new FontFallback { FontFamily = new FontFamily("Hiragino Sans") },
                    new FontFallback { FontFamily = new FontFamily("Yu Gothic UI") },
                    new FontFallback { FontFamily = new FontFamily("Malgun Gothic") },
                },
            })
            .With(new AvaloniaNativePlatformOptions
            {
                // Menus and dropdown lists must extend past the edge of ANY
                // window. Overlay mode hosts popup windows via overlay
                // *subwindows* instead of separate top-level windows, which
                // on macOS keeps them inside the parent window's bounds and
                // clips them -- the "opens but cut off at the window frame"
                // behavior. Applied here so it covers every window, including
                // ones that do not set the attached property individually.
                OverlayPopups = false,
            })
            .LogToTrace();
    }

    /// <summary>Outcome of preparing the normal macOS profile before startup.</summary>
    internal readonly record struct MacStartupResult(
        MacStartupBranch Branch, int ExitCode, string Stage,
        MacStartupRefusalKind RefusalKind = MacStartupRefusalKind.None,
        DesktopUpdate.MacProfileVolumeMismatch? VolumeMismatch = null);
    internal enum MacStartupBranch { Normal, RecoveryOnly, Resumed, Refused }
    internal enum MacStartupRefusalKind { None, CustodyOrAccessUnavailable, ProfileVolumeMismatch }
    internal enum UploadBudgetStartup { Proceed, Retry, OpenWithUploadsHeld }
}
