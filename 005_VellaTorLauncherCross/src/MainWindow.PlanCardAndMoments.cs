/*
 * Presents plan and monetization state in the window. It wires the upgrade banners and a chain of
 * PlanStateChanged listeners, and it builds the settings plan card text from a PlanState snapshot.
 * It decides when upgrade "moment" banners appear: relay near-full at 80 percent, the device cap,
 * and arrival of a second device. The second-device moment is gated by UpgradeMomentPolicy and by
 * show timestamps persisted in a JSON sidecar file. It also opens the billing portal after
 * resolving a fresh access token. Two further helpers build a native tester identity proof and a
 * recipient journal, and both report failure as null or a not-ok result rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using QRCoder;
using SkiaSharp;
using System.Threading;
using Microsoft.Win32;
using VellaTor.DesktopUpdate;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Monetization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using Microsoft.Data.Sqlite;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // ---- Monetization / plans presentation ----
    // Moment banners (relay/manage/folder/add-device/second-device), the
    // settings plan card and the daily send cap.

    private void WireMomentBanners()
    {
        // A banner that is null is skipped, and every present banner routes its See plans request
        // to the same MomentSeePlans handler.
        if (RelayUpgradeBanner != null) RelayUpgradeBanner.SeePlansRequested += MomentSeePlans;
        if (ManageRelayUpgradeBanner != null) ManageRelayUpgradeBanner.SeePlansRequested += MomentSeePlans;
        if (AddDeviceUpgradeBanner != null) AddDeviceUpgradeBanner.SeePlansRequested += MomentSeePlans;
        if (FolderDetailUpgradeBanner != null) FolderDetailUpgradeBanner.SeePlansRequested += MomentSeePlans;
        if (SecondDeviceBanner != null) SecondDeviceBanner.SeePlansRequested += MomentSeePlans;
        // Several handlers are chained onto PlanStateChanged, and a multicast event calls them in
        // the order they are added here.
        PlanStateChanged += OnPlanStateChangedForMoments;
        PlanStateChanged += state => UpdateRelayGetMoreSpaceButton();
        // Called once immediately so the button's visibility is correct before the first
        // plan-state event arrives.
        UpdateRelayGetMoreSpaceButton();
        PlanStateChanged += RenderSettingsPlanCard;
        PlanStateChanged += state =>
        {
            // Daily send cap line goes live the
            // instant the daemon delivers real numbers, not at next render.
            if (_manualSendView != null)
                _manualSendView.DailySendCap = DailySendCapFor(state);
        };
        PlanStateChanged += state =>
        {
            // The plans overlay is re-rendered only while it is visible. A hidden overlay is not
            // touched.
            if (PlansOverlay.IsVisible) RenderPlansState();
        };
        if (_settingsView != null)
        {
            // The "settings" argument tags where the plans screen was opened from.
            _settingsView.SeePlansRequested += (_, _) => OpenPlansScreen("settings");
            _settingsView.ManageBillingRequested += async (_, _) => await OpenBillingPortalAsync();
        }
    }

    private void RenderSettingsPlanCard(PlanState state)
    {
        if (_settingsView == null) return;
        var plan = state.Plan;
        var planLine = Loc.TF("Settings_PlanCurrentFmt", PlanDisplayName(plan));
        string detail;
        bool showSeePlans;
        // A past_due or paused subscription takes precedence over the plan id. For example, plan
        // "pro" with status "past_due" shows the payment-failed text, hides See plans and shows
        // Manage billing.
        if (state.Subscription?.Status is "past_due" or "paused")
        {
            detail = FormatPaidPlanStatus(state);
            showSeePlans = false;
        }
        else
        {
            switch (plan)
            {
                case "founder_lifetime":
                    detail = Loc.T("Settings_PlanFounderThanks");
                    showSeePlans = false;
                    break;
                case "pro" or "team_10" or "team_20" or "team_30":
                    detail = FormatPaidPlanStatus(state);
                    showSeePlans = false;
                    break;
                // Any plan id not listed above, the free plan included, shows usage. See plans
                // appears only when the Monetization flag is on.
                default:
                    detail = FormatFreePlanUsage(state);
                    showSeePlans = FeatureFlags.Monetization;
                    break;
            }
        }
        // Manage billing is offered for every paid or lifetime plan, and also for a past_due or
        // paused subscription whatever the plan id.
        var showManageBilling = plan is "pro" or "team_10" or "team_20" or "team_30" or "founder_lifetime"
            || state.Subscription?.Status is "past_due" or "paused";
        _settingsView.RenderPlan(planLine, detail, showSeePlans, showManageBilling);
    }

    internal static string FormatPaidPlanStatus(PlanState state)
    {
        var s = state.Subscription;
        // Checks run in order: payment failed, then paused, then the cancel or managed-on-site
        // period text.
        if (s?.Status == "past_due") return Loc.T("Settings_PlanPaymentFailed");
        if (s?.Status == "paused") return Loc.T("Settings_PlanPaused");
        // The cancel date is shown only when ScheduledAction is "cancel" and PeriodEndsAt is set.
        // It is converted to local time and formatted as a short date in the current culture.
        var period = s is { ScheduledAction: "cancel", PeriodEndsAt: { } end }
            ? Loc.TF("Settings_PlanCancelsOnFmt", end.ToLocalTime().ToString("d", CultureInfo.CurrentCulture))
            : Loc.T("Settings_PlanManagedOnSite");
        var allowance = FormatDeviceAllowance(state);
        // The allowance and the period are joined with " · ". An empty allowance leaves the period
        // text alone.
        return allowance.Length > 0 ? $"{allowance} · {period}" : period;
    }

    internal static string FormatDeviceAllowance(PlanState state)
    {
        var usage = state.Usage;
        // A missing usage, a negative device count or a non-positive device limit yields an empty
        // string. A limit of exactly 1 picks the singular format.
        if (usage == null || usage.Devices < 0 || state.Limits.Devices <= 0) return string.Empty;
        return Loc.TF(state.Limits.Devices == 1
            ? "Settings_PlanDeviceUsageSingularFmt"
            : "Settings_PlanDeviceUsageFmt", usage.Devices, state.Limits.Devices);
    }

    /// <summary>
    /// A null state or SalesLive false or null both give false.
    /// </summary>
    internal static bool PlansLimitLinesVisible(PlanState? state)
        => state?.SalesLive == true;

    /// <summary>
    /// For example, sales live with TransfersPerDay 5 gives 5. A limit of 0, or sales not live,
    /// gives null.
    /// </summary>
    internal static int? DailySendCapFor(PlanState? state)
        => PlansLimitLinesVisible(state) && state!.Limits.TransfersPerDay > 0
            ? state.Limits.TransfersPerDay
            : null;

    /// <summary>
    /// For example, 3 devices against a limit of 3 gives true. A device count of -1 or a limit of 0
    /// gives false.
    /// </summary>
    internal static bool IsAtDeviceCap(PlanState? state)
        => state?.SalesLive == true
           && state.Usage is { Devices: var devices and >= 0 }
           && state.Limits is { Devices: > 0 } limits
           && devices >= limits.Devices;

    private async Task OpenBillingPortalAsync()
    {
        // The trimmed raw URL resolves the API base for the token, but BillingPortalClient is
        // given the raw URL, not the resolved one.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SessionExpiredSignInAgain"));
            return;
        }
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var sessionToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            serverUrl,
            BuildSessionCandidateFolders());
        // A missing token gets the same sign-in-again toast as an empty server URL.
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SessionExpiredSignInAgain"));
            return;
        }
        // The bearer client is disposed when the method returns, on success and failure alike.
        using var http = _auth.BuildBearerClient(sessionToken, TimeSpan.FromSeconds(15));
        var portalClient = new BillingPortalClient(rawServerUrl);
        var (outcome, url) = await portalClient.CreateSessionAsync(http, CancellationToken.None);
        // Success opens the portal URL and returns before any diagnostic logging.
        if (outcome == BillingPortalOutcome.Ok && url != null)
        {
            OpenUpgradeHandoff(url.ToString());
            return;
        }
        var message = outcome switch
        {
            BillingPortalOutcome.CustomerNotFound => Loc.T("Settings_BillingCustomerNotFound"),
            BillingPortalOutcome.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
            _ => Loc.T("Settings_BillingPortalUnavailable"),
        };
        ShowToast(Loc.T("Main_ToastTitle_Settings"), message);
        // DiagLog line for every failed outcome; a telemetry notice for all
        // of them except CustomerNotFound.
        DiagLog.Write(FormatBillingPortalDiagLine(outcome, portalClient.LastFailureDetail));
        if (outcome != BillingPortalOutcome.CustomerNotFound)
        {
            Telemetry.CaptureNotice(
                $"billing portal session could not be opened " +
                $"(outcome={outcome}, {portalClient.LastFailureDetail ?? "no response"})",
                "billing", "billing-portal-open-failed", outcome.ToString());
        }
    }

    /// <summary>Formats the DiagLog line written when the
    /// billing portal session could not be opened.</summary>
    internal static string FormatBillingPortalDiagLine(
        BillingPortalOutcome outcome, string? failureDetail)
        => $"[BILLING] open portal result=FAIL outcome={outcome} detail={failureDetail ?? "no response"}";

    internal static string FormatFreePlanUsage(PlanState state)
    {
        var usage = state.Usage;
        // A negative device count produces an empty usage line.
        if (usage.Devices < 0) return string.Empty;
        // Before sales go live only the beta usage wording is shown; once
        // they are live the plan's device and collaborator limits render.
        var collaborators = Math.Max(usage.ActiveCollaborators, 0);
        // Before sales go live, singular or plural is chosen by actual usage. For example, 1
        // device and 2 collaborators selects "Settings_PlanBetaUsageSingularDeviceFmt".
        if (!state.SalesLive)
            return Loc.TF(
                usage.Devices == 1
                    ? collaborators == 1 ? "Settings_PlanBetaUsageSingularDeviceSingularParticipantFmt" : "Settings_PlanBetaUsageSingularDeviceFmt"
                    : collaborators == 1 ? "Settings_PlanBetaUsageSingularParticipantFmt" : "Settings_PlanBetaUsageFmt",
                usage.Devices, collaborators);
        // Once sales are live, singular is chosen by the device limit, not by usage. The arguments
        // are used devices, device limit, collaborators, then collaborator limit.
        return Loc.TF(
            state.Limits.Devices == 1
                ? "Settings_PlanFreeUsageSingularDeviceFmt"
                : "Settings_PlanFreeUsageFmt",
            usage.Devices,
            state.Limits.Devices, collaborators,
            state.Limits.ActiveCollaborators);
    }

    private void OnPlanStateChangedForMoments(PlanState state)
    {
        var deviceCount = state.Usage.Devices;
        // Fires only on a transition to exactly two devices from a previously known count of 0 or
        // 1. For example, 1 to 2 shows the banner, while 2 to 2 or an unknown negative previous
        // count does not.
        if (state.SalesLive
            && deviceCount == 2
            && _lastKnownDeviceCount is >= 0 and < 2)
        {
            MaybeShowSecondDeviceSuccess();
        }
        // Keep the reusable banner honest if a later daemon snapshot drops
        // below two devices. Only the device-arrival moment is cleared here.
        if (deviceCount >= 0
            && (!state.SalesLive || deviceCount != 2)
            && SecondDeviceBanner is { IsVisible: true }
            && string.Equals(SecondDeviceBanner.Moment, "second_device", StringComparison.Ordinal))
        {
            SecondDeviceBanner.Hide();
        }
        // Negative counts never overwrite the last known count, so a snapshot without usage cannot
        // re-arm the transition.
        if (deviceCount >= 0) _lastKnownDeviceCount = deviceCount;
    }

    private void MaybeShowSecondDeviceSuccess()
    {
        if (SecondDeviceBanner == null || !FeatureFlags.Monetization || !IsFreePlan() || _planState?.SalesLive != true) return;
        // A moment with no entry in the sidecar file is passed to the policy as never shown.
        DateTimeOffset? lastShown = LoadMomentTimestamps().TryGetValue("second_device", out var t) ? t : null;
        var decision = UpgradeMomentPolicy.CanAutoShow(
            DateTimeOffset.UtcNow, lastShown, _sessionAutoShownMoments, IsHealthyForUpsell());
        if (!decision.Show) return;
        SecondDeviceBanner.ShowLocalized("second_device", "success_banner", "Moment_SecondDeviceConnected");
        // The session counter and the persisted timestamp change only when the banner was actually
        // shown.
        _sessionAutoShownMoments++;
        RecordMomentShown("second_device", DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Any sync state containing "fail" or "error", matched case-insensitively, suppresses upsell
    /// moments.
    /// </summary>
    private bool IsHealthyForUpsell()
        => !_lastSyncState.Contains("fail", StringComparison.OrdinalIgnoreCase)
            && !_lastSyncState.Contains("error", StringComparison.OrdinalIgnoreCase);

    private double RelayUsagePercent()
    {
        // No quota, or a non-positive effective size, counts as 0 percent. For example, 4 of 5
        // effective bytes gives 80, which reaches the near-full threshold. Results are clamped to
        // 0 through 100.
        if (_lastRelayQuota == null || _lastRelayQuota.EffectiveBytes <= 0) return 0;
        return Math.Clamp(_lastRelayQuota.UsedBytes * 100.0 / _lastRelayQuota.EffectiveBytes, 0, 100);
    }

    private void ShowFolderDetailMoment(bool hasIssues)
    {
        if (FolderDetailUpgradeBanner is null) return;
        // The folder banner needs both folder issues and relay usage of at least 80 percent on a
        // free plan. Otherwise it is hidden.
        if (FeatureFlags.Monetization && hasIssues && IsFreePlan() && RelayUsagePercent() >= 80)
            FolderDetailUpgradeBanner.ShowLocalized("relay_limit_hit", "folder_detail", "Moment_RelayNearFull");
        else
            FolderDetailUpgradeBanner.Hide();
    }

    private void UpdateRelayUpgradeBanner(double percentUsed)
    {
        if (RelayUpgradeBanner is null) return;
        if (FeatureFlags.Monetization && IsFreePlan() && percentUsed >= 80)
        {
            RelayUpgradeBanner.ShowLocalized(
                "relay_limit_hit",
                "relay_card",
                "Moment_RelayNearFull");
        }
        else
        {
            RelayUpgradeBanner.Hide();
        }
    }

    private void UpdateRelayGetMoreSpaceButton()
    {
        if (RelayGetMoreSpaceButton is null) return;
        RelayGetMoreSpaceButton.IsVisible = FeatureFlags.Monetization && IsFreePlan();
    }

    private void RelayGetMoreSpaceClicked(object? sender, RoutedEventArgs e)
    {
        ProductAnalytics.CaptureDeduplicated("upgrade_moment_clicked", "relay_card", new Dictionary<string, object> { ["moment"] = "relay_limit_hit" });
        OpenPlansScreen("relay_card");
    }

    /// <summary>
    /// For example, 79.9 gives "Moment_RelayMoreSpace" and 80 gives "Moment_RelayNearFull".
    /// </summary>
    internal static string ManageRelayMomentKey(double percentUsed) =>
        percentUsed >= 80 ? "Moment_RelayNearFull" : "Moment_RelayMoreSpace";

    private void ShowManageRelayMoment()
    {
        if (ManageRelayUpgradeBanner is null) return;
        if (FeatureFlags.Monetization && IsFreePlan())
            ManageRelayUpgradeBanner.ShowLocalized(
                "relay_limit_hit",
                "manage_relay",
                ManageRelayMomentKey(RelayUsagePercent()));
        else
            ManageRelayUpgradeBanner.Hide();
    }

    private void ShowAddDeviceMoment()
    {
        if (AddDeviceUpgradeBanner is null) return;
        // IsAtDeviceCap returns true only for a non-null state, so _planState is non-null in both
        // branches below.
        if (!FeatureFlags.Monetization || !IsAtDeviceCap(_planState))
        {
            AddDeviceUpgradeBanner.Hide();
        }
        else if (IsFreePlan())
        {
            AddDeviceUpgradeBanner.ShowLocalized(
                "second_device",
                "add_device",
                "Moment_DeviceCapFree");
        }
        else
        {
            // Paid plans at their cap use the "device_cap" moment and pass the device limit into
            // the format string.
            AddDeviceUpgradeBanner.ShowLocalized(
                "device_cap",
                "add_device",
                "Moment_DeviceCapAtLimitFmt", _planState!.Limits.Devices);
        }
    }

    private Dictionary<string, DateTimeOffset> LoadMomentTimestamps()
    {
        try
        {
            // A file whose JSON is null deserializes to null, and that is replaced by an empty
            // map.
            if (File.Exists(UpgradeMomentsSidecarPath))
                return JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(
                    File.ReadAllText(UpgradeMomentsSidecarPath)) ?? new();
        }
        catch
        {
            // An unreadable or corrupt file counts as no recorded moments.
        }

        return new();
    }

    private void RecordMomentShown(string moment, DateTimeOffset whenUtc)
    {
        try
        {
            // This is a read-modify-write, so timestamps for other moments are kept and only this
            // moment's entry is replaced.
            var map = LoadMomentTimestamps();
            map[moment] = whenUtc;
            File.WriteAllText(UpgradeMomentsSidecarPath, JsonSerializer.Serialize(map));
        }
        catch
        {
            // Best-effort; a failed write leaves the previous record in place.
        }
    }

    internal async Task<NativeTesterIdentityProof?> GetNativeTesterIdentityProofAsync(
        string challenge, string profilePath, DateTimeOffset processStartedAtUtc)
    {
        // A proof is given only when the configured tester profile equals profilePath exactly
        // under ordinal comparison.
        if (_isClosing || _signedOutDeliberately
            || !LauncherRuntimeOptions.TryGetNativeTesterIdentityConfiguration(
                out var trustedProfile, out _, out _)
            || !string.Equals(trustedProfile, profilePath, StringComparison.Ordinal))
        {
            return null;
        }
        // The generation is captured before any network work so that an account change during the
        // fetch can be detected.
        var generation = _accountGeneration.Capture();
        var rawEndpoint = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var endpoint = RelayEndpointResolver.ResolveApiBaseUrl(rawEndpoint).TrimEnd('/');
        var session = _auth.ReadAccountSession();
        // Only this installation's own, non-placeholder device identity may be
        // used, and it must match the account session's device.
        var deviceId = _deviceId;
        // The session needs an unexpired access token and a device id that matches this
        // installation's own id.
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || AuthTokenService.IsPlaceholderDeviceId(deviceId)
            || !string.Equals(session.DeviceId, deviceId, StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            var subject = await NativeTesterIdentityService.FetchAsync(
                endpoint, session.AccessToken, deviceId,
                isStillCurrent: () => !_isClosing && !_signedOutDeliberately && _accountGeneration.IsCurrent(generation),
                ct: CancellationToken.None);
            // Currency is checked again after the fetch, so a sign-out or account switch during
            // the call yields no proof.
            if (subject is null || !(!_isClosing && !_signedOutDeliberately && _accountGeneration.IsCurrent(generation)))
                return null;
            return new NativeTesterIdentityProof(
                Environment.ProcessId,
                processStartedAtUtc,
                profilePath,
                endpoint,
                challenge,
                subject.Value.Item1,
                true,
                subject.Value.Item2,
                subject.Value.Item3,
                subject.Value.Item4);
        }
        catch
        {
            // Any failure -> no proof.
            return null;
        }
    }

    private async Task<NativeTesterRecipientJournal> ReadNativeTesterJournalAsync(
        TransferOperationContext context, string? transferId)
    {
        // With no transfer id the read is an inventory of every row. With an id it is a
        // single-transfer read.
        var mode = transferId is null ? "inventory" : "transfer";
        var read = DateTimeOffset.UtcNow;
        try
        {
            // Bounded by count; an exact-id read also hashes the received file
            // and checks its size before reporting it.
            var rows = _receivedStore.ForOwner(context);
            // An inventory above 1000 rows is reported as not ok with no rows, rather than being
            // truncated.
            if (transferId is null && rows.Count > 1000)
                return new(mode, false, read, []);
            var matches = transferId is null ? rows : [.. rows.Where(row => string.Equals(row.Id, transferId, StringComparison.Ordinal))];
            // An exact-id read that matches more than one row is treated as a failure.
            if (transferId is not null && matches.Count > 1)
                return new(mode, false, read, []);
            List<NativeTesterRecipientRow> journalRows = [];
            foreach (var row in matches)
            {
                string? sha = null;
                long? size = null;
                if (transferId is not null)
                {
                    var folderForHash = ResolveReceivedFolder(null);
                    // The received file must be a physical child of the received folder before it
                    // is hashed.
                    if (!NativeTesterIdentityService.IsPhysicalChildFile(folderForHash, row.LocalPath))
                        return new(mode, false, DateTimeOffset.UtcNow, []);
                    var hashed = await NativeTesterIdentityService.HashSmallFileAsync(
                        row.LocalPath, CancellationToken.None);
                    // A missing hash result, or a hashed length that differs from the recorded
                    // size, fails the whole read.
                    if (hashed is null || hashed.Value.Item2 != row.SizeBytes)
                        return new(mode, false, DateTimeOffset.UtcNow, []);
                    sha = hashed.Value.Item1;
                    size = hashed.Value.Item2;
                }
                // OwnerGeneration.Value throws when no generation is set, and the catch below
                // turns that into a not-ok result.
                journalRows.Add(new(row.Id, row.FileName, row.SizeBytes, row.LocalPath, sha, size,
                    row.Ack.ToString(), row.OwnerAccountId, row.RelayBaseUrl, row.OwnerDeviceId, row.OwnerGeneration.Value));
            }
            // The ok result carries the completion time. The read timestamp captured at the start
            // is used only for the over-1000 inventory result.
            return new(mode, true, DateTimeOffset.UtcNow, journalRows);
        }
        catch
        {
            return new(mode, false, DateTimeOffset.UtcNow, []);
        }
    }
}
