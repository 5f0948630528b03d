/*
 * Drives the relay panels of the main window: the quota tile, the list of existing share links,
 * the invite overlay and the share-link overlay. Async work first captures generation counters or
 * a transfer context, re-checks them after each await and drops results once the account, the
 * overlay or a newer request has moved on. Account-authenticated calls resolve a fresh access
 * token from the folders found by BuildSessionCandidateFolders, and fall back to a folder-scoped
 * client when no token exists. UI changes are made on the UI thread, either directly from event
 * handlers or through RunOnUiThread. Server-verified identity changes are also written back to the
 * saved profile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Sync;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads /me/quota for the signed-in account and renders it in the relay usage tile. Each
    /// failure path gives its own tile: no token gives a "sign in" tile with unknown limit state; a
    /// non-success status, a missing body or a thrown exception gives the unavailable tile. Each
    /// path returns early.
    /// </summary>
    private async Task RefreshRelayUsageAsync()
    {
        // Two counters are captured: one for the account and one for this refresh. A result
        // applies only while both still match, so a sign-out or a newer refresh makes this run
        // drop its result.
        var generation = _accountGeneration.Capture();
        var requestGeneration = _relayUsageRefreshGeneration.Begin();
        DiagLog.Step("QUOTA", "refresh start");

        // Read UI element state on the UI thread, before the async continuation.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // An empty or non-absolute URL skips the refresh quietly and leaves the tile as it was.
        if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            DiagLog.Warn("QUOTA", "refresh skipped: server URL not set/invalid");
            return;
        }
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);

        // Checked after every await, because any of them may finish after the account has changed
        // or a newer refresh has begun.
        bool IsCurrent() =>
            _accountGeneration.IsCurrent(generation) && _relayUsageRefreshGeneration.IsCurrent(requestGeneration);

        // Returns false without touching the UI when stale, so the caller can log that the result
        // was dropped.
        bool RunIfCurrent(Action apply)
        {
            if (!IsCurrent())
                return false;
            RunOnUiThread(apply);
            return true;
        }

        try
        {
            // /me/quota is account-authenticated, so read the signed-in account's access token.
            var accountAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                serverUrl,
                BuildSessionCandidateFolders());
            // A blank token is treated as a re-authentication case rather than an outage, so the
            // tile says sign-in is needed and leaves server reachability unknown (null).
            if (string.IsNullOrWhiteSpace(accountAccessToken))
            {
                DiagLog.Warn("QUOTA", "refresh skipped: no account access token could be resolved");
                // A stale/expired access token is a normal "re-authenticate to refresh the quota"
                // condition, not a server outage.
                RunIfCurrent(() => UpdateRelayUsageTile(
                    text: VellaTor.Core.Localization.Loc.T("Main_RelayUsageNeedsSync"),
                    progress: 0,
                    percent: VellaTor.Core.Localization.Loc.T("Main_RelayUsagePercentPending"),
                    growthNote: VellaTor.Core.Localization.Loc.T("Main_RelayUsageGrowthNote_Unverified"),
                    warning: false,
                    serverReachable: null,
                    limitState: RelayLimitState.Unknown,
                    actions: ResolveUsageActions(hard: false),
                    actionsFootnote: GetPremiumBillingPortalUrl() != null
                        ? BillingUsageActionPolicy.PlanAndBillingHaveMovedHere
                        : BillingUsageActionPolicy.PlanHasMovedHere,
                    detail: VellaTor.Core.Localization.Loc.T("Main_RelayUsageDetail_SignInNeeded")));
                return;
            }
            if (!IsCurrent())
            {
                DiagLog.Step("QUOTA", "discarded: account changed while resolving the access token");
                return;
            }

            // The client is disposed at the end of the try block, and requests time out after 15
            // seconds; a timeout lands in the catch below as an unavailable tile.
            using var http = _auth.BuildBearerClient(accountAccessToken, TimeSpan.FromSeconds(15));
            http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
            ClientVersionInfo.Stamp(http);

            var resp = await http.GetAsync(serverUrl + "/me/quota");
            // A second check is needed here because the GET itself can take up to the full
            // timeout.
            if (!IsCurrent())
            {
                DiagLog.Step("QUOTA", "discarded: account or newer quota request while GET /me/quota was in flight");
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                RunIfCurrent(() => ShowQuotaUnavailableTile(resp.StatusCode));
                return;
            }

            // Property names are matched case-insensitively, so any casing of the DTO's fields is
            // accepted.
            var dto = await resp.Content.ReadFromJsonAsync<MeQuotaDto>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (dto is null)
            {
                DiagLog.Warn("QUOTA", "refresh failed: /me/quota returned no body");
                // A 200 response with a null JSON body is reported as status OK with missingBody
                // set, which keeps it apart from an HTTP error.
                RunIfCurrent(() => ShowQuotaUnavailableTile(HttpStatusCode.OK, missingBody: true));
                return;
            }

            // Checked once more because reading the body is a further await.
            if (!RunIfCurrent(() => ApplyRelayUsageDto(dto)))
            {
                DiagLog.Step("QUOTA", "discarded: account or newer quota request before applying /me/quota");
            }
        }
        catch (Exception ex)
        {
            // Any exception, including the timeout or a JSON parse error, is shown only if this
            // refresh is still current.
            RunIfCurrent(() => ShowQuotaUnavailableTile(problem: ex));
        }
    }

    /// <summary>
    /// A profile fetch returned a server-verified account id or e-mail that differs from the one the
    /// local folder and selective-sync state is scoped by; adopt it so that state follows the session owner.
    /// </summary>
    private void ApplyAuthoritativeAccountIdentity(
        string authoritativeUserId,
        string authoritativeAccountEmail,
        bool accountIdentityIncluded)
    {
        // Decide returns null when there is nothing to adopt, so the method returns with no state
        // changed.
        var decision = AccountIdentityReconciliation.Decide(
            _verifiedUserId,
            _accountEmail,
            authoritativeUserId,
            authoritativeAccountEmail,
            accountIdentityIncluded);
        if (decision is null)
            return;

        // The persisted profile must be updated too, otherwise the next startup re-adopts the old uid.
        var existingProfile = _auth.ReadAccountSession();
        var profileChanged = false;
        // Compares the stored owner id (trimmed, ordinal) with the decided id. On a mismatch, a
        // corrected copy of the profile is built with the record's with-expression and handed over
        // together with the old profile.
        if (existingProfile is not null &&
            !string.Equals(existingProfile.OwnerUserId?.Trim(), decision.UserId, StringComparison.Ordinal))
        {
            var corrected = existingProfile with { OwnerUserId = decision.UserId };
            ApplyServerVerifiedIdentity(existingProfile, corrected, decision.UserId);
            profileChanged = true;
        }
        else
        {
            // Reached when the stored profile already names this owner or no profile exists. The
            // in-memory id is then set directly, and local store ownership is moved from the
            // stored owner id, which may be null.
            _verifiedUserId = decision.UserId;
            PreviousAccountFolderIds();
            AdoptAuthoritativeAccountLocalStoreOwner(decision.UserId, existingProfile?.OwnerUserId);
        }

        // The e-mail is overwritten every time, even when neither flag below triggers a save.
        _accountEmail = decision.AccountEmail;

        // Settings, account status and the e-mail banner are refreshed only when the decision
        // reported a change or the saved profile was rewritten.
        if (!decision.Changed && !profileChanged)
            return;

        SaveSettings();
        RefreshAccountStatus();
        UpdateEmailReminderBanner();
    }

    /// <summary>
    /// The overlay opens at once, then the quota refresh and the link listing run one after
    /// another. The catch keeps a failure in either from escaping this async void handler and turns
    /// it into a user log line.
    /// </summary>
    private async void ManageRelayClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            ManageRelayOverlay.IsVisible = true;
            ShowManageRelayMoment();
            await RefreshRelayUsageAsync();
            await PopulateManageRelayLinksAsync();
        }
        catch (Exception ex)
        {
            AppendUserLog("Could not open relay management: " + ex.Message);
        }
    }

    private void CloseManageRelayOverlayClicked(object? sender, RoutedEventArgs e)
    {
        ManageRelayOverlay.IsVisible = false;
    }

    private void SyncManageRelayLinkChrome()
    {
        // The empty-state text and the footnote are always shown one at a time, chosen by whether
        // any rows exist.
        var hasLinks = _manageRelayLinks.Count > 0;
        ManageRelayEmptyText.IsVisible = !hasLinks;
        ManageRelayFootnote.IsVisible = hasLinks;
    }

    /// <summary>
    /// Each of the three early exits below clears the list and shows the empty text. The first two
    /// add a sign-in footnote; a null list response adds an "unavailable" footnote instead.
    /// </summary>
    private async Task PopulateManageRelayLinksAsync()
    {
        if (!EnsureCloudSessionReady("share existing cloud links"))
        {
            _manageRelayLinks.Clear();
            ManageRelayEmptyText.Text = VellaTor.Core.Localization.Loc.T("Main_ManageRelayEmpty");
            ManageRelayFootnote.Text = VellaTor.Core.Localization.Loc.T("Main_SignInToManageLinks");
            SyncManageRelayLinkChrome();
            UpdateManageRelayOverflow();
            return;
        }
        if (!TryPrepareAccountAccess(out var serverUrl, out _, out _))
        {
            _manageRelayLinks.Clear();
            ManageRelayEmptyText.Text = VellaTor.Core.Localization.Loc.T("Main_ManageRelayEmpty");
            ManageRelayFootnote.Text = VellaTor.Core.Localization.Loc.T("Main_SignInToManageLinks");
            SyncManageRelayLinkChrome();
            UpdateManageRelayOverflow();
            return;
        }

        var response = await _shareLinkCoordinator.ListAsync(serverUrl, CancellationToken.None);
        if (response is null)
        {
            _manageRelayLinks.Clear();
            ManageRelayEmptyText.Text = VellaTor.Core.Localization.Loc.T("Main_ManageRelayEmpty");
            ManageRelayFootnote.Text = VellaTor.Core.Localization.Loc.T("Main_ManageLinks_UnavailableFootnote");
            SyncManageRelayLinkChrome();
            UpdateManageRelayOverflow();
            return;
        }

        _manageRelayLinks.Clear();
        // Only the first MaxVisibleManageRelayLinks summaries become rows.
        // UpdateManageRelayOverflow runs after the rows are built, and the chrome is synced after
        // the texts are set.
        foreach (var s in response.Links.Take(MaxVisibleManageRelayLinks))
            _manageRelayLinks.Add(BuildManageRelayLinkRow(
                s,
                DateTimeOffset.UtcNow,
                _shareLinkLocalStore.Find,
                CanReadRelaySecretsFromDisk));
        UpdateManageRelayOverflow();

        ManageRelayEmptyText.Text = VellaTor.Core.Localization.Loc.T("Main_ManageRelayEmpty");
        ManageRelayFootnote.Text = VellaTor.Core.Localization.Loc.T("Main_ManageRelayFootnote");
        SyncManageRelayLinkChrome();
    }

    /// <summary>
    /// Builds a Manage links row, preferring the locally stored original file name.
    /// </summary>
    internal static ShareLinkItemViewModel BuildManageRelayLinkRow(
        ShareLinkSummary s,
        DateTimeOffset now,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<bool> canReadSecrets)
    {
        // The file name is chosen in order: the locally stored original name, then the server's
        // summary name. If both are blank, or the result is exactly "encrypted-file", a localized
        // "unnamed" label holding the creation time is used.
        var localContent = ResolveShareLinkLocalContent(s, readLocal, canReadSecrets);
        var fileName = localContent?.OriginalFileName;
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = s.OriginalFileName;

        if (string.IsNullOrWhiteSpace(fileName) ||
            string.Equals(fileName, "encrypted-file", StringComparison.Ordinal))
        {
            fileName = VellaTor.Core.Localization.Loc.TF(
                "Main_ManageRelayLinkUnnamed",
                s.CreatedAtUtc.ToLocalTime().ToString("G"));
        }

        return new ShareLinkItemViewModel
        {
            Id = s.Id,
            FileName = fileName,
            MetaText = LauncherHelpers.FormatBytes(s.SizeBytes) + " · " +
                       VellaTor.Core.Localization.Loc.TF(
                           "Main_ShareLinkExpires",
                           LauncherHelpers.FormatDuration(s.ExpiresAtUtc - now)),
            SizeBytes = s.SizeBytes,
        };
    }

    private async void ManageRelayRevokeClicked(object? sender, RoutedEventArgs e)
    {
        // The share id travels in the button's Tag; a click from a non-Button or a Tag that is not
        // a string does nothing.
        if (sender is not Button { Tag: string shareId }) return;
        await RevokeRelayLinkByIdAsync(shareId);
    }

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyRelayReflow(e.NewSize.Width);
    }

    private void ApplyRelayReflow(double width)
    {
    }

    private async void PairDeviceClicked(object? sender, RoutedEventArgs e)
    {
        await OpenAddDeviceOverlayAsync();
    }

    private void InviteDeviceClicked(object? sender, RoutedEventArgs e)
    {
        OpenInviteOverlayForFolder(null);
    }

    /// <summary>Optional folder pre-select when opening invite (per-folder share flow).</summary>
    private void OpenInviteOverlayForFolder(string? folderId, bool addContactFraming = false) =>
        OpenInviteOverlayForFolderWithRole(folderId, addContactFraming, null);

    /// <summary>
    /// Each call bumps the invite scenario counter, so an InviteCreateClicked still running from an
    /// earlier open drops its result. Any role other than Reader or Editor, including null, becomes
    /// Reader.
    /// </summary>
    private void OpenInviteOverlayForFolderWithRole(string? folderId, bool addContactFraming, FolderRole? role)
    {
        _inviteScenarioGeneration++;
        // A blank folder id means no fixed folder; the user then picks one from the folder choice
        // list.
        _inviteFolderIdOverride = string.IsNullOrWhiteSpace(folderId) ? null : folderId.Trim();
        _inviteAddContactFraming = addContactFraming;
        _inviteRoleOverride = role is FolderRole.Reader or FolderRole.Editor ? role : FolderRole.Reader;
        CloseMembershipPicker();
        CloseFolderAccessDrawer();
        // Bumps the add-device counter and closes that overlay if it is showing, before the invite
        // overlay is shown.
        _addDeviceOpenGeneration++;
        if (AddDeviceOverlay.IsVisible)
            CloseAddDeviceOverlay();

        var inviteForFolder = _inviteFolderIdOverride is not null;
        // The title and subtitle prefer the add-contact framing, then the folder framing, then the
        // device framing. The button text and footnote only choose between add-contact and the
        // default.
        InviteEmailTitleText.Text = VellaTor.Core.Localization.Loc.T(
            addContactFraming
                ? "Main_InviteAddContactTitle"
                : inviteForFolder
                    ? "Main_InviteSomeoneTitle"
                    : "Main_InviteDeviceTitle");
        InviteEmailSubtitleText.Text = VellaTor.Core.Localization.Loc.T(
            addContactFraming
                ? "Main_InviteAddContactSubtitle"
                : inviteForFolder
                    ? "Main_InviteSomeoneSubtitle"
                    : "Main_InviteDeviceSubtitle");
        InviteCreateButton.Content = VellaTor.Core.Localization.Loc.T(addContactFraming
            ? "Main_InviteAddContactCta"
            : "Main_CreateLink");
        InviteEmailFootnoteText.Text = VellaTor.Core.Localization.Loc.T(
            addContactFraming ? "Main_InviteAddContactFootnote" : "Main_InviteEmailFootnote");

        // Context line: which folder this invite will open.
        var folderLabel = inviteForFolder ? ResolveFolderDisplayLabel(_inviteFolderIdOverride) : null;
        InviteFolderContextText.Text = string.IsNullOrWhiteSpace(folderLabel)
            ? string.Empty
            : VellaTor.Core.Localization.Loc.TF("Main_InviteFolderContext", folderLabel);
        InviteFolderContextText.IsVisible = !string.IsNullOrWhiteSpace(folderLabel);

        // With a fixed folder, the picker is hidden and Create is enabled without filling the
        // list. Otherwise Create stays disabled when the picker finds no folders.
        var hasTargetFolders = inviteForFolder || PopulateInviteFolderChoice();
        InviteFolderChoicePanel.IsVisible = !inviteForFolder;
        InviteEmailTextBox.Text = string.Empty;
        InviteEmailStatusText.Text = string.Empty;
        InviteEmailStatusText.IsVisible = false;
        InviteCreateButton.IsEnabled = hasTargetFolders;
        InviteEmailOverlay.IsVisible = true;
    }

    /// <summary>
    /// Fills the invite folder picker with the folders this account can grant access to, falling
    /// back to the synced folders when there are none.
    /// </summary>
    private bool PopulateInviteFolderChoice()
    {
        // Folders this account can grant access to come first. Only when there are none are the
        // synced folders with a non-blank id used instead.
        var candidates = _contactStore.Current.Folders
            .Where(f => f.CanGrantAccess)
            .Select(f => (f.FolderId, f.DisplayName, f.LocalPath))
            .ToList();
        if (candidates.Count == 0)
        {
            candidates = _folderViewModels
                .Where(f => !string.IsNullOrWhiteSpace(f.FolderId))
                .Select(f => (f.FolderId, f.DisplayName, f.LocalPath))
                .ToList();
        }
        var labeled = LabelInviteFolderChoices(candidates);

        // The flag makes InviteFolderChoiceChanged ignore the selection events raised while
        // ItemsSource and SelectedIndex are set here. The finally clears it even if binding
        // throws.
        _invitePopulatingFolderChoice = true;
        try
        {
            InviteFolderChoiceCombo.ItemsSource = labeled;
            if (labeled.Count == 0)
            {
                InviteFolderChoiceCombo.SelectedIndex = -1;
                _inviteFolderIdOverride = null;
            }
            else
            {
                // The folder already in view first; otherwise the top of the list.
                var active = GetActiveFolder();
                // The active folder is matched by ordinal folder id; if there is no match, or no
                // active folder, the first entry is selected.
                var idx = labeled.FindIndex(c => string.Equals(c.FolderId, active?.FolderId, StringComparison.Ordinal));
                InviteFolderChoiceCombo.SelectedIndex = idx >= 0 ? idx : 0;
                // Reads back the index just set, so the override always matches the visible
                // selection.
                _inviteFolderIdOverride = labeled[InviteFolderChoiceCombo.SelectedIndex].FolderId;
            }
        }
        finally
        {
            _invitePopulatingFolderChoice = false;
        }

        InviteFolderChoiceCombo.IsVisible = labeled.Count > 0;
        InviteFolderChoiceEmptyText.Text = VellaTor.Core.Localization.Loc.T("Main_InviteNoShareableFolders");
        InviteFolderChoiceEmptyText.IsVisible = labeled.Count == 0;
        // The return value tells the caller whether Create may be enabled.
        return labeled.Count > 0;
    }

    /// <summary>
    /// Labels each folder by its display name; folders that share a name are told apart by a
    /// trimmed local-path tail (or the folder id). <c>FolderId</c> stays the unique key either way.
    /// </summary>
    private static List<InviteFolderChoice> LabelInviteFolderChoices(
        IReadOnlyList<(string FolderId, string DisplayName, string LocalPath)> folders)
    {
        // Names are grouped with a current-culture, case-insensitive compare. So "Photos" and
        // "photos" both count as duplicates and both get a suffix, while a unique name keeps its
        // plain label.
        var duplicated = folders
            .GroupBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return folders
            .Select(f => duplicated.Contains(f.DisplayName)
                ? new InviteFolderChoice(
                    f.FolderId,
                    f.DisplayName + "  —  " +
                    (string.IsNullOrWhiteSpace(f.LocalPath) ? f.FolderId : ShortenPathTail(f.LocalPath)))
                : new InviteFolderChoice(f.FolderId, f.DisplayName))
            .ToList();
    }

    private static string ShortenPathTail(string localPath)
    {
        // Both separator characters are split on and empty segments are dropped. For example,
        // "/home/ana/docs/Work" gives [home, ana, docs, Work] and returns "docs/Work".
        var parts = localPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Where(p => p.Length > 0)
            .ToArray();
        // A path with two segments or fewer is returned unchanged; longer ones are joined with '/'
        // on every platform.
        return parts.Length <= 2 ? localPath : string.Join('/', parts.Skip(parts.Length - 2));
    }

    private void InviteFolderChoiceChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skipped while PopulateInviteFolderChoice is filling the list, since that method sets the
        // override itself.
        if (_invitePopulatingFolderChoice)
            return;
        if (InviteFolderChoiceCombo.SelectedItem is InviteFolderChoice choice)
        {
            _inviteFolderIdOverride = choice.FolderId;
            InviteCreateButton.IsEnabled = true;
        }
    }

    private void CloseInviteEmailOverlayClicked(object? sender, RoutedEventArgs e)
    {
        // Bumping the counter on close makes a pending create discard its result instead of
        // opening the dialog.
        _inviteScenarioGeneration++;
        InviteEmailOverlay.IsVisible = false;
    }

    /// <summary>
    /// The invite overlay's Create: an invite to the chosen folder with the chosen role (and the
    /// optional recipient address) through InviteService, its folder key sealed for the link, and
    /// the link shown in the invite dialog. A newer open or close of the overlay drops the result.
    /// </summary>
    private async void InviteCreateClicked(object? sender, RoutedEventArgs e)
    {
        // The folder comes from the fixed folder or from the picker's current choice; with neither
        // set, nothing happens.
        var folderId = _inviteFolderIdOverride;
        if (string.IsNullOrWhiteSpace(folderId)) return;
        void ShowStatus(string text)
        {
            InviteEmailStatusText.Text = text;
            InviteEmailStatusText.IsVisible = true;
        }
        // A blank box is allowed and means no recipient. Text that does not validate stops the
        // create with an error.
        if (!TryNormalizeOptionalEmail(InviteEmailTextBox.Text, out var email))
        {
            ShowStatus(VellaTor.Core.Localization.Loc.T("SignIn_Status_InvalidEmail"));
            return;
        }
        // Inviting the account's own address is refused; the compare is done on normalized forms.
        if (IsOwnAccountEmail(email, _accountEmail))
        {
            ShowStatus(VellaTor.Core.Localization.Loc.T("Main_InviteRecipientIsSelf"));
            return;
        }
        var generation = _inviteScenarioGeneration;
        var context = CaptureTransferContext();
        // The result is used only while the overlay has not been reopened or closed, the window is
        // not closing and the transfer context is unchanged. Each await below is followed by this
        // check.
        bool Current() => generation == _inviteScenarioGeneration && !_isClosing && IsCurrentTransferContext(context);
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // Disabled while the request runs so a second click cannot start another invite. The
        // finally re-enables it on every path, including stale returns.
        InviteCreateButton.IsEnabled = false;
        try
        {
            var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiBaseUrl, BuildSessionCandidateFolders());
            if (!Current()) return;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                ShowStatus(VellaTor.Core.Localization.Loc.T("Main_DeviceNotSignedIn"));
                return;
            }
            var inviteService = new InviteService(apiBaseUrl, string.Empty, AppendLog);
            var role = _inviteRoleOverride ?? FolderRole.Reader;
            var created = await inviteService.CreateInviteAsync(
                folderId, _deviceId, EnsureLocalDeviceName(), 60 * 24 * 7,
                accessToken: accessToken,
                folderRole: ContactFolderVocabulary.ToShareableWireRole(role),
                email: email);
            if (!Current()) return;
            if (!created.IsSuccess || created.Value is null)
            {
                // An auth rejection asks the user to sign in; any other failure shows a generic
                // retry message.
                ShowStatus(created.FailureReason == InviteFailureReason.AuthRejected
                    ? VellaTor.Core.Localization.Loc.T("Main_DeviceNotSignedIn")
                    : VellaTor.Core.Localization.Loc.T("Main_LinkFailedTryAgain"));
                return;
            }
            // The folder key travels sealed with the invite; its secret rides in the link's fragment.
            var wrapSecret = await TryUploadInviteEnvelopeAsync(inviteService, folderId, created.Value, accessToken);
            if (!Current()) return;
            var joinUrl = AppendWrapSecretToJoinUrl(created.Value.JoinUrl, wrapSecret ?? string.Empty);
            InviteEmailOverlay.IsVisible = false;
            AppendUserLog($"Created an invite link to folder '{ResolveFolderUserFacingName(folderId)}'.");
            var dialog = new InviteDialog();
            dialog.SetGrantedRole(role);
            // The QR code and the shown link both come from the same join URL, which includes the
            // wrap secret.
            dialog.SetInviteData(QrCodeGenerator.GenerateQrCode(joinUrl), joinUrl, created.Value.ExpiresAtUtc,
                created.Value.InviteId, apiBaseUrl, null, created.Value.ShortCode, accessToken);
            // E-mail delivery status is shown only when a recipient address was given.
            if (email is not null)
                dialog.SetEmailStatus(email, created.Value.EmailSent, created.Value.EmailPending);
            dialog.LinkCopySucceeded += () => ShowToast(
                VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Link"), VellaTor.Core.Localization.Loc.T("Invite_Copied"));
            await dialog.ShowDialog(this);
        }
        finally
        {
            InviteCreateButton.IsEnabled = true;
        }
    }

    private void InviteEmailTextChanged(object? sender, TextChangedEventArgs e)
    {
        var trimmed = (InviteEmailTextBox.Text ?? string.Empty).Trim();
        // The status is cleared only once the text is blank or valid; while it stays invalid, the
        // earlier error remains visible.
        if (!TryNormalizeOptionalEmail(trimmed, out _)) return;
        InviteEmailStatusText.Text = string.Empty;
        InviteEmailStatusText.IsVisible = false;
    }

    /// <summary>
    /// Two addresses are the same account when they normalize equally.
    /// </summary>
    internal static bool IsOwnAccountEmail(string? recipientEmail, string? accountEmail)
    {
        var recipient = EmailAuthValidation.NormalizeEmail(recipientEmail);
        var account = EmailAuthValidation.NormalizeEmail(accountEmail);
        // False when either side normalizes to null, so an unknown account e-mail never counts as
        // a self-invite.
        return recipient is not null && account is not null &&
               string.Equals(recipient, account, StringComparison.Ordinal);
    }

    // Whitespace normalizes to "no address"; anything non-whitespace must be a valid
    // address, or the create/invite action is refused before it reaches the server.
    internal static bool TryNormalizeOptionalEmail(string? value, out string? email)
    {
        email = EmailAuthValidation.NormalizeEmail(value);
        if (email is null || EmailAuthValidation.IsValidEmail(email))
            return true;
        email = null;
        return false;
    }

    private void CancelShareLinkOverlayClicked(object? sender, RoutedEventArgs e)
    {
        // An upload still running is cancelled first. Then the normal close path runs, which also
        // starts a link refresh without awaiting it.
        if (_uploadInProgress)
            _shareLinkCoordinator.CancelUpload();
        CloseShareLinkOverlayClicked(sender, e);
    }

    private void CloseShareLinkOverlayClicked(object? sender, RoutedEventArgs e)
    {
        ShareLinkOverlay.IsVisible = false;
        _ = RefreshShareLinksAsync();
    }

    internal void ApplyShareLinkCreatedUi(ShareLinkResponse link, string serverUrl, string emailFeedback)
    {
        _shareLinkId = link.Id;
        // The share URL is the server URL without a trailing slash, then "/s/", the token and the
        // E2E fragment, in that order.
        var shareUrl = serverUrl.TrimEnd('/') + "/s/" + link.Token + link.E2eFragment;
        ShareLinkUrlTextBox.Text = shareUrl;
        ShareLinkResultPanel.IsVisible = true;
        // Any e-mail feedback text is appended directly after the localized "valid until" line.
        ShareLinkStatusText.Text = VellaTor.Core.Localization.Loc.TF(
                                       "Main_LinkCreatedValidUntil",
                                       LauncherHelpers.FormatLocalDateTime(link.ExpiresAtUtc)) +
                                   emailFeedback;
        ShareLinkStatusText.IsVisible = true;
        SetShareLinkStage(true);
    }

    internal void ApplyShareLinkRevokedUi()
    {
        // Hides the link, its events and the revoke button, and leaves only the "revoked" status
        // line.
        ShareLinkResultPanel.IsVisible = false;
        ShareLinkEventsPanel.IsVisible = false;
        ShareLinkRevokeButton.IsVisible = false;
        ShareLinkStatusText.Text = VellaTor.Core.Localization.Loc.T("Main_LinkRevoked");
        ShareLinkStatusText.IsVisible = true;
    }

    /// <summary>
    /// created switches the footer from Cancel/Create to Revoke/Done and re-enables Revoke.
    /// showResult false only hides the status line; true leaves its visibility unchanged.
    /// </summary>
    private void SetShareLinkStage(bool created = false, bool showResult = true)
    {
        // showResult false keeps the result line (status and link) hidden while the stage resets.
        if (!showResult)
        {
            ShareLinkStatusText.IsVisible = false;
        }
        ShareLinkCancelButton.IsVisible = !created;
        ShareLinkCreateButton.IsVisible = !created;
        ShareLinkRevokeButton.IsVisible = created;
        if (created)
            ShareLinkRevokeButton.IsEnabled = true;
        ShareLinkDoneButton.IsVisible = created;
    }

    private void ShareLinkDoneClicked(object? sender, RoutedEventArgs e)
    {
        ShareLinkOverlay.IsVisible = false;
    }

    /// <summary>
    /// Folders searched for a saved session: the active folder, every synced folder, the default
    /// folders and each incoming share folder.
    /// </summary>
    private IReadOnlyList<string> BuildSessionCandidateFolders()
    {
        // Only the folders' non-blank local paths are passed on; the active path comes from the
        // auth service.
        var folderPaths = _folders.Select(f => f.LocalPath).Where(static p => !string.IsNullOrWhiteSpace(p)).ToArray();
        return BuildSessionCandidateFolders(folderPaths, _auth.ActiveFolderPath);
    }

    /// <summary>
    /// The order is: the active folder, each synced folder, the default folder, the default
    /// received folder, then each subdirectory of "incoming" under the default folder. Duplicates
    /// are not removed, so the active folder can appear twice.
    /// </summary>
    private static IReadOnlyList<string> BuildSessionCandidateFolders(IEnumerable<string> folderPaths, string? active)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(active))
            candidates.Add(active);
        foreach (var path in folderPaths)
        {
            if (!string.IsNullOrWhiteSpace(path))
                candidates.Add(path);
        }
        candidates.Add(LauncherHelpers.GetDefaultFolder());
        candidates.Add(LauncherHelpers.GetDefaultReceivedFolder());
        // A failure while listing incoming folders is logged, and the list is returned without
        // them rather than failing the caller.
        try
        {
            var incoming = Path.Combine(LauncherHelpers.GetDefaultFolder(), "incoming");
            if (Directory.Exists(incoming))
                candidates.AddRange(Directory.GetDirectories(incoming));
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHARELINK", "scan-incoming", "could not enumerate incoming folders", ex);
        }
        return candidates;
    }

    /// <summary>
    /// Returns a new <see cref="HttpClient"/> carrying a Bearer access token, or — with no account
    /// token — the folder-scoped fallback client.
    /// </summary>
    private HttpClient BuildAccountBearerClient(string? accessToken, TimeSpan timeout)
        => BuildAccountBearerClient(accessToken, timeout,
                                    RelayEndpointResolver.ResolveApiBaseUrl(_serverUrlSnapshot));

    private static string NormalizeServerUrlSnapshot(string? text) =>
        (text ?? string.Empty).Trim().TrimEnd('/');

    private HttpClient BuildAccountBearerClient(string? accessToken, TimeSpan timeout, string requestUrl)
    {
        // Folder-scoped fallback only when there is no account access token to send.
        if (string.IsNullOrWhiteSpace(accessToken))
            return _auth.BuildFolderScopedClient(requestUrl, timeout);

        var http = CreateRelayClient(accessToken, timeout);
        http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
        return http;
    }

    private void PromptSignInForShareLink(string message)
    {
        ShareLinkStatusText.Text = message;
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = true;
        // Create is enabled again so the user can retry after signing in, and the session-expired
        // banner is shown.
        SetSessionExpiredBannerVisible(true);
    }

    private void ShareLinkConfirmCreateClicked(object? sender, RoutedEventArgs e)
    {
        // The chosen file path is stored in the Create button's Tag. A missing file, an invalid
        // server URL or an invalid recipient address each stops here with its own status message.
        var filePath = ShareLinkCreateButton.Tag as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            ShareLinkStatusText.Text = VellaTor.Core.Localization.Loc.T("Main_FileNotFoundChooseAgain");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShareLinkStatusText.Text = VellaTor.Core.Localization.Loc.T("Main_ServerUrlInvalid");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        if (!ShareLinkCoordinator.TryNormalizeOptionalEmail((ShareLinkRecipientEmailTextBox.Text ?? string.Empty).Trim(), out var recipientEmail))
        {
            ShareLinkStatusText.Text = VellaTor.Core.Localization.Loc.T("SignIn_Status_InvalidEmail");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        var expiresInHours = GetSelectedShareLinkExpiryHours();
        var shareRequest = _shareUploadRequest;
        // When the pending request came from the send flow for this same file, it is reused with
        // the new recipient and expiry. Otherwise a fresh single-file upload starts. In both cases
        // the task runs without being awaited.
        if (shareRequest is { FromSend: true } && shareRequest.FilePath == filePath)
        {
            _ = StartInlineShareLinkUploadAsync(shareRequest with
            {
                RecipientEmail = recipientEmail,
                ExpiryHours = expiresInHours,
            });
            return;
        }

        _ = StartShareLinkUploadAsync(serverUrl, filePath, recipientEmail, expiresInHours);
    }

    private int GetSelectedShareLinkExpiryHours()
    {
        // The item's Tag must parse as an integer and be one of ShareLinkExpiryHourOptions. For
        // example, a Tag of "24" gives 24 only if 24 is listed; anything else gives
        // ShareLinkDefaultExpiryHours.
        if (ShareLinkExpiryComboBox.SelectedItem is ComboBoxItem { Tag: var tag } &&
            int.TryParse(tag?.ToString(), out var hours) &&
            ShareLinkExpiryHourOptions.Contains(hours))
        {
            return hours;
        }

        return ShareLinkDefaultExpiryHours;
    }

    private async Task StartShareLinkUploadAsync(
        string serverUrl,
        string filePath,
        string? recipientEmail,
        int expiresInHours)
    {
        // The file is checked again here, so this method also refuses a path that no longer
        // exists.
        if (!File.Exists(filePath))
        {
            ShareLinkStatusText.Text = VellaTor.Core.Localization.Loc.T("Main_FileNotFoundChooseAgain");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        // Sent as a non-folder, non-send request, and the pending share overlay is kept open on
        // success.
        await StartSharedEncryptedUploadAsync(
            new ShareUploadRequest(
                filePath,
                VellaTor.Core.Localization.Loc.T("Main_FileReadyShare"),
                VellaTor.Core.Localization.Loc.T("Main_FileReadyShareHint"),
                IsFolder: false)
            {
                FromSend = false,
                RecipientEmail = recipientEmail,
                ExpiryHours = expiresInHours,
            },
            serverUrl,
            closePendingShareOverlayOnSuccess: false);
    }
}
