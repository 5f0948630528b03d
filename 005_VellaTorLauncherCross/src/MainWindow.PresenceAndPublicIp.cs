#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Logging;
using VellaTor.Core.Diagnostics;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using VellaTor.Core.Logging;
using VellaTor.Core.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using System.Threading.Channels;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
namespace VellaTor.Launcher.Cross;
public partial class MainWindow : Window
{
    // --- Presence --------------------------------------------------------

    private void StartPresenceClock()
    {
        // Runs on the UI thread on each presence clock tick. The visual refresh happens every tick
        // from stored facts. A network poll starts only when none is in flight, the scheduled time
        // has passed and no sign-out is under way.
        _presenceClock.Tick += (_, _) =>
        {
            if (_isClosing) return;
            var now = DateTimeOffset.UtcNow;
            // The generation is captured once per tick, so the reset check and the poll it may
            // start agree on which account they serve.
            var generation = _accountGeneration.Capture();
            EnsurePresenceGeneration(generation);
            RefreshDevicesPresence(now);
            RefreshSendPresence(now);
            RefreshClipboardPresence(now);
            RefreshFolderPresence(now);
            if (_presencePollCts is null && now >= _nextPresencePollUtc && !_signOutInProgress)
            {
                // The next poll time is pushed forward before the poll starts. This keeps the
                // following ticks from starting a second poll while the first is still setting up
                // its flight. SchedulePresencePoll later replaces this value with the backoff
                // delay.
                _nextPresencePollUtc = now + DevicePresencePolicy.RosterRefreshInterval;
                // Fire-and-forget. PollPresenceAsync catches its own exceptions and clears its
                // flight in finally.
                _ = PollPresenceAsync(generation);
            }
        };
        _presenceClock.Start();
        // Closing stops the clock and cancels both in-flight reads. Their handlers then see a
        // cancelled flight and do not reschedule.
        Closed += (_, _) =>
        {
            _presenceClock.Stop();
            _presencePollCts?.Cancel();
            _presenceFolderCts?.Cancel();
        };
    }

    /// <summary>
    /// When the account generation has changed, everything learned under the old account is
    /// discarded. This covers in-flight reads, stored heartbeats, relay evidence and backoff state.
    /// Setting the next poll time to MinValue makes the next tick poll at once.
    /// </summary>
    private void EnsurePresenceGeneration(long generation)
    {
        // Same generation: nothing to reset, so repeated calls from every tick cost nothing.
        if (generation == _presenceGeneration) return;
        _presencePollCts?.Cancel();
        _presenceFolderCts?.Cancel();
        _presenceFacts.Clear();
        _lastPresenceReadUtc = DateTimeOffset.MinValue;
        _lastRelayPathStatus = NetworkPathStatus.Unknown;
        _presenceGeneration = generation;
        _presencePollSchedule.Reset();
        _nextPresencePollUtc = DateTimeOffset.MinValue;
    }

    /// <summary>Stores one roster's observation time, heartbeats and server clock
    /// offset. Revoked devices are dropped from the stored facts.</summary>
    private void ObserveAccountPresence(
        IEnumerable<AccountDeviceInfo> devices,
        DateTimeOffset learnedUtc,
        TimeSpan? serverClockOffset)
    {
        // A roster can arrive after an account switch. Checking again here makes sure its facts
        // are never mixed into a newer account's cleared store.
        EnsurePresenceGeneration(_accountGeneration.Capture());
        _presenceFacts.ObserveServerClock(serverClockOffset);
        foreach (var d in devices)
        {
            // A revoked device's earlier heartbeat must not keep showing it as present, so its
            // fact is removed, not just left unrefreshed.
            if (d.IsRevoked) { _presenceFacts.Remove(d.DeviceId); continue; }
            ObservePresenceFact(d.DeviceId, d.LastSeenAtUtc, learnedUtc);
        }
        // Only a roster read that is still fresh counts as evidence that the
        // relay answers this device.
        if (!DevicePresencePolicy.IsKnowledgeStale(learnedUtc, DateTimeOffset.UtcNow))
            ObserveRosterReachability(learnedUtc);
    }

    private void ObservePresenceFact(
        string id, DateTimeOffset heartbeatUtc, DateTimeOffset learnedUtc)
        => _presenceFacts.Observe(id, heartbeatUtc, learnedUtc);

