/*
 * Handles two parts of device joining in MainWindow: showing or confirming a device key-grant
 * security code, and restarting sync agents after a join. The confirm method either gives a
 * non-blocking code window to _ownDeviceKeyGate, or closes that window and asks for confirmation,
 * inline when the waiting overlay is visible and otherwise in a modal dialog. The start method
 * first re-validates a blocked device identity, which may replace the token and session with the
 * stored account session. It then works out the server URL, poll interval and exclude patterns,
 * stops running agent processes and seeds folders before starting agents. The running UI is turned
 * on only when that start is accepted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>Shows the device key-grant security code. Without confirmation the code
    /// window is shown (and closed once the joining device completes); with confirmation
    /// this blocks until the user confirms that the code matches.</summary>
    private async Task<bool> ContactEnrollment_ConfirmDeviceKeyGrantAsync(string securityCode, bool requireConfirmation, System.Guid? closeWhenJoinerCompletes = null, string? grantServerUrl = null, string? joiningDeviceName = null, System.Threading.CancellationToken cancellationToken = default, bool approvedExistingDevice = false)
    {
        // Without confirmation the method returns true at once; the code window stays open under
        // the gate and is not awaited.
        if (!requireConfirmation)
        {
            var dialog = new OwnDeviceKeyCodeWindow(
                this,
                VellaTor.Core.Localization.Loc.T("ContactDeviceGrant_SentTitle"),
                VellaTor.Core.Localization.Loc.T("ContactDeviceGrant_SentBody"),
                securityCode,
                VellaTor.Core.Localization.Loc.T("ContactDeviceGrant_SentHint"),
                VellaTor.Core.Localization.Loc.T("ContactDeviceGrant_Done"));
            _ownDeviceKeyGate.ShowCode(dialog);
            // The auto-close watcher starts only when an identity id and a non-blank grant server
            // URL are both given. Its task is discarded, so this method never waits for it.
            if (closeWhenJoinerCompletes is { } idleIdentityId && !string.IsNullOrWhiteSpace(grantServerUrl))
                _ = CloseGrantCodeWhenJoinerCompletesAsync(dialog, idleIdentityId, grantServerUrl, joiningDeviceName);
            return true;
        }

        // Any code window left by an earlier non-confirming call is closed first, so an older code
        // is not left on screen beside the new one.
        _ownDeviceKeyGate.CloseCode();
        // While the waiting-for-approval overlay is visible, the comparison happens inline in that
        // overlay and no separate window opens.
        if (WaitingForApprovalOverlay.IsVisible)
            return await ConfirmJoiningCodeInlineAsync(securityCode, cancellationToken);
        var window = new Window
        {
            Title = VellaTor.Core.Localization.Loc.T("ContactDeviceGrant_CompareTitle"),
            Width = 470,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var accept = new Button
        {
            Name = "ContactDeviceGrantConfirmButton",
            Content = VellaTor.Core.Localization.Loc.T("ContactDeviceGrant_CodeMatches")
        };
        accept.Classes.Add("primary");
        var cancel = new Button
        {
            Name = "ContactDeviceGrantCancelButton",
            Content = VellaTor.Core.Localization.Loc.T(requireConfirmation ? "Main_Cancel" : "Main_Close")
        };
        // Only the accept click sets this flag. Closing the window by Cancel or the title bar
        // leaves it false.
        bool accepted = false;
        accept.Click += (_, _) => { accepted = true; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        buttons.Children.Add(cancel);
        if (requireConfirmation) buttons.Children.Add(accept);
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        panel.Children.Add(new TextBlock
        {
            Text = VellaTor.Core.Localization.Loc.T(
                requireConfirmation ? "ContactDeviceGrant_JoiningBody"
                : approvedExistingDevice ? "ContactDeviceGrant_ApproverKeyRequestBody"
                : "ContactDeviceGrant_ApproverBody"),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Name = "ContactDeviceGrantSecurityCode",
            Text = securityCode,
            FontFamily = new Avalonia.Media.FontFamily("monospace"),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });
        panel.Children.Add(buttons);
        window.Content = panel;
        window.Opened += (_, _) =>
        {
            // Centering failures are swallowed so the dialog still opens.
            try { CenterDialogOnOwner(window, this); } catch { }
        };
        await window.ShowDialog(this);
        // For example, if the user closes the dialog without pressing the match button, accepted
        // stays false and the call returns false.
        return !requireConfirmation || accepted;
    }

    private async Task StartAgentsAfterJoinAsync(
        string token,
        AgentAuthSessionFile? joinedSession,
        string? serverUrlOverride = null,
        bool allowAccountLinkRehome = false,
        IReadOnlySet<string>? accountLinkRehomeFolderIds = null)
    {
        // A blocked identity must re-validate first; if validation fails, no agents are started.
        if (_deviceIdentityBlocked)
        {
            // The id is captured before validation so a change made during validation can be
            // detected below.
            var deviceBeforeValidation = _deviceId;
            if (!await RevalidateDeviceIdentityForJoinAsync())
                return;
            var session = _auth.ReadAccountSession();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                token = session.AccessToken;
                if (joinedSession != null)
                {
                    // The stored session is rebased onto the current _deviceId. Owner and server
                    // fall back to the joined session's values when the stored ones are null.
                    var rebased = session with { DeviceId = _deviceId };
                    rebased.OwnerUserId = session.OwnerUserId ?? joinedSession.OwnerUserId;
                    rebased.ServerUrl = session.ServerUrl ?? joinedSession.ServerUrl;
                    joinedSession = rebased;
                }
            }
            else if (!string.Equals(deviceBeforeValidation, _deviceId, StringComparison.Ordinal))
            {
                // If there is no readable session and the device id changed, the start is
                // abandoned. If the id is unchanged, the original token and session are kept.
                DiagLog.Fail(
                    "AGENT",
                    "start-after-join",
                    "the device identity changed during validation but its session is not readable");
                return;
            }
        }

        // With no folders there is nothing to restart.
        if (_folders.Count == 0)
            return;
        string c;
        int d;
        string e;
        // Without an override, the text box value is trimmed and trailing slashes are removed, so
        // " host/api// " becomes "host/api".
        if (string.IsNullOrWhiteSpace(serverUrlOverride))
            c = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        else
            c = VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(serverUrlOverride);
        if (string.IsNullOrWhiteSpace(c) || string.IsNullOrWhiteSpace(token))
            return;
        // An unparsable or non-positive poll value falls back to 3 seconds, so both "0" and "abc"
        // give 3.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out d) || d <= 0)
            d = 3;
        e = _settingsView.CommittedExcludePatterns.Trim();
        _syncStoppedByUser = false;
        // Running agents are stopped before the restart, but pending acks are kept.
        _folderRunner.StopProcesses(clearPendingAcks: false);
        DiagLog.Step(
            "AGENT",
            $"restart {_folders.Count} folder(s) after join server={c}");
        AgentStartDispatchOutcome startOutcome = default;
        // When the test hook is set, it replaces SeedFoldersThenStartAgents, and startOutcome
        // keeps its default value.
        Func<string, AgentAuthSessionFile?, Task>? afterJoinForTesting = AgentStartAfterJoinForTesting;
        if (afterJoinForTesting != null)
            await afterJoinForTesting(token, joinedSession);
        else
        {
            startOutcome = await SeedFoldersThenStartAgents(
                c,
                token,
                d,
                e,
                joinedSession,
                allowAccountLinkRehome,
                accountLinkRehomeFolderIds,
                "start-after-join",
                null,
                null);
        }
        // Only an accepted start enables Stop and shows the running state. Started and deferred
        // lock-probe counts are logged separately.
        if (startOutcome.Accepted)
        {
            if (startOutcome.Started > 0)
                DiagLog.Ok("AGENT", $"spawned {startOutcome.Started} agent process(es) after join — handshake continues in agent log");
            if (startOutcome.Deferred > 0)
                DiagLog.Step("AGENT", $"start-after-join accepted; {startOutcome.Deferred} folder lock probe(s) pending");
            StopButton.IsEnabled = true;
            SetRunningVisual(true);
            UpdateSyncStatus("pending", "starting");
        }
        else
        {
            // The failure reason names a still-blocked identity when there is one; otherwise it
            // points to folder paths or the agent binary.
            DiagLog.Fail(
                "AGENT",
                "start-after-join",
                _deviceIdentityBlocked
                    ? $"device identity blocked: {_deviceIdentityBlockedReason ?? "identity validation did not complete"}"
                    : "no agent process spawned (check folder paths / agent binary)");
        }
    }
}
