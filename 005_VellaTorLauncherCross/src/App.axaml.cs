using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross
{
    public class App : Application
    {
        /// <summary>
        /// Guards ShutdownSignalsRegistered and the registration list together. The list keeps the
        /// signal registration handles referenced for the life of the process; nothing here
        /// disposes them.
        /// </summary>
        private static readonly object ShutdownSignalGate = new();
        private static readonly List<IDisposable> ShutdownSignalRegistrations = [];
        /// <summary>
        /// One lock covers both ShellActionSink and PendingShellActions, so checking for a sink and
        /// enqueueing cannot interleave with a sink being installed.
        /// </summary>
        private static readonly object ShellActionGate = new();
        private static bool ShutdownSignalsRegistered;
        private static Diagnostics.QaControlServer? QaControl;
        /// <summary>
        /// False when the server never started (null) as well as when it reports it is not running.
        /// </summary>
        internal static bool QaControlIsActive => QaControl?.IsRunning == true;
        private static Diagnostics.NativeTesterIdentityServer? NativeTesterIdentity;

        // vellator:// deep link that arrived before the window was ready
        // (cold start on macOS/Linux). App publishes it as soon as the
        // window exists; MainWindow consumes it in OnOpened.
        public static string? PendingInviteUrl { get; set; }

        /// <summary>
        /// Raised only for links that arrive after the main window exists. Handlers run
        /// synchronously on whichever thread calls RaiseInviteUrlReceived.
        /// </summary>
        public static event Action<string>? InviteUrlReceived;

        internal static void RaiseInviteUrlReceived(string url) => InviteUrlReceived?.Invoke(url);

        /// <summary>Writes one line to the launcher's diagnostic log.</summary>
        internal static void Log(string line) => DiagLog.Write(line);

        /// <summary>
        /// Acts as a 0/1 flag. Callers set it to 1 and only the posted UI callback resets it to 0,
        /// so any number of requests made before that callback runs collapse into one activation.
        /// </summary>
        private static int _pendingWindowActivation;
        // A native context menu can unregister itself after opening MainWindow.
        // Keep the bounded action intent until MainWindow is activated.
        internal static bool StartedForShellAction { get; set; }
        private static Action<VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest>? ShellActionSink;
        private static readonly Queue<VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest> PendingShellActions = new();

        /// <summary>
        /// With no sink registered, a request is queued while fewer than 32 are waiting. For
        /// example, with 32 already queued, the 33rd falls through with a null sink, is dropped and
        /// reported as a notice. When a sink exists it is called outside the lock, on the caller's
        /// thread.
        /// </summary>
        internal static void RaiseShellAction(VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest request)
        {
            Action<VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest>? sink;
            lock (ShellActionGate)
            {
                sink = ShellActionSink;
                if (sink is null && PendingShellActions.Count < 32)
                {
                    PendingShellActions.Enqueue(request);
                    return;
                }
            }

            if (sink is not null)
            {
                sink(request);
                return;
            }

            // The queue is bounded for defence in depth, but native shell
            // intents carry no app payload and are cheap to reissue. It is
            // therefore a real capacity notice, not user-facing failure UI.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Right-click menu actions piled up before the window opened; one was dropped",
                "shell-action",
                ["launcher-shell-action-queue-full"]);
        }
        /// <summary>
        /// Installs the sink and drains the backlog in first-in order. A null sink only clears the
        /// registration and leaves queued requests in place for the next sink.
        /// </summary>
        internal static void SetShellActionSink(Action<VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest>? sink)
        {
            VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest[] backlog;
            lock (ShellActionGate)
            {
                ShellActionSink = sink;
                if (sink is null) return;
                // Preserve order, but never invoke the UI sink under this lock.
                backlog = PendingShellActions.ToArray();
                PendingShellActions.Clear();
            }

            foreach (var request in backlog) sink(request);
        }
        /// <summary>
        /// Clears the sink only if the given delegate is still the registered one, so a stale owner
        /// cannot unhook a newer sink. After release, new requests queue again.
        /// </summary>
        internal static void ReleaseShellActionSink(Action<VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest>? sink)
        {
            lock (ShellActionGate)
            {
                if (ReferenceEquals(ShellActionSink, sink)) ShellActionSink = null;
            }
        }

        /// <summary>
        /// The clipboard paste hook is installed only on Windows.
        /// </summary>
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            if (OperatingSystem.IsWindows())
            {
                VellaTor.Launcher.Cross.Services.TextBoxClipboardPaste.Install();
            }
        }

        // deep link delivered while running (a second `open vellator://…`
        // is forwarded into this Avalonia process).
        private void WireOpenUriActivation()
        {
            try
            {
                // When the lifetime does not offer activation, the feature lookup yields nothing
                // and deep links must come from the other delivery route named in the log text.
                if ((TryGetFeature(typeof(IActivatableLifetime)) as IActivatableLifetime) is not { } activatable)
                {
                    DiagLog.Step("DEEPLINK", "no IActivatableLifetime feature (non-macOS) — using argv/pipe path");
                    return;
                }
                // The Deactivated handler is a static lambda, so it captures no App state.
                activatable.Deactivated += static (_, _) => OverflowMenuGuard.ApplicationDeactivated();
                activatable.Activated += (_, e) => HandlePlatformActivation(e);
                DiagLog.Ok("DEEPLINK", "IActivatableLifetime OpenUri handler wired");
            }
            catch (Exception ex)
            {
                DiagLog.Fail("DEEPLINK", "WireOpenUriActivation", "non-fatal", ex);
            }
        }

        /// <summary>
        /// OpenUri activations carrying protocol arguments go through the link filter, and Reopen
        /// asks for the existing window to come forward. Every other activation kind is ignored.
        /// </summary>
        internal void HandlePlatformActivation(ActivatedEventArgs e)
        {
            if (e.Kind == ActivationKind.OpenUri && e is ProtocolActivatedEventArgs protocol)
            {
                HandleOpenUriActivation(protocol.Uri?.ToString());
                return;
            }

            if (e.Kind == ActivationKind.Reopen)
            {
                Interlocked.Exchange(ref _pendingWindowActivation, 1);
                ReplayPendingWindowActivation();
            }
        }

        /// <summary>
        /// Sets the flag even if no App or window exists yet. The final replay in
        /// OnFrameworkInitializationCompleted then performs the activation once the window is
        /// created.
        /// </summary>
        internal static void RequestWindowActivation()
        {
            Interlocked.Exchange(ref _pendingWindowActivation, 1);
            (Avalonia.Application.Current as App)?.ReplayPendingWindowActivation();
        }

        /// <summary>
        /// Posts only when a request is pending and a main window exists. The posted callback swaps
        /// the flag back to 0, so if two calls both post, the first callback activates and the
        /// second sees 0 and returns.
        /// </summary>
        internal void ReplayPendingWindowActivation()
        {
            if (Volatile.Read(ref _pendingWindowActivation) == 0) return;
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: not null }) return;

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Interlocked.Exchange(ref _pendingWindowActivation, 0) == 0) return;
                if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
                var window = desktop.MainWindow;
                if (window is null) return;
                // The launcher window uses its own restore logic, and any other window gets the
                // generic show, unminimize and activate sequence.
                if (window is MainWindow launcher) launcher.RestoreAndActivateForUser();
                else RestoreWindowForUser(window);
                DiagLog.Ok("STARTUP", "existing window activation handled");
            });
        }

        /// <summary>
        /// Shows the window first, because a hidden window cannot be activated, then restores it
        /// from minimized before activating it.
        /// </summary>
        internal static void RestoreWindowForUser(Window window)
        {
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        private void HandleOpenUriActivation(string? url)
        {
            // Null, empty or whitespace-only URLs are dropped silently.
            if (string.IsNullOrWhiteSpace(url)) return;
            // Hostile activation can carry javascript:, file:, note:, data:
            // etc. This app owns only the exact app-prefixed invite/auth link;
            // never localize, log or publish domain strings before matching.
            if (!url.StartsWith("vellator://", StringComparison.OrdinalIgnoreCase))
            {
                // The rejected URL itself is not written to the log.
                DiagLog.Step("DEEPLINK", "OpenUri ignored (unsupported protocol)");
                return;
            }

            DiagLog.Step("DEEPLINK", "OpenUri activation received (vellator link)");

            // With no desktop lifetime or no window yet, the link is treated as a cold start and
            // parked.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is not null)
            {
                // Window exists already: deliver live (warm start).
                RaiseInviteUrlReceived(url);
                return;
            }
            // A later cold-start link overwrites an earlier one, so only the most recent pending
            // link survives.
            PendingInviteUrl = url;
        }

        public override void OnFrameworkInitializationCompleted()
        {
            DiagLog.Step("STARTUP", "OnFrameworkInitializationCompleted enter");
            try
            {
                // The recovery path initializes localization without a local catch, so a failure
                // there reaches the outer handler and is rethrown. It skips service bootstrap,
                // activation wiring and the QA and tester servers.
                if (MacOwnKeyReplacement.RecoveryProfile is { } macKeyProfile)
                {
                    Loc.Instance.Initialize(
                        LauncherRuntimeOptions.GetLocalizationSettingsDirectory(),
                        LauncherHelpers.GetSystemPreferredLanguages());
                    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime macKeyDesktop)
                    {
                        RegisterShutdownSignalHandlers(macKeyDesktop);
                        macKeyDesktop.MainWindow = new MacOwnKeyReplacementWindow(macKeyProfile);
                    }
                    base.OnFrameworkInitializationCompleted();
                    return;
                }

                DiagLog.Step("STARTUP", "ServiceLocator.Bootstrap");
                // Services are bootstrapped before localization and before MainWindow is
                // constructed.
                ServiceLocator.Bootstrap();
                DiagLog.Ok("STARTUP", "ServiceLocator.Bootstrap");
                NativeNotifier.Initialize();

                DiagLog.Step("STARTUP", "Loc.Initialize");
                try
                {
                    Loc.Instance.Initialize(
                        LauncherRuntimeOptions.GetLocalizationSettingsDirectory(),
                        LauncherHelpers.GetSystemPreferredLanguages());
                    DiagLog.Ok("STARTUP", "Loc.Initialize -> " + Loc.Instance.CurrentCode);
                }
                catch (Exception ex)
                {
                    DiagLog.Fail("STARTUP", "Loc.Initialize", "non-fatal", ex);
                    // best-effort
                }

                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    RegisterShutdownSignalHandlers(desktop);
                    desktop.Exit += static (_, _) => DesktopClipboardAdapter.Current.Shutdown();
                    DiagLog.Step("STARTUP", "construct MainWindow");
                    // MainWindow is assigned before the clipboard adapter attaches and before
                    // activation is wired. A link arriving through the activation handler
                    // therefore always finds the window and is delivered live.
                    desktop.MainWindow = new MainWindow();
                    DesktopClipboardAdapter.Current.Attach(desktop.MainWindow);
                    DiagLog.Ok("STARTUP", "construct MainWindow");
                    WireOpenUriActivation();
                    QaControl = Diagnostics.QaControlServer.TryStart();
                    // Each server gets an Exit handler only when it actually started. The static
                    // lambdas read the static fields at exit time.
                    if (QaControl is not null) desktop.Exit += static (_, _) => QaControl?.Stop();
                    NativeTesterIdentity = Diagnostics.NativeTesterIdentityServer.TryStart(desktop);
                    if (NativeTesterIdentity is not null) desktop.Exit += static (_, _) => NativeTesterIdentity?.Stop();
                }
                else
                {
                    DiagLog.Step("STARTUP", "ApplicationLifetime not desktop: " + (ApplicationLifetime?.GetType().Name ?? "null"));
                }

                base.OnFrameworkInitializationCompleted();
                // Picks up activation requests that arrived before the window existed.
                ReplayPendingWindowActivation();
                DiagLog.Ok("STARTUP", "OnFrameworkInitializationCompleted");
            }
            catch (Exception ex)
            {
                DiagLog.Fail("STARTUP", "OnFrameworkInitializationCompleted", "unhandled exception", ex);
                // Startup failures are logged, then rethrown so they are not swallowed.
                throw;
            }
        }

        // SIGTERM/SIGINT have no graceful default handler in .NET; without
        // this, Avalonia dies instead of running its normal shutdown path.
        private static void RegisterShutdownSignalHandlers(IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Windows has no POSIX-signal runtime. Window-close, tray Exit,
            // installer relaunch and normal Avalonia Exit remain the supported
            // lifecycle, and cleanup is idempotent through those same paths.
            if (OperatingSystem.IsWindows()) return;
            // The flag makes registration happen at most once per process, even if more than one
            // startup path reaches this method.
            lock (ShutdownSignalGate)
            {
                if (ShutdownSignalsRegistered) return;
                ShutdownSignalsRegistered = true;
                ShutdownSignalRegistrations.Add(RegisterShutdownSignal(PosixSignal.SIGTERM, desktop));
                ShutdownSignalRegistrations.Add(RegisterShutdownSignal(PosixSignal.SIGINT, desktop));
            }
        }

        private static IDisposable RegisterShutdownSignal(
            PosixSignal signal,
            IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Setting Cancel stops the runtime's default termination for this signal. Shutdown is
            // posted to the UI thread because Avalonia lifetimes must be driven from there.
            return PosixSignalRegistration.Create(signal, context =>
            {
                // Cancel the default immediate termination, then ask Avalonia
                // to exit through its normal shutdown path.
                context.Cancel = true;
                DiagLog.Step("SHUTDOWN", $"{signal} received; requesting desktop shutdown");
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try { desktop.Shutdown(); }
                    catch (Exception ex)
                    {
                        DiagLog.Fail("SHUTDOWN", "desktop shutdown", $"failed after {signal}", ex);
                        // Used only if the normal shutdown throws; the exit code is derived from
                        // the signal that was received.
                        Environment.Exit(128 + (int)signal);
                    }
                });
            });
        }
    }
}