    /// <summary>Reads the account's device roster on the periodic schedule, then the
    /// rosters of shared folders for devices outside the account.</summary>
    private async Task PollPresenceAsync(long generation)
    {
        // A trailing slash is trimmed so the same server with or without one resolves to the same
        // API base URL.
        var raw = _settingsView.CommittedServerUrl.Trim().TrimEnd('/');
        var server = RelayEndpointResolver.ResolveApiBaseUrl(raw);
        // Without an absolute URL there is nothing to poll. Returning before the flight is stored
        // leaves the schedule unchanged, so the next tick after the scheduled time tries again.
        if (!Uri.TryCreate(server, UriKind.Absolute, out _)) return;
        using var flight = new CancellationTokenSource();
        // Storing the flight here is what blocks the clock from starting a second poll. Every exit
        // below must clear it, either directly or through EndPresenceFlight.
        _presencePollCts = flight;
        // Capture once on the UI thread: a late worker must not be able to
        // graft this account onto a session it never belonged to.
        var auth = _auth;
        var owner = CaptureTransferContext();
        // A result is applied only if both the account generation and the transfer context still
        // match the ones captured when the poll started.
        bool IsCurrent() => _accountGeneration.Capture() == generation && IsCurrentTransferContext(owner);
        bool? accountReadSucceeded = null;
        string? failure = null;
        // Token resolution runs off the UI thread. The await resumes on the UI thread, which is
        // why IsCurrent is checked again right after it.
        var token = await Task.Run(() => ResolveBearerToken(auth));
        if (!IsCurrent() || string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(token))
        {
            // This exit does not reschedule. The next poll time set by the tick still stands, so
            // polling continues at the regular interval.
            if (ReferenceEquals(_presencePollCts, flight)) _presencePollCts = null;
            return;
        }
        try
        {
            // A service built per poll with an empty second argument. The same instance is handed
            // to the folder-roster read that follows.
            var service = new InviteService(server, string.Empty, AppendLog, null);
            // The time is taken before the request, so a slow reply never makes the facts look
            // fresher than the moment the read began.
            var learned = DateTimeOffset.UtcNow;
            InviteResult<AccountDevicesResponse> result;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(flight.Token))
            {
                // Each attempt gets its own time limit on top of the flight's cancellation. For
                // example, a server that never answers fails after RosterPollTimeout instead of
                // holding the flight open.
                timeout.CancelAfter(DevicePresencePolicy.RosterPollTimeout);
                try
                {
                    result = await service.GetMyDevicesAsync(token, timeout.Token, false);
                }
                catch (OperationCanceledException) when (
                    timeout.IsCancellationRequested && !flight.IsCancellationRequested)
                {
                    // The per-attempt budget fired: report it like any other
                    // unreachable server rather than as a user cancellation.
                    result = InviteResult<AccountDevicesResponse>.Fail(
                        InviteFailureReason.ServerUnreachable, "timeout");
                }
            }
            // The user may have switched account or context during the await. In that case the
            // reply is dropped, and the outcome is left null so the backoff is not affected.
            if (!IsCurrent()) return;
            accountReadSucceeded = result.IsSuccess && result.Value is not null;
            if (!accountReadSucceeded.Value)
            {
                failure = result.FailureReason.ToString();
                return;
            }
            // The known user id is read off the UI thread for this server. It is one of the
            // identities a roster may legitimately belong to.
            var knownUserId = await Task.Run(() => ReadKnownUserId(server));
            if (!IsCurrent()) return;
            // A roster owned by none of the known identities is ignored. The read still counts as
            // successful for scheduling, because the server did answer.
            if (!ManualTransferTargetPolicy.IsRosterOwnedByAnyKnownIdentity(
                    result.Value!.UserId, _verifiedUserId, knownUserId))
                return;
            ObserveAccountPresence(
                result.Value.Devices,
                learned,
                result.Value.ServerClockOffset);
            // Only non-revoked account devices are excluded from the folder pass. Revoked ones may
            // still be picked up through folder rosters.
            var accountIds = new HashSet<string>(
                result.Value.Devices.Where(d => !d.IsRevoked).Select(d => d.DeviceId),
                StringComparer.OrdinalIgnoreCase);
            // The flight is ended before the folder pass starts, so the next account poll can run
            // on schedule. The finally block calling it again is harmless, because of the
            // reference check.
            EndPresenceFlight(flight, accountReadSucceeded, failure);
            if (IsCurrent())
                _ = PollFolderRostersAsync(server, service, generation, owner,
                    accountIds);
        }
        catch (OperationCanceledException) when (flight.IsCancellationRequested)
        {
            // A superseded sample neither proves nor refutes anything.
        }
        catch (Exception ex)
        {
            // A malformed reply is logged and treated as a missed presence sample.
            Telemetry.CaptureError("Presence observation failed", ex);
        }
        finally
        {
            // Ending the flight in every path guarantees the poll slot is freed. Timeouts and
            // errors still reschedule, through SchedulePresencePoll, with a null or false outcome.
            EndPresenceFlight(flight, accountReadSucceeded, failure);
        }
    }

    private void EndPresenceFlight(
        CancellationTokenSource flight,
        bool? accountReadSucceeded = null,
        string? failure = null)
    {
        // Only the flight that currently owns the slot may clear it. A superseded poll returning
        // late must not release a newer one.
        if (!ReferenceEquals(_presencePollCts, flight)) return;
        _presencePollCts = null;
        // A cancelled flight was superseded or closed. The code that cancelled it has already
        // reset the schedule, or the window is gone.
        if (flight.IsCancellationRequested) return;
        SchedulePresencePoll(accountReadSucceeded, failure);
    }

    private async Task PollFolderRostersAsync(
        string server,
        InviteService service,
        long generation,
        TransferOperationContext owner,
        HashSet<string> accountIds)
    {
        // Only one folder pass runs at a time. A new request while one is running is simply
        // dropped.
        if (_presenceFolderCts is not null) return;
        bool IsCurrent() => _accountGeneration.Capture() == generation && IsCurrentTransferContext(owner);
        // The whole pass gets twice the per-roster timeout, and each folder also gets its own
        // timeout. A few slow folders can use up the budget, so later folders are skipped in that
        // pass.
        using var flight = new CancellationTokenSource(DevicePresencePolicy.RosterPollTimeout * 2);
        _presenceFolderCts = flight;
        try
        {
            // Once a device has been observed through one folder, it is not fetched again for
            // later folders in the same pass.
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The snapshot is copied to an array because the awaits below give the UI thread a
            // chance to change the dictionary.
            foreach (var (folderId, subscriptions) in _folderSubscriptionSnapshots.ToArray())
            {
                if (!IsCurrent()) return;
                var uncovered = subscriptions.Devices
                    .Where(d => !accountIds.Contains(d.DeviceId) && !covered.Contains(d.DeviceId))
                    .Select(d => d.DeviceId)
                    .ToArray();
                // A folder whose devices are all account devices, or already covered, needs no
                // request.
                if (uncovered.Length == 0) continue;
                var entry = _folders.FirstOrDefault(f =>
                    string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
                if (entry is null) continue;
                var folderPath = entry.LocalPath;
                var folderToken = await Task.Run(() => ReadFolderAccessToken(server, folderPath));
                if (!IsCurrent() || string.IsNullOrWhiteSpace(folderToken)) continue;
                var folderLearned = DateTimeOffset.UtcNow;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(flight.Token);
                timeout.CancelAfter(DevicePresencePolicy.RosterPollTimeout);
                InviteResult<FolderDevicesResponse> folder;
                try
                {
                    folder = await service.GetFolderDevicesAsync(
                        folderId, folderToken, timeout.Token, true, false);
                }
                catch (OperationCanceledException) when (
                    timeout.IsCancellationRequested && !flight.IsCancellationRequested)
                {
                    // One slow folder only skips that folder. The outer catch handles a whole-pass
                    // cancellation.
                    continue;
                }
                if (!IsCurrent()) return;
                if (!folder.IsSuccess || folder.Value is null)
                    continue;
                // The folder reply's clock offset also updates the shared offset used to judge
                // every heartbeat.
                _presenceFacts.ObserveServerClock(folder.Value.ServerClockOffset);
                foreach (var device in folder.Value.Devices.Where(d => !d.IsRevoked))
                {
                    // Account devices were already observed from the account roster, which takes
                    // precedence over a folder's view of them.
                    if (accountIds.Contains(device.DeviceId)) continue;
                    ObservePresenceFact(
                        device.DeviceId,
                        device.LastSeenAtUtc,
                        folderLearned);
                    covered.Add(device.DeviceId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded sample; no conclusion.
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Presence folder roster observation failed", ex);
        }
        finally
        {
            if (ReferenceEquals(_presenceFolderCts, flight)) _presenceFolderCts = null;
        }
    }

    private void SchedulePresencePoll(
        bool? accountReadSucceeded = null,
        string? failure = null)
    {
        // A null outcome, meaning the poll was abandoned, records neither success nor failure. It
        // only sets the next time.
        if (accountReadSucceeded == true)
        {
            _presencePollSchedule.RecordSuccess();
        }
        else if (accountReadSucceeded == false && _presencePollSchedule.RecordFailure())
        {
            // One line and one notice per failure episode, not per poll, so a
            // relay that stays down does not flood the log.
            AppendLog("[presence] Device roster unreachable (" + failure + "); presence shows unknown and polling backs off.");
            Telemetry.CaptureNotice("Presence poll cannot read the device roster (" + failure + "); peers show unknown until it recovers.", "launcher-presence", "presence-poll-roster-unreachable", failure ?? "unknown");
        }
        // NextDelay reflects the backoff state just recorded. After a success it returns to the
        // regular interval.
        _nextPresencePollUtc = DateTimeOffset.UtcNow + _presencePollSchedule.NextDelay();
    }

    /// <summary>The presence of one device, computed from the in-memory last-seen
    /// snapshot.</summary>
    private PresenceReading PresenceFor(
        string deviceId, DateTimeOffset now)
    {
        var fact = _presenceFacts.Get(deviceId);
        return DeviceViewModel.FormatPresence(fact.HeartbeatUtc, fact.LearnedUtc, now);
    }

    private void RefreshDevicesPresence(DateTimeOffset now)
    {
        foreach (var d in _devices)
        {
            var (online, text, label, color) = PresenceFor(d.DeviceId, now);
            d.IsOnline = online;
            d.StatusText = text;
            d.StatusLabel = label;
            d.StatusColor = color;
        }
        _devicesView.RefreshPresenceSummary();
    }

    private void RefreshSendPresence(DateTimeOffset now)
    {
        foreach (var d in _manualTransferTargets)
        {
            var (online, text, label, color) = PresenceFor(d.DeviceId, now);
            d.IsOnline = online;
            d.StatusText = text;
            d.StatusLabel = label;
            d.StatusColor = color;
        }
    }

    /// <summary>
    /// Dot and label colour on the clipboard target picker. The reconciling flag
    /// keeps selection handlers from treating these updates as user changes.
    /// </summary>
    private void RefreshClipboardPresence(DateTimeOffset now)
    {
        _clipboardReconciling = true;
        try
        {
            foreach (var d in _clipboardDevices)
            {
                var (online, text, _, color) = PresenceFor(d.DeviceId, now);
                d.IsOnline = online;
                d.StatusText = text;
                d.StatusColor = color;
            }
        }
        finally
        {
            _clipboardReconciling = false;
        }
    }

    /// <summary>Dots on the folder detail chip row, plus a refresh of the
    /// "N of M devices online" count in its header -- both read the same
    /// `PresenceFor` snapshot the rest of the UI uses, nothing fetched.</summary>
    private void RefreshFolderPresence(DateTimeOffset now)
    {
        foreach (var folder in _folderViewModels)
        {
            foreach (var chip in folder.DeviceChips)
            {
                // This device is always shown online. Others are mapped from the label text, and
                // any label other than ONLINE or OFFLINE counts as unknown.
                var kind = chip.IsThisDevice
                    ? DevicePresence.Online
                    : PresenceFor(chip.DeviceId, now).Label switch
                    {
                        "ONLINE" => DevicePresence.Online,
                        "OFFLINE" => DevicePresence.Offline,
                        _ => DevicePresence.Unknown,
                    };
                chip.UpdatePresence(kind);
            }
            if (_folderSubscriptionSnapshots.TryGetValue(folder.FolderId, out var fs))
            {
                var enabled = fs.Devices.Where(d => d.Enabled).ToArray();
                // The device count only appears when more than one device is enabled. With a
                // single device there is no peer to count.
                if (enabled.Length > 1)
                {
                    // This device counts as online however its stored fact reads.
                    var online = enabled.Count(d =>
                        string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                        || PresenceFor(d.DeviceId, now).Online);
                    folder.DeviceSummary = FolderDeviceCountSummary(enabled.Length, online);
                    RefreshRequiredPeerPresence(folder, now);
                }
            }
        }
    }

    // --- Relay reachability ---

    /// <summary>Records a successful roster read as evidence that the relay answers,
    /// and shows it as healthy unless the sync channel has reported it unhealthy.</summary>
    private void ObserveRosterReachability(DateTimeOffset learnedUtc)
    {
        _lastPresenceReadUtc = learnedUtc;
        // The sync channel's unhealthy report wins over this account read.
        if (_lastRelayPathStatus == NetworkPathStatus.RelayUnhealthy) return;
        Shell.SetRelayHealthStatus(true,
            () => Loc.T("Shell_RelayHealthy"));
        // A successful roster read resets the connectivity failure count and makes the next health
        // probe due at once.
        _consecutiveRelayConnectivityFailures = 0;
        _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Replaces the system clipboard for the public-IP copy action; a test seam.
    /// </summary>
    internal Func<string, Task<bool>>? PublicIpClipboardOverride { get; set; }

    /// <summary>The most recently rendered address, for the test seam above.</summary>
    internal string? LastPublicIp => _lastPublicIp;

    // --- Public IP display (shown everywhere, copied on click) -------------

    /// <summary>
    /// Wires the home card's button and the shell footer's up to the same copy action;
    /// the home card's controls are looked up again each time this runs.
    /// </summary>
    private void InitializePublicIpDisplay()
    {
        _publicIpHomeButton = _dashboard.FindControl<Button>("PublicIpHomeButton");
        _publicIpHomeText = _dashboard.FindControl<TextBlock>("PublicIpHomeText");
        if (_publicIpHomeButton is not null)
            _publicIpHomeButton.Click += (_, _) => _ = CopyPublicIpAsync();
        Shell.PublicIpFooterButton.Click += (_, _) => _ = CopyPublicIpAsync();
        RenderPublicIp();
    }

    /// <summary>
    /// Stores a newly observed value; an unchanged value does nothing. A change also
    /// retires any open "Copied" feedback, which no longer describes the new address.
    /// </summary>
    private void SetPublicIp(string? ip, string? country)
    {
        // The country only ever annotates an address: without one there is nothing
        // for it to annotate, and keeping it would outlive the value it describes.
        country = ip is null ? null : country;
        // Both parts are compared, so a change of country alone still re-renders.
        if (string.Equals(_lastPublicIp, ip, StringComparison.Ordinal)
            && string.Equals(_lastPublicIpCountry, country, StringComparison.Ordinal)) return;
        _lastPublicIp = ip;
        _lastPublicIpCountry = country;
        // Any "Copied" label still showing referred to the previous address, so it is cleared.
        CancelPublicIpCopiedFeedback();
        RenderPublicIp();
    }

    /// <summary>
    /// The rendered address: the bare address, or the address followed by its country
    /// in parentheses.
    /// </summary>
    internal static string FormatPublicIp(string ip, string? country)
        => country is null ? ip : ip + " (" + country + ")";

    /// <summary>
    /// Renders `_lastPublicIp` (and its country, when one is attached) across the home
    /// card and the shell footer -- or keeps both hidden until there is a value.
    /// </summary>
    private void RenderPublicIp()
    {
        var ip = _lastPublicIp;
        var known = !string.IsNullOrEmpty(ip);
        var text = known ? FormatPublicIp(ip!, _lastPublicIpCountry) : string.Empty;
        var tip = Loc.T("Main_PublicIpTip");
        // The country credit is added to the tip only when a country is shown.
        if (_lastPublicIpCountry is not null)
            tip += "\n" + Loc.T("Main_PublicIpCountryCredit");
        Shell.PublicIpFooterButton.IsVisible = known;
        ToolTip.SetTip(Shell.PublicIpFooterButton, tip);
        Shell.PublicIpFooterText.Text = !known ? string.Empty
            : _publicIpCopiedShowing ? Loc.T("Main_PublicIpCopied") : text;
        // The home-card controls may not have been found. In that case only the footer is updated.
        if (_publicIpHomeButton is null || _publicIpHomeText is null) return;
        _publicIpHomeButton.IsVisible = known;
        ToolTip.SetTip(_publicIpHomeButton, tip);
        _publicIpHomeText.Text = !known ? string.Empty
            : _publicIpCopiedShowing
                ? Loc.T("Main_PublicIpCopied")
                : Loc.TF("Main_PublicIpFormat", text);
    }

    private async Task CopyPublicIpAsync()
    {
        var ip = _lastPublicIp;
        if (string.IsNullOrEmpty(ip)) return;
        bool ok;
        if (PublicIpClipboardOverride is { } overrideCopy)
        {
            ok = await overrideCopy(ip);
        }
        else
        {
            ok = await ClipboardCopy.TrySetTextAsync(
                TopLevel.GetTopLevel(this)?.Clipboard, ip);
        }
        // Window closed, or the address changed while the copy was in flight: do
        // not label an address "Copied" that this button would no longer copy.
        if (!ok || _isClosing || _lastPublicIp != ip) return;
        _publicIpCopiedShowing = true;
        RenderPublicIp();
        // A second copy restarts the feedback period instead of letting the earlier timer cut it
        // short.
        _publicIpCopiedTimer?.Stop();
        _publicIpCopiedTimer = new DispatcherTimer { Interval = PublicIpCopiedFeedback };
        _publicIpCopiedTimer.Tick += (_, _) => CancelPublicIpCopiedFeedback();
        _publicIpCopiedTimer.Start();
    }

    private void CancelPublicIpCopiedFeedback()
    {
        _publicIpCopiedTimer?.Stop();
        _publicIpCopiedTimer = null;
        // The timer is stopped in every case, but the view is redrawn only if the label was
        // actually showing.
        if (!_publicIpCopiedShowing) return;
        _publicIpCopiedShowing = false;
        RenderPublicIp();
    }

    // Quit from the settings view, or with the platform shortcut (Cmd+Q on macOS,
    // Ctrl+Q elsewhere), caught on the tunnel route even when already handled.
    private void WireQuitCommand()
    {
        _settingsView.QuitRequested += (_, _) => RequestQuit();
        // handledEventsToo is set to true, so the shortcut still works when a focused control has
        // already handled the key.
        AddHandler(KeyDownEvent, QuitKeyDown, RoutingStrategies.Tunnel, true);
    }

    private void QuitKeyDown(object? sender, KeyEventArgs e)
    {
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // The modifiers must match exactly, so Ctrl+Shift+Q does not quit.
        if (e.Key != Key.Q || e.KeyModifiers != modifier) return;
        e.Handled = true;
        RequestQuit();
    }

    internal void RestoreAndActivateForUser()
    {
        if (!_isClosing)
            App.RestoreWindowForUser(this);
    }

    /// <summary>
    /// No-op once a close is already under way, so a second Q (or a tray
    /// "Quit" arriving mid-close) doesn't double-close.
    /// </summary>
    private void RequestQuit()
    {
        if (!_isClosing)
            Close();
    }

    /// <summary>Remembers the control that had focus when the prompt opens (unless
    /// the overlay is already open, in which case focus is inside it) and bumps the
    /// generation, so a callback queued by an earlier opening can never fire.
    /// Returns the generation the caller stores.</summary>
    private long PrepareRemoveFolderKeyboardFocus()
    {
        if (!RemoveFolderOverlay.IsVisible)
        {
            // The focused element is saved only on the first opening. A re-open while the overlay
            // is visible would otherwise save a control inside the overlay as the return target.
            _removeFolderReturnFocus = FocusManager?.GetFocusedElement() as Control;
        }
        // The returned value must be the one passed to FocusRemoveFolderInitialControl.
        return ++_removeFolderFocusGeneration;
    }

    /// <summary>Called once per opening, after the overlay has been made visible:
    /// queues focus onto the prompt's cancel button. The callback does nothing if
    /// a later opening or close has bumped the generation, if the overlay is no
    /// longer visible, or if another layer is topmost.</summary>
    private void FocusRemoveFolderInitialControl(long generation)
    {
        // Posted at Input priority so it runs after the visibility change has been laid out and
        // after any pending input.
        Dispatcher.UIThread.Post(() =>
        {
            if (generation != _removeFolderFocusGeneration)
            {
                return;
            }
            if (!RemoveFolderOverlay.IsVisible)
            {
                return;
            }
            var topmost = TopmostVisibleLayer();
            if (topmost?.Host != RemoveFolderOverlay)
            {
                return;
            }
            RemoveFolderCancelButton.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>Applied while the modal is visible and topmost: a key press whose
    /// focus lies outside the overlay is taken back to the prompt's cancel button,
    /// so controls behind the modal cannot be activated from the keyboard.</summary>
    internal void ContainRemoveFolderKeyboardFocus(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape is left to the prompt's own close handling.
            return;
        }
        if (!RemoveFolderOverlay.IsVisible)
        {
            return;
        }
        var topmost = TopmostVisibleLayer();
        if (topmost?.Host != RemoveFolderOverlay)
        {
            return;
        }
        var focused = FocusManager?.GetFocusedElement() as Visual;
        // A control inside an open popup is not part of the overlay's visual
        // subtree but must stay reachable.
        if (focused?.GetVisualRoot() is PopupRoot)
        {
            return;
        }
        // The focused element's visual parents are walked upward. Focus anywhere inside the
        // overlay is left alone.
        for (Visual? node = focused; node is not null; node = node.GetVisualParent())
        {
            if (node == RemoveFolderOverlay)
            {
                return;
            }
        }
        RemoveFolderCancelButton.Focus();
        // The key is marked handled so it does not act on the control outside the overlay that
        // held focus.
        e.Handled = true;
    }

    /// <summary>Closing with no focus to restore: bump the generation so a queued
    /// callback drops and clear the saved target.</summary>
    private void AbandonRemoveFolderKeyboardFocus()
    {
        _removeFolderFocusGeneration++;
        _removeFolderReturnFocus = null;
    }

    /// <summary>Called after the overlay has been made invisible. Queued for the
    /// same reason as opening: this close's own handler may have shown or focused
    /// another overlay whose focus must not be displaced. A saved target that is
    /// no longer visible, enabled or attached is dropped rather than focused.</summary>
    private void RestoreRemoveFolderKeyboardFocus()
    {
        var returnFocus = _removeFolderReturnFocus;
        _removeFolderReturnFocus = null;
        // Bumping the generation here also cancels any opening callback that is still queued.
        var generation = ++_removeFolderFocusGeneration;
        Dispatcher.UIThread.Post(() =>
        {
            if (generation != _removeFolderFocusGeneration)
            {
                return;
            }
            if (RemoveFolderOverlay.IsVisible)
            {
                return;
            }
            // With another layer open, focus returns only to a target inside it.
            var topmost = TopmostVisibleLayer();
            // The saved control may have been removed or disabled while the prompt was open. If
            // so, focus is left wherever it is.
            if (returnFocus is not null
                && returnFocus.IsEffectivelyVisible
                && returnFocus.IsEnabled
                && returnFocus.IsAttachedToVisualTree()
                && (topmost is null
                    || returnFocus.GetVisualAncestors().Any(visual => visual == topmost.Value.Host)))
            {
                returnFocus.Focus();
            }
        }, DispatcherPriority.Input);
    }


    // --- Renamed-file notices -----------------------------------------------

    /// <summary>Whether the latest read of the folder's saved copies is still in
    /// flight.</summary>
    internal bool RenamePreservedLoadPending
        => !_renamePreservedLoad.IsCompleted;

    private void RenderRenamePreservedCopies(string folderRoot, bool operationBusy)
    {
        // Each call supersedes earlier loads. Only the most recent generation's entries are
        // applied.
        var generation = ++_renamePreservedGeneration;
        _renamePreservedBusy = operationBusy;
        var rootChanged = folderRoot != _renamePreservedRoot;
        // The comparison is ordinal and case-sensitive, so the same path written with different
        // casing counts as a new root.
        if (rootChanged)
        {
            _renamePreservedRoot = folderRoot;
            // Clearing the signature forces the next apply to rebuild the list, even if the
            // entries match.
            _renamePreservedSignature = null;
            // A different folder: the previous root's entries must not show
            // while the new read is in flight.
            FolderDetailRenamePreservedList.Children.Clear();
            FolderDetailRenamePreservedSection.IsVisible = false;
        }
        _renamePreservedLoad = LoadRenamePreservedCopiesAsync(generation, folderRoot);
    }

    private async Task LoadRenamePreservedCopiesAsync(
        int generation, string folderRoot)
    {
        // Loading the notices runs off the UI thread. The await returns to the caller's context,
        // the UI thread, before entries are applied.
        var entries = await Task.Run(() => RenamePreservedNotices.Load(folderRoot));
        if (generation != _renamePreservedGeneration)
        {
            return;
        }
        ApplyRenamePreservedCopies(folderRoot, entries);
    }
}
