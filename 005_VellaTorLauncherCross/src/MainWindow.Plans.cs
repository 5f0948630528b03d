/*
 * Renders the plans overlay from the cached plan state and sends its buttons to a waitlist, email
 * sign-in, a fresh checkout, the billing portal or an in-app plan change. RenderPlansState reads
 * _planState, _selectedTeamPlan and _plansBillingPeriod, and falls back to the free plan and the
 * payments feature flag while no state has loaded. The team capacity combo box and the billing
 * toggles change those two fields and then re-render labels and prices. Paid-plan clicks meet in
 * SelectPaidPlanAsync, which picks between CreateCheckoutUrlAsync, OpenBillingPortalAsync and
 * ChangeExistingSubscriptionAsync. Any URL obtained is opened through OpenUpgradeHandoff, which
 * reports a failure to open the browser instead of throwing.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // ---------------- plans ----------------

    private void RenderPlansState()
    {
        // With no plan state loaded yet, the user is treated as free, and sales count as live only
        // if the payments feature flag is on.
        var plan = _planState?.Plan ?? "free";
        var live = _planState?.SalesLive ?? FeatureFlags.Payments;

        if (PlansSubtitleText is not null)
        {
            // A null state shows the loading subtitle, and a sandbox state wins over the live and
            // non-live texts.
            PlansSubtitleText.Text = _planState is null
                ? VellaTor.Core.Localization.Loc.T("Plans_SubtitleLoading")
                : VellaTor.Core.Localization.Loc.T(_planState.IsSandbox
                    ? "Plans_SubtitleSandbox" : (live ? "Plans_SubtitleLive" : "Plans_Subtitle"));
        }

        if (PlansSandboxBadge is not null)
            PlansSandboxBadge.IsVisible = _planState?.IsSandbox ?? false;

        // One visibility value is computed once and applied to all four limit lines, and null
        // controls are skipped.
        var plansLimitLinesVisible = PlansLimitLinesVisible(_planState);
        foreach (var textBlock in new[]
        {
            PlansFreeShareLinksText,
            PlansFreeSendsText,
            PlansProShareLinksText,
            PlansProSendsText,
        })
        {
            if (textBlock is not null)
                textBlock.IsVisible = plansLimitLinesVisible;
        }

        if (ProPlanButton is not null)
        {
            // Without a loaded state, both "pro" and "founder_lifetime" count as already being on
            // Pro. Because plan falls back to "free" in that case, this is false until a state
            // arrives.
            var currentPro = _planState?.IsCurrentPlanTarget("pro")
                ?? (plan is "pro" or "founder_lifetime");
            var available = _planState?.HasPlan("pro") ?? live;
            var waitlistMode = OffersPaidPlanWaitlist(_planState, "pro");
            // Label precedence: "your plan" (never in sandbox), then the waitlist, then "choose
            // Pro" if the plan is offered, otherwise "not available".
            ProPlanButton.Content = currentPro
                    && _planState?.IsSandbox != true
                ? VellaTor.Core.Localization.Loc.T("Plans_YourPlan")
                : waitlistMode
                    ? VellaTor.Core.Localization.Loc.T("Main_JoinWaitlist")
                    : available
                        ? VellaTor.Core.Localization.Loc.T("Plans_ChoosePro")
                        : VellaTor.Core.Localization.Loc.T("Plans_NotAvailable");
            // A waitlist button stays clickable even when the plan cannot be selected. With a null
            // state, the fallback is the feature flag, since currentPro is false there.
            ProPlanButton.IsEnabled = waitlistMode || (_planState?.CanSelectPlan("pro") ?? (!currentPro && live));
        }

        // This must run before the option availability and the button text below, so that both
        // reflect the corrected team selection rather than a plan the state no longer offers.
        SelectFirstAvailableTeamPlan();
        SetTeamOptionAvailability(Team10Option, "team_10");
        SetTeamOptionAvailability(Team20Option, "team_20");
        SetTeamOptionAvailability(Team30Option, "team_30");
        if (TeamPlanButton is not null)
        {
            // With no state, the team button is always shown as unavailable and disabled, unlike
            // Pro, which falls back to the feature flag.
            var teamAvailable = _planState?.HasPlan(_selectedTeamPlan) ?? false;
            var waitlistMode = OffersPaidPlanWaitlist(_planState, _selectedTeamPlan);
            TeamPlanButton.Content = plan == _selectedTeamPlan
                    && _planState?.IsSandbox != true
                ? VellaTor.Core.Localization.Loc.T("Plans_YourPlan")
                : waitlistMode
                    ? VellaTor.Core.Localization.Loc.T("Main_JoinWaitlist")
                    : teamAvailable
                        ? VellaTor.Core.Localization.Loc.TF("Plans_ChooseTeamFmt",
                            _selectedTeamPlan[(_selectedTeamPlan.LastIndexOf('_') + 1)..])
                        : VellaTor.Core.Localization.Loc.T("Plans_NotAvailable");
            TeamPlanButton.IsEnabled = waitlistMode || (_planState?.CanSelectPlan(_selectedTeamPlan) ?? false);
        }

        if (FreePlanButton is not null)
        {
            // The free button only swaps its label here, and its enabled state is left untouched.
            FreePlanButton.Content = plan == "free"
                ? VellaTor.Core.Localization.Loc.T("Plans_YourPlan")
                : VellaTor.Core.Localization.Loc.T("Plans_FreeName");
        }

        RenderFounderRibbon();
        UpdateProPrice();
    }

    /// <summary>
    /// True only for a loaded, non-sandbox state whose sales are not live, and only when the plan
    /// is not the user's current target. A null state gives false, so the callers fall through to
    /// their normal checkout or sign-in path.
    /// </summary>
    internal static bool OffersPaidPlanWaitlist(PlanState? state, string plan)
        => state is { SalesLive: false, IsSandbox: false }
            && !state.IsCurrentPlanTarget(plan);

    /// <summary>
    /// All team sizes collapse into one requested plan, so "team_30" is sent as "team", while "pro"
    /// passes through unchanged.
    /// </summary>
    internal static string? BuildPlansWaitlistUrl(string plan, string? moment)
        => VellaTor.Core.Monetization.UpgradeLinks.BuildWaitlistUrl(
            plainLink: string.Empty,
            moment: moment,
            requestedPlan: plan.StartsWith("team", StringComparison.Ordinal) ? "team" : plan,
            utmContent: null);

    private void OpenPaidPlanWaitlist(string plan)
    {
        // Waitlist selections are tagged with waitlist=true and carry no billing period, which
        // keeps them apart from real checkout selections.
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = plan,
            ["waitlist"] = true,
        });
        OpenUpgradeHandoff(BuildPlansWaitlistUrl(plan, MomentForUrl())!);
    }

    /// <summary>The remaining founder seats, formatted for the current culture.</summary>
    internal static string FormatFounderRemaining(int remaining)
        => string.Format(CultureInfo.CurrentCulture,
            VellaTor.Core.Localization.Loc.T("Plans_FounderRemainingFmt"),
            remaining.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>
    /// The ribbon, the remaining-seat text and the founder button all follow
    /// CanCheckoutFounderLifetime. A null state hides the ribbon and disables the button.
    /// </summary>
    private void RenderFounderRibbon()
    {
        if (FounderRibbon is null) return;
        var state = _planState;
        var show = state?.CanCheckoutFounderLifetime == true;
        FounderRibbon.IsVisible = show;
        // The null-forgiving access is sound because show can only be true when state is non-null.
        if (show && FounderRemainingText is not null)
            FounderRemainingText.Text = FormatFounderRemaining(state!.FounderLifetimeRemaining);
        if (FounderPlanButton is not null)
        {
            FounderPlanButton.IsEnabled = show;
            FounderPlanButton.Content = FounderPlanButton.IsEnabled
                ? VellaTor.Core.Localization.Loc.T("Plans_ChooseLifetime")
                : VellaTor.Core.Localization.Loc.T("Plans_NotAvailable");
        }
    }

    /// <summary>
    /// Keeps the current selection when it is still offered or when no state has loaded. Otherwise
    /// it moves to the first offered size in the order 10, 20, 30, and leaves the selection
    /// unchanged if none is offered.
    /// </summary>
    private void SelectFirstAvailableTeamPlan()
    {
        if (_planState is null || _planState.HasPlan(_selectedTeamPlan)) return;
        var available = new[] { "team_10", "team_20", "team_30" }.FirstOrDefault(_planState.HasPlan);
        if (available is null) return;
        // The field is assigned before the combo index. If changing the index raises
        // TeamCapacitySelectionChanged and re-renders, the early return above then sees an
        // available plan.
        _selectedTeamPlan = available;
        // The index mapping assumes the combo items are ordered 10, 20, 30, and any other plan
        // falls back to index 0.
        if (TeamCapacitySelect is not null)
            TeamCapacitySelect.SelectedIndex = available switch
            {
                "team_20" => 1,
                "team_30" => 2,
                _ => 0,
            };
    }

    private void SetTeamOptionAvailability(ComboBoxItem? option, string plan)
    {
        if (option is null) return;
        // With no loaded state, every team option is disabled.
        option.IsEnabled = _planState?.HasPlan(plan) ?? false;
    }

    private void UpdateProPrice()
    {
        if (ProPriceText is null) return;
        // Any period other than "monthly" shows the yearly price.
        ProPriceText.Text = _plansBillingPeriod == "monthly"
                ? VellaTor.Core.Localization.Loc.T("Plans_ProPriceMonthly")
                : VellaTor.Core.Localization.Loc.T("Plans_ProPriceYearly");
        if (TeamPriceText is not null)
        {
            // Any selection other than team_20 or team_30 shows the 10-seat prices.
            var teamMonthly = _selectedTeamPlan switch
            {
                "team_20" => VellaTor.Core.Localization.Loc.T("Plans_TeamPrice20Monthly"),
                "team_30" => VellaTor.Core.Localization.Loc.T("Plans_TeamPrice30Monthly"),
                _ => VellaTor.Core.Localization.Loc.T("Plans_TeamPrice10Monthly"),
            };
            var teamYearly = _selectedTeamPlan switch
            {
                "team_20" => VellaTor.Core.Localization.Loc.T("Plans_TeamPrice20Yearly"),
                "team_30" => VellaTor.Core.Localization.Loc.T("Plans_TeamPrice30Yearly"),
                _ => VellaTor.Core.Localization.Loc.T("Plans_TeamPrice10Yearly"),
            };
            TeamPriceText.Text = _plansBillingPeriod == "monthly" ? teamMonthly : teamYearly;
        }
    }

    private void BillingMonthlyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only the field changes here, and SetBillingToggleSelection restyles both buttons and
        // refreshes the prices.
        _plansBillingPeriod = "monthly";
        SetBillingToggleSelection();
    }

    private void BillingYearlyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _plansBillingPeriod = "yearly";
        SetBillingToggleSelection();
    }

    private void SetBillingToggleSelection()
    {
        var isMonthly = _plansBillingPeriod == "monthly";
        ApplyToggleStyle(BillingMonthlyButton, isMonthly);
        ApplyToggleStyle(BillingYearlyButton, !isMonthly);
        UpdateProPrice();
    }

    private static void ApplyToggleStyle(Button? button, bool selected)
    {
        if (button is null) return;
        // Both style classes are removed before one is added, so exactly one of "primary" and
        // "ghost" is present. "sm" is added only if it is missing, which avoids duplicates on
        // repeated clicks.
        button.Classes.Remove("primary");
        button.Classes.Remove("ghost");
        button.Classes.Add(selected ? "primary" : "ghost");
        if (!button.Classes.Contains("sm"))
            button.Classes.Add("sm");
    }

    private async void ProPlanCtaClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The waitlist check comes first, so a non-live, non-sandbox state never reaches the
        // "payments unavailable" toast below.
        if (OffersPaidPlanWaitlist(_planState, "pro"))
        {
            OpenPaidPlanWaitlist("pro");
            return;
        }

        var live = _planState?.SalesLive ?? FeatureFlags.Payments;
        if (!live)
        {
            // Payments not live yet: no checkout page is opened.
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
                VellaTor.Core.Localization.Loc.T("Settings_BillingPortalUnavailable"));
            return;
        }
        if (live && !IsEmailBound)
        {
            // The overlay is hidden so that the sign-in dialog is not covered by it.
            PlansOverlay!.IsVisible = false;
            // Tier click without sign-in: go straight to email sign-in.
            OpenSignInDialog(startOffline: false);
            return;
        }
        // Analytics is captured only after the waitlist, live and sign-in checks pass, so it
        // counts real paid-plan attempts.
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = "pro",
            ["billing_period"] = _plansBillingPeriod,
        });
        await SelectPaidPlanAsync("pro");
    }

    private async Task<string?> CreateCheckoutUrlAsync(string plan)
    {
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var accountAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            apiBaseUrl,
            BuildSessionCandidateFolders());
        // An empty token ends the attempt with a session-expired toast, and callers get null and
        // return without a second message.
        if (string.IsNullOrWhiteSpace(accountAccessToken))
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
                VellaTor.Core.Localization.Loc.T("Main_SessionExpiredSignInAgain"));
            return null;
        }

        using var http = _auth.BuildBearerClient(accountAccessToken, TimeSpan.FromSeconds(15));
        // Founder lifetime is always one-time, and any other plan sends "monthly" or "annual"
        // based on the toggle.
        var period = plan == "founder_lifetime" ? "one_time"
            : _plansBillingPeriod == "monthly" ? "monthly" : "annual";
        // The intent key joins plan, period and moment, for example "pro|annual|" when the moment
        // is null.
        var intent = $"{plan}|{period}|{MomentForUrl() ?? string.Empty}";
        // Retrying the same intent after a failure reuses the idempotency key, while a changed
        // plan, period or moment gets a new 32-hex-digit key.
        if (!string.Equals(_billingCheckoutIntent, intent, StringComparison.Ordinal))
        {
            _billingCheckoutIntent = intent;
            _billingCheckoutIdempotencyKey = Guid.NewGuid().ToString("N");
        }

        // The checkout client gets the trimmed raw server URL, not the resolved API base URL used
        // for the token.
        var result = await new BillingCheckoutClient(rawServerUrl).CreateAsync(
            http,
            plan,
            period,
            MomentForUrl(),
            _billingCheckoutIdempotencyKey);
        // Only a Created outcome that carries a URI counts as success. Clearing the intent and key
        // then makes the next checkout request a new one.
        if (result is { Outcome: BillingCheckoutOutcome.Created, CheckoutUri: not null })
        {
            _billingCheckoutIntent = null;
            _billingCheckoutIdempotencyKey = null;
            return result.CheckoutUri.ToString();
        }

        // NotLive and every unlisted outcome share the billing-unavailable text, including Created
        // without a URI.
        var message = result.Outcome switch
        {
            BillingCheckoutOutcome.Unauthorized =>
                VellaTor.Core.Localization.Loc.T("Main_SessionExpiredSignInAgain"),
            BillingCheckoutOutcome.NotLive =>
                VellaTor.Core.Localization.Loc.T("Settings_BillingPortalUnavailable"),
            _ => VellaTor.Core.Localization.Loc.T("Settings_BillingPortalUnavailable"),
        };
        ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"), message);
        // The outcome name is sent both in the message and as a separate value, so failures can be
        // grouped by outcome.
        Telemetry.CaptureNotice(
            $"billing checkout could not be created (outcome={result.Outcome})",
            "billing",
            "billing-checkout-create-failed",
            result.Outcome.ToString());
        return null;
    }

    /// <summary>
    /// The waitlist and sign-in checks run in the same order as for Pro, but there is no separate
    /// toast for sales not being live.
    /// </summary>
    private async void TeamPlanCtaClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (OffersPaidPlanWaitlist(_planState, _selectedTeamPlan))
        {
            OpenPaidPlanWaitlist(_selectedTeamPlan);
            return;
        }
        if (!IsEmailBound)
        {
            PlansOverlay!.IsVisible = false;
            // Without a signed-in account, go straight to the email sign-in.
            OpenSignInDialog(startOffline: false);
            return;
        }
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = _selectedTeamPlan,
            ["billing_period"] = _plansBillingPeriod,
        });
        await SelectPaidPlanAsync(_selectedTeamPlan);
    }

    // Paid-plan decision, most specific first:
    //  - the plan state asks for a checkout -> a fresh checkout;
    //  - past_due / paused -> the billing portal;
    //  - a paying subscriber -> the in-app plan change;
    //  - otherwise -> a checkout.
    private async Task SelectPaidPlanAsync(string targetPlan)
    {
        if (_planState?.ShouldCreateCheckout == true)
        {
            // A null URL has already been toasted inside CreateCheckoutUrlAsync, so it returns
            // quietly.
            var checkoutUrl = await CreateCheckoutUrlAsync(targetPlan);
            if (checkoutUrl is null) return;
            OpenUpgradeHandoff(checkoutUrl);
            ShowHandoffPending();
            return;
        }

        var subscriptionStatus = _planState?.Subscription?.Status;
        // Reaching this branch implies a non-null state, because the status is read through it,
        // and that makes the null-forgiving operator below sound.
        if (subscriptionStatus is "past_due" or "paused")
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
                FormatPaidPlanStatus(_planState!));
            await OpenBillingPortalAsync();
            return;
        }

        var currentPlan = _planState?.Plan;
        // Founder lifetime is not in the plan list. A founder with no active or trialing status
        // therefore falls through to a new checkout, not a plan change.
        var isPaidSubscriber = currentPlan is "pro" or "team_10" or "team_20" or "team_30"
            || subscriptionStatus is "active" or "trialing";
        if (isPaidSubscriber)
        {
            await ChangeExistingSubscriptionAsync(targetPlan);
            return;
        }

        var url = await CreateCheckoutUrlAsync(targetPlan);
        if (url is null) return;
        OpenUpgradeHandoff(url);
        ShowHandoffPending();
    }

    /// <summary>
    /// In-app plan change for a paying subscriber: preview first, confirmation
    /// dialog, then apply.
    /// </summary>
    private async Task ChangeExistingSubscriptionAsync(string targetPlan)
    {
        // The flow is token, then preview, then confirmation dialog, then apply. Closing the
        // dialog without confirming ends the method with no request sent.
        var currentPlan = _planState?.Plan ?? "free";
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var accountAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            apiBaseUrl,
            BuildSessionCandidateFolders());
        if (string.IsNullOrWhiteSpace(accountAccessToken))
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
                VellaTor.Core.Localization.Loc.T("Main_SessionExpiredSignInAgain"));
            return;
        }

        // The longer 30-second timeout covers both the preview and the apply request on the same
        // client. The period here never becomes one_time.
        using var http = _auth.BuildBearerClient(accountAccessToken, TimeSpan.FromSeconds(30));
        var period = _plansBillingPeriod == "monthly" ? "monthly" : "annual";
        var client = new BillingPlanChangeClient(rawServerUrl);

        var preview = await client.PreviewAsync(http, targetPlan, period);
        // The preview reports success as Applied, and any other preview outcome stops before the
        // dialog with a failure toast.
        if (preview.Outcome != BillingPlanChangeOutcome.Applied)
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
                PlanChangeFailureMessage(preview.Outcome));
            return;
        }

        var message = FormatPlanChangeConfirmation(currentPlan, targetPlan, preview);
        var dialog = new BillingPlanChangeDialog(message);
        await dialog.ShowDialog(this);
        if (!dialog.Confirmed) return;

        var applied = await client.ApplyAsync(http, targetPlan, period);
        if (applied.Outcome == BillingPlanChangeOutcome.Applied)
        {
            // Show the pending state, refresh once after a short wait and
            // confirm only when the new plan is reported.
            if (PlansHandoffRow is not null) PlansHandoffRow.IsVisible = true;
            if (PlansHandoffText is not null)
                PlansHandoffText.Text = VellaTor.Core.Localization.Loc.T("Plans_ChangePending");
            // The status is refreshed once after two seconds. If the server has not yet reported
            // the new plan, the row keeps the pending text.
            await Task.Delay(TimeSpan.FromSeconds(2));
            await RefreshRelayUsageAsync();
            RenderPlansState();
            if (PlansHandoffText is not null && _planState?.Plan == targetPlan)
                PlansHandoffText.Text = VellaTor.Core.Localization.Loc.TF(
                    "Plans_UpgradedFmt", PlanDisplayName(targetPlan));
            return;
        }

        // A scheduled change shows its effective date as a local short date. A Scheduled outcome
        // without a date falls through to the failure toast.
        if (applied is { Outcome: BillingPlanChangeOutcome.Scheduled, EffectiveAt: { } effective })
        {
            if (PlansHandoffRow is not null) PlansHandoffRow.IsVisible = true;
            if (PlansHandoffText is not null)
                PlansHandoffText.Text = VellaTor.Core.Localization.Loc.TF(
                    "Plans_ChangeScheduledFmt",
                    effective.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
            return;
        }

        ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
            PlanChangeFailureMessage(applied.Outcome));
    }

    /// <summary>
    /// The confirmation body: the effective date for a deferred change,
    /// otherwise the immediate change from the current to the target plan.
    /// </summary>
    internal static string FormatPlanChangeConfirmation(
        string currentPlan,
        string targetPlan,
        BillingPlanChangePreviewResult preview)
    {
        // A deferred preview without an effective date uses the immediate wording.
        if (preview.Deferred && preview.EffectiveAt is { } effective)
        {
            return VellaTor.Core.Localization.Loc.TF(
                "Plans_ChangeConfirmDeferredBodyFmt",
                PlanDisplayName(currentPlan),
                PlanDisplayName(targetPlan),
                effective.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
        }
        return VellaTor.Core.Localization.Loc.TF(
            "Plans_ChangeConfirmImmediateBodyFmt",
            PlanDisplayName(currentPlan),
            PlanDisplayName(targetPlan));
    }

    /// <summary>
    /// Outcomes not listed here, including network or server failures, show the generic
    /// billing-unavailable text.
    /// </summary>
    private static string PlanChangeFailureMessage(BillingPlanChangeOutcome outcome)
        => outcome switch
        {
            BillingPlanChangeOutcome.Unauthorized =>
                VellaTor.Core.Localization.Loc.T("Main_SessionExpiredSignInAgain"),
            BillingPlanChangeOutcome.CapacityExceeded =>
                VellaTor.Core.Localization.Loc.T("Plans_ChangeCapacityExceeded"),
            BillingPlanChangeOutcome.NoActiveSubscription =>
                VellaTor.Core.Localization.Loc.T("Plans_ChangeNoSubscription"),
            BillingPlanChangeOutcome.Conflict =>
                VellaTor.Core.Localization.Loc.T("Plans_ChangeConflict"),
            _ => VellaTor.Core.Localization.Loc.T("Settings_BillingPortalUnavailable"),
        };

    private void TeamCapacitySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only items tagged with one of the three team plans change the selection, and other items
        // or a cleared selection are ignored.
        if (TeamCapacitySelect?.SelectedItem is ComboBoxItem { Tag: string tag }
            && tag is "team_10" or "team_20" or "team_30")
        {
            _selectedTeamPlan = tag;
            RenderPlansState();
        }
    }

    private async void FounderPlanCtaClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Founder lifetime skips the waitlist, live and sign-in checks used by the other plans and
        // goes straight to checkout. A missing token is reported by CreateCheckoutUrlAsync.
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = "founder_lifetime",
            ["billing_period"] = "one_time",
        });
        var url = await CreateCheckoutUrlAsync("founder_lifetime");
        if (url is null) return;
        OpenUpgradeHandoff(url);
        ShowHandoffPending();
    }

    /// <summary>The plans entry point as the URL moment; settings and the relay card open plain pricing.</summary>
    private string? MomentForUrl()
    {
        // Settings and the relay card give null, so their checkout intent key ends in an empty
        // moment and their waitlist link carries no moment.
        return _plansEntryPoint is "settings" or "relay_card" ? null : _plansEntryPoint;
    }

    private void ShowHandoffPending()
    {
        // Shown after the browser hand-off so the overlay signals that the purchase continues
        // outside the app.
        if (PlansHandoffRow is not null) PlansHandoffRow.IsVisible = true;
        if (PlansHandoffText is not null)
            PlansHandoffText.Text = VellaTor.Core.Localization.Loc.T("Plans_HandoffPending");
    }

    /// <summary>
    /// Opens the plans page in the browser; a failure to start it is logged, shown as a
    /// toast and reported, never thrown out of the click handler.
    /// </summary>
    private void OpenUpgradeHandoff(string url)
    {
        // The opener is passed in as a delegate, and here it is Process.Start. A null result means
        // the browser was launched.
        var failure = TryOpenUpgradeHandoff(url, startInfo => Process.Start(startInfo));
        if (failure is null) return;
        // The full exception message goes only to the user log, while telemetry receives just the
        // exception type name.
        AppendUserLog("Could not open the plans page: " + failure.Message);
        ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Settings"),
            VellaTor.Core.Localization.Loc.T("Upgrade_OpenPlansFailed"));
        Telemetry.CaptureNotice(
            $"Upgrade CTA could not open the browser: {failure.GetType().Name}.",
            "monetization", "monetization-upgrade-open-failed");
    }

    /// <summary>
    /// Starts the handoff through the supplied opener, returning the failure instead of
    /// throwing it.
    /// </summary>
    internal static Exception? TryOpenUpgradeHandoff(string url, Action<ProcessStartInfo> open)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of treating it
            // as an executable path.
            open(new ProcessStartInfo(url) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    private void OpenDeviceLimitPlans()
    {
        // The deduplication key ties the event to the device-limit sign-in moment, so repeated
        // clicks there are folded together.
        ProductAnalytics.CaptureDeduplicated(
            "upgrade_moment_clicked",
            "second_device:sign_in_device_limit",
            new Dictionary<string, object?> { ["moment"] = "second_device" },
            deduplicationInterval: null);
        OpenUpgradeHandoff(VellaTor.Core.Monetization.UpgradeLinks.BuildPricingUrl(
            plainLink: string.Empty,
            moment: "second_device",
            requestedPlan: null,
            utmContent: null)!);
    }

    private async void RefreshMyPlanClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await RefreshMyPlanAsync();
    }

    /// <summary>
    /// Founder lifetime shows as Pro, and any unknown plan id shows as Free.
    /// </summary>
    private static string PlanDisplayName(string plan) => plan switch
    {
        "pro" or "founder_lifetime" => VellaTor.Core.Localization.Loc.T("Plans_ProName"),
        "team_10" => VellaTor.Core.Localization.Loc.T("Plans_TeamName") + " 10",
        "team_20" => VellaTor.Core.Localization.Loc.T("Plans_TeamName") + " 20",
        "team_30" => VellaTor.Core.Localization.Loc.T("Plans_TeamName") + " 30",
        _ => VellaTor.Core.Localization.Loc.T("Plans_FreeName"),
    };

    /// <summary>
    /// Returns false, and does nothing, without a state, or when the state is below capacity and
    /// the server has not confirmed the limit. The invite overlay and membership picker are closed
    /// first so the prompt is not hidden behind them.
    /// </summary>
    private bool TryOpenCollaboratorCapacityUpgrade(bool serverConfirmed = false)
    {
        var state = _planState;
        if (state is null || (!serverConfirmed && !state.IsAtCollaboratorCapacity))
            return false;

        InviteEmailOverlay!.IsVisible = false;
        CloseMembershipPicker();
        MembershipPickerHost?.SetSubmitting(false);

        var prompt = ResolveCollaboratorCapacityPrompt(state);
        // With no larger plan to move to, the user is sent to the contacts roster with the plan
        // name and active collaborator count.
        if (prompt.Route == CollaboratorCapacityRoute.Roster)
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                VellaTor.Core.Localization.Loc.TF(prompt.MessageKey,
                    PlanDisplayName(state.Plan), state.Limits.ActiveCollaborators));
            Shell.NavigateTo(ContactsRoute);
            return true;
        }

        var nextPlan = prompt.NextPlan!;
        // Pre-selecting a team size makes the plans screen open on the suggested capacity.
        if (nextPlan.StartsWith("team_", StringComparison.Ordinal))
            _selectedTeamPlan = nextPlan;
        // These values are copied into locals, so the deferred message uses what was read now even
        // if _planState is replaced before it runs.
        var canCheckout = state.CanCheckout(nextPlan);
        var currentPlan = state.Plan;
        var collaborators = state.Limits.ActiveCollaborators;
        // The upgrade text takes the current plan, the collaborator count and the next plan, while
        // the non-checkout key is used without arguments.
        OpenPlansScreen("third_collaborator", () => canCheckout
            ? VellaTor.Core.Localization.Loc.TF(prompt.MessageKey, PlanDisplayName(currentPlan),
                collaborators, PlanDisplayName(nextPlan))
            : VellaTor.Core.Localization.Loc.T(prompt.MessageKey));
        return true;
    }

    internal static CollaboratorCapacityPrompt ResolveCollaboratorCapacityPrompt(PlanState state)
    {
        // A null next plan means no larger plan exists and selects the roster route. Otherwise the
        // plans route is chosen, and its message key depends on whether checkout is possible.
        var nextPlan = state.NextCollaboratorPlan;
        return nextPlan is null
            ? new CollaboratorCapacityPrompt(
                CollaboratorCapacityRoute.Roster,
                "Moment_CollaboratorCapMaxFmt",
                null)
            : new CollaboratorCapacityPrompt(
                CollaboratorCapacityRoute.Plans,
                state.CanCheckout(nextPlan)
                    ? "Moment_CollaboratorCapUpgradeFmt"
                    : "Moment_CollaboratorCap",
                nextPlan);
    }

    private bool IsFreePlan()
    {
        // An unloaded state counts as free.
        var plan = _planState?.Plan ?? "free";
        return plan == "free";
    }
}
