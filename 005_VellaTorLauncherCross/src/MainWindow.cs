/*
 * Obtains and adopts a sign-in session for the launcher, mainly through an anonymous account mint,
 * and holds the route and folder rules that decide when contacts and folder data are refreshed. A
 * mint runs at most once at a time: callers share one in-flight `AnonymousMintFlight` guarded by
 * `_mintAnonGate`, and joined callers read the outcome fields it fills in.
 * `EnsureBootstrapSessionAsync` runs the main sequence. It reuses a live session or takes a held
 * or new mint, adopts it through `AdoptSessionAsync`, and then awaits device identity validation
 * before reading the stored session back. Shared state such as `_deviceId`, `_heldFirstRunMint`
 * and `_startFreshAdoptMint` is changed along the way, so the order of these steps matters.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Crypto;
using CommunityToolkit.Mvvm.Messaging;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;
using SkiaSharp;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only when contacts are enabled and the route equals `ContactsRoute` exactly, with an
    /// ordinal, case-sensitive comparison; a null route gives false.
    /// </summary>
    internal static bool ShouldRefreshContactsAfterSignIn(bool contactsEnabled, string? currentRoute)
    {
        return contactsEnabled && string.Equals(currentRoute, ContactsRoute, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the same rule as the sign-in check, so a live poll refreshes contacts only while the
    /// contacts route is showing.
    /// </summary>
    internal static bool ShouldRefreshContactsOnLivePoll(bool contactsEnabled, string? currentRoute)
    {
        return contactsEnabled && string.Equals(currentRoute, ContactsRoute, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs one poll cycle in which membership refresh may depend on device refresh. The cycle
    /// completes only when both tasks finish, and a fault in either one surfaces from `WhenAll`.
    /// </summary>
    internal static async Task RunLiveAuthoritativeMembershipCycleAsync(
        Func<Task, Task> refreshAuthoritativeMembership,
        Func<Task> refreshDevices)
    {
        // The device refresh is started before the membership delegate is invoked, so the delegate
        // receives an already-running task that it can await or observe.
        Task deviceRefresh = refreshDevices();
        await Task.WhenAll(deviceRefresh, refreshAuthoritativeMembership(deviceRefresh));
    }

    /// <summary>
    /// The independent refreshes are fired synchronously first. The membership cycle's task is
    /// returned without being awaited, so the caller decides how to wait on it.
    /// </summary>
    internal static Task RunDeviceRefreshTickAsync(Action startIndependentRefreshes, Func<Task> runMembershipCycle)
    {
        startIndependentRefreshes();
        return runMembershipCycle();
    }

    /// <summary>
    /// `currentRoute` is ignored, so unlike the contacts-list checks the projection refreshes on
    /// every poll while contacts are enabled.
    /// </summary>
    internal static bool ShouldRefreshContactProjectionOnLivePoll(bool contactsEnabled, string? currentRoute)
    {
        return contactsEnabled;
    }

    /// <summary>
    /// Returns the first non-blank id among requested, current and active, trimmed. For example, ("
    /// ", " f2 ", "f3") yields "f2". When all three are null or whitespace, the result is null.
    /// </summary>
    internal static string? ResolveContactsFolderContext(string? requestedFolderId, string? currentFolderId, string? activeFolderId)
    {
        if (!string.IsNullOrWhiteSpace(requestedFolderId))
        {
            return requestedFolderId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(currentFolderId))
        {
            return currentFolderId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(activeFolderId))
        {
            return activeFolderId.Trim();
        }

        return null;
    }

    /// <summary>
    /// Unreachable-server failures (`HttpRequestException`, `TaskCanceledException`,
    /// `TimeoutException`) go out as notices keyed by step and exception type. For example, step
    /// "load" with an `HttpRequestException` gives
    /// "folder-profile-load-unreachable-HttpRequestException". Any other exception is captured as
    /// an error.
    /// </summary>
    private static void ReportFolderProfileTransportFailure(string step, string message, Exception ex)
    {
        if (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            Telemetry.CaptureNotice($"{message} ({ex.GetType().Name})", "folder-profile", $"folder-profile-{step}-unreachable-{ex.GetType().Name}");
        }
        else
        {
            Telemetry.CaptureError(message, ex);
        }
    }

    /// <summary>
    /// Fills the sign-in view from current state. The device id is resolved from the active
    /// folder's agent file, then the default folder's, then the in-memory id. When resolution
    /// yields nothing, a new 32-digit hex GUID is generated. This method changes `_deviceId` and
    /// records it in the prior-id history.
    /// </summary>
    private void SyncSignInViewProps(EmailSignInView view)
    {
        view.ServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        string? resolvedDeviceId = AuthTokenService.ResolveSignInDeviceId(
            AuthTokenService.TryReadAgentDeviceId(_auth.ActiveFolderPath),
            AuthTokenService.TryReadAgentDeviceId(DefaultFolderUnlessPreviousAccounts()),
            _deviceId);
        _deviceId = string.IsNullOrEmpty(resolvedDeviceId) ? Guid.NewGuid().ToString("N") : resolvedDeviceId;
        view.DeviceId = _deviceId;
        view.DeviceName = EnsureLocalDeviceName();
        view.PlatformName = LauncherHelpers.GetPlatformToken();
        view.PublicKey = GetDevicePublicKey();
        view.PriorOwnerBearerProvider = ResolvePriorOwnerBearerForVerifyAsync;
        view.KeyProofFactory = OwnDeviceKeyProofFactory();
        // Lambdas like this one run when the view calls them, not now. While a usable account
        // session exists no switch id is offered (null); otherwise each call produces a fresh id.
        view.AccountSwitchDeviceIdProvider = () => _auth.HasUsableAccountSession() ? null : Guid.NewGuid().ToString("N");
        // The id is remembered before the history provider is attached, so later reads of the
        // history include the id just resolved.
        PriorDeviceIdHistory.Remember(PriorDeviceIdHistory.DefaultPath, _deviceId);
        view.AccountSwitchPriorDeviceIdsProvider = () => PriorDeviceIdHistory.Read(PriorDeviceIdHistory.DefaultPath);
        view.RebindableEmptyFolderIdsProvider = () => LocallyEmptyFolderIds(_folders, IsLocallyEmptyFolderDirectory);
    }

    /// <summary>
    /// Creates the folder key store lazily on first use. A proof key pair is returned only when the
    /// device already has one; otherwise the factory yields null, so no key pair is created here.
    /// </summary>
    private DeviceKeyProofClient.ProofFactory OwnDeviceKeyProofFactory()
    {
        return DeviceKeyProofClient.FromKeyPair(() =>
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            return _folderKeyStore.HasDeviceKeyPair() ? _folderKeyStore.GetOrCreateDeviceKeyPair() : null;
        });
    }

    /// <summary>
    /// Returns a bearer token proving this device's prior owner, or null. A held first-run mint
    /// wins when no account session is stored and its device, relay and unexpired token all match.
    /// Otherwise the stored account session must match the relay and device, and it is refreshed if
    /// its token has expired.
    /// </summary>
    private async Task<string?> ResolvePriorOwnerBearerForVerifyAsync(string serverUrl, string deviceId)
    {
        string relay = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/'));

        // In the held tuple, `Item1` is the minted outcome and `Item2` is the device id it was
        // minted for.
        if (_heldFirstRunMint is { } held
            && _auth.ReadAccountSession() is null
            && string.Equals(held.Item2, deviceId, StringComparison.Ordinal)
            && string.Equals(held.Item1.ServerUrl, relay, StringComparison.OrdinalIgnoreCase)
            && held.Item1.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            return held.Item1.AccessToken;
        }

        // A relay other than the one the auth service currently targets cannot have a matching
        // prior session.
        if (!string.Equals(relay, _auth.ServerUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        AgentAuthSessionFile? previous = _auth.ReadAccountSession();
        if (!AuthTokenService.PriorOwnerSessionMatches(previous, relay, deviceId, null))
        {
            return null;
        }

        AgentAuthSessionFile? session = previous!.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
            ? previous
            : await _auth.TryRefreshAccountSessionForProofAsync(relay);

        // Rechecks after the awaited refresh. The token must still be unexpired and non-blank, the
        // owner must be unchanged from `previous`, and the auth service must still target this
        // relay.
        if (session is null
            || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || string.IsNullOrWhiteSpace(session.AccessToken)
            || !AuthTokenService.PriorOwnerSessionMatches(session, relay, deviceId, previous.OwnerUserId)
            || !string.Equals(relay, _auth.ServerUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Rereads the stored session, so a token that was replaced while the refresh was awaited
        // is not returned.
        AgentAuthSessionFile? current = _auth.ReadAccountSession();
        return current is not null
            && string.Equals(current.AccessToken, session.AccessToken, StringComparison.Ordinal)
            && AuthTokenService.PriorOwnerSessionMatches(current, relay, deviceId, previous.OwnerUserId)
            ? session.AccessToken
            : null;
    }

    /// <summary>
    /// Resolves the device id the same way as `SyncSignInViewProps` and also updates `_deviceId`.
    /// It packs the result into the device info sent with an auth request but does not write the
    /// prior-id history.
    /// </summary>
    private EmailVerifyDeviceInfo ResolveDeviceInfoForAuth()
    {
        string? resolvedDeviceId = AuthTokenService.ResolveSignInDeviceId(
            AuthTokenService.TryReadAgentDeviceId(_auth.ActiveFolderPath),
            AuthTokenService.TryReadAgentDeviceId(DefaultFolderUnlessPreviousAccounts()),
            _deviceId);
        _deviceId = string.IsNullOrEmpty(resolvedDeviceId) ? Guid.NewGuid().ToString("N") : resolvedDeviceId;
        return new EmailVerifyDeviceInfo(
            _deviceId,
            EnsureLocalDeviceName(),
            LauncherHelpers.GetPlatformToken(),
            GetDevicePublicKey(),
            LocallyEmptyFolderIds(_folders, IsLocallyEmptyFolderDirectory));
    }

    /// <summary>
    /// Convenience entry that discards the flight; the recovery path in `JoinOrStartAnonymousMint`
    /// re-enters here.
    /// </summary>
    private Task<EmailVerifyOutcome?> MintAnonymousAsync(string rawServerUrl, bool newAccountChosen = false, bool deviceIdKnownRefused = false, EmailVerifyDeviceInfo? pinnedDevice = null)
    {
        return JoinOrStartAnonymousMint(rawServerUrl, newAccountChosen, deviceIdKnownRefused, pinnedDevice, out _);
    }

    /// <summary>
    /// Single-flight gate: while a mint is still running, callers join it instead of starting
    /// another. A joining caller who chose a new account gets a follow-up that reads
    /// `_lastAnonymousMintOutcome`. When that outcome is `ExistingDevice`, the follow-up mints
    /// again with `deviceIdKnownRefused` set.
    /// </summary>
    private Task<EmailVerifyOutcome?> JoinOrStartAnonymousMint(string rawServerUrl, bool newAccountChosen, bool deviceIdKnownRefused, EmailVerifyDeviceInfo? pinnedDevice, out AnonymousMintFlight flight)
    {
        lock (_mintAnonGate)
        {
            AnonymousMintFlight? current = _mintAnonFlight;
            // A completed task is not joined, so a finished flight is replaced by a new one.
            if (current?.Task is { IsCompleted: false } running)
            {
                current.Joined = true;
                flight = current;
                return newAccountChosen
                    ? AnonymousMintRecovery.AfterJoinedMintAsync(
                        running,
                        () => _lastAnonymousMintOutcome == EmailAuthOutcome.ExistingDevice,
                        () => MintAnonymousAsync(rawServerUrl, true, true, null))
                    : running;
            }

            // The flight is published and its task assigned inside the lock, so no other caller
            // can see a flight whose task is still unset.
            flight = new AnonymousMintFlight();
            _mintAnonFlight = flight;
            flight.Task = MintAnonymousCoreAsync(rawServerUrl, newAccountChosen, deviceIdKnownRefused, pinnedDevice, flight);
            return flight.Task;
        }
    }

    /// <summary>
    /// Trims whitespace and trailing slashes from the server URL. Blank or non-absolute input falls
    /// back to `DefaultServerUrl`.
    /// </summary>
    private async Task<EmailVerifyOutcome?> MintAnonymousCoreAsync(string rawServerUrl, bool newAccountChosen, bool deviceIdKnownRefused, EmailVerifyDeviceInfo? pinnedDevice, AnonymousMintFlight flight)
    {
        string serverUrl = rawServerUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            serverUrl = DefaultServerUrl;
        }

        EmailVerifyDeviceInfo device = pinnedDevice ?? ResolveDeviceInfoForAuth();
        var authClient = new EmailAuthClient(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl), null);

        // The recovery helper is given the mint call, the device info, a factory for fresh device
        // ids and the refused flag. It returns the outcome, the minted value and whether a new
        // identity was used.
        AnonymousMintResult mint = await AnonymousMintRecovery.MintAsync(
            async mintDevice =>
            {
                (EmailAuthOutcome, EmailVerifyOutcome?) result = (EmailAuthOutcome.ServerBusy, null);
                // Retries only on `ServerBusy`, with up to three attempts of 20 s each. The waits
                // between attempts are 800 ms and then 1600 ms, and there is no wait after the
                // third attempt.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    result = await authClient.AnonymousAsync(mintDevice, TimeSpan.FromSeconds(20), CancellationToken.None);
                    if (result.Item1 != EmailAuthOutcome.ServerBusy)
                    {
                        break;
                    }

                    if (attempt < 3)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(800 * attempt));
                    }
                }

                return result;
            },
            device,
            newAccountChosen,
            () => Guid.NewGuid().ToString("N"),
            deviceIdKnownRefused);

        (EmailAuthOutcome outcome, EmailVerifyOutcome? minted, bool newIdentity) = mint;
        // These fields outlive the flight; the joined-caller recovery check reads the outcome.
        _lastAnonymousMintOutcome = outcome;
        _lastAnonymousMintNewIdentity = newIdentity;
        if (outcome == EmailAuthOutcome.Success)
        {
            NoteAnonymousAccountMinted(minted);
        }

        // Copies the outcome and the client's last failure details onto the flight, so callers
        // holding it can explain a failure.
        flight.Outcome = outcome;
        flight.HttpStatus = authClient.LastFailureStatus;
        flight.RetryAfter = authClient.LastRetryAfter;
        flight.ErrorCode = authClient.LastErrorCode;

        if (outcome != EmailAuthOutcome.Success || minted is null)
        {
            // Pinned-device attempts log only a warning and return null, with no telemetry.
            if (pinnedDevice is not null)
            {
                DiagLog.Warn("ONBOARD", $"anon-mint attempt failed outcome={outcome}");
                return null;
            }

            // Rate limiting and a busy server are reported as notices with distinct keys; every
            // other failure outcome is logged as a failure.
            if (outcome is EmailAuthOutcome.TooManyAttempts or EmailAuthOutcome.ServerBusy)
            {
                bool serverBusy = outcome == EmailAuthOutcome.ServerBusy;
                DiagLog.Write($"[ONBOARD] anon-mint result=FAIL reason=outcome={outcome}");
                Telemetry.CaptureNotice(
                    serverBusy
                        ? "anonymous account mint failed: server busy (503) after retries"
                        : "anonymous account mint was rate limited (429); the user is asked to wait and retry",
                    "auth",
                    serverBusy ? "anon-mint-server-busy" : "anon-mint-rate-limited");
            }
            else
            {
                DiagLog.Fail("ONBOARD", "anon-mint", $"outcome={outcome}", null);
            }

            return null;
        }

        return minted;
    }

    /// <summary>
    /// Throws `ArgumentNullException` for a null `auth` or `value` and returns whatever the session
    /// write reports.
    /// </summary>
    internal static bool PersistVerifiedProfileSession(AuthTokenService auth, EmailVerifyOutcome value, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(value);
        return auth.WriteAgentAuthSession(
            value.AccessToken,
            value.AccessTokenExpiresAtUtc,
            value.RefreshToken,
            value.RefreshTokenExpiresAtUtc,
            null,
            deviceId,
            value.UserId,
            true,
            true,
            value.ServerUrl);
    }

    /// <summary>
    /// Adopts a minted or verified session in a fixed order. First clipboard keys are pinned to the
    /// outgoing owner and the local stores are switched. Then identity, settings and the persisted
    /// session are committed and folders are seeded, and finally the store switch is completed.
    /// Returns false at any failing gate, and the `using` disposes the switch scope on every path.
    /// </summary>
    private async Task<bool> AdoptSessionAsync(EmailVerifyOutcome value)
    {
        if (!PinLegacyClipboardKeysToOutgoingOwner(value.UserId))
        {
            return false;
        }

        // The outgoing owner is the verified user when known, otherwise the stored account
        // session's owner.
        string? outgoingUserId = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
        using AccountStoreSwitchScope? storeSwitch = await SwitchAccountLocalStoresAsync(outgoingUserId, value.UserId, null);
        if (storeSwitch is null)
        {
            return false;
        }

        _verifiedUserId = value.UserId;
        // A placeholder device id in the outcome is replaced by the local `_deviceId`, and only a
        // real id overwrites it.
        NoteSignInCommitted(value.UserId, AuthTokenService.IsPlaceholderDeviceId(value.DeviceId) ? _deviceId : value.DeviceId);
        PreviousAccountFolderIds();
        _signedOutDeliberately = false;
        _settingsView.SetToken(value.AccessToken);
        if (!AuthTokenService.IsPlaceholderDeviceId(value.DeviceId))
        {
            _deviceId = value.DeviceId;
        }

        PriorDeviceIdHistory.Remember(PriorDeviceIdHistory.DefaultPath, _deviceId);
        GrantFreshAccountKeyCustodyIfMinted(value.UserId);
        ProductAnalytics.Configure(_deviceId, _verifiedUserId, _planState?.Plan);
        PersistVerifiedProfileSession(_auth, value, _deviceId);
        SaveSettings();
        MarkAccountSessionRecovered();
        SeedFoldersWithSession(value.AccessToken, value.AccessTokenExpiresAtUtc, value.RefreshToken, value.RefreshTokenExpiresAtUtc, _deviceId, value.ServerUrl);
        // Clipboard repair, retry cancellation, the banner, funnel events and user logs run only
        // after the store switch completes.
        if (!storeSwitch.Complete())
        {
            return false;
        }

        _clipboardSync.NotifySessionRepaired();
        CancelFirstRunMintRetry("a gate adopted a session");
        UpdateEmailReminderBanner();
        Funnel.Event("anon_session_minted", null);
        DiagLog.Ok("ONBOARD", "minted anonymous session user=" + value.UserId);
        AppendUserLog(Loc.T("Log_SignedInThisDeviceAnon"));
        NoticeClipboardOffForNewAccount();
        return true;
    }

    /// <summary>
    /// Ensures a usable session for the relay. A pending start-fresh mint is consumed exactly once
    /// by clearing the field. `admissionCurrent` is rechecked after each await, and a false result
    /// holds any unadopted mint or returns null.
    /// </summary>
    private async Task<AgentAuthSessionFile?> EnsureBootstrapSessionAsync(string rawServerUrl, bool newAccountChosen = false, Func<bool>? admissionCurrent = null, bool forceRefresh = false)
    {
        EmailVerifyOutcome? preMinted = _startFreshAdoptMint;
        _startFreshAdoptMint = null;
        string requestedRelay = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        if (admissionCurrent?.Invoke() == false)
        {
            return HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "admission");
        }

        DiagLog.Step("AUTH", "EnsureBootstrapSessionAsync: enter");
        AgentAuthSessionFile? existing = await GetOrRefreshAnyFolderAuthSessionAsync(rawServerUrl);
        if (admissionCurrent?.Invoke() == false)
        {
            return HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "admission");
        }

        // A forced refresh never settles for the live session already held: the fresh mint is
        // adopted instead.
        if (!forceRefresh && existing is not null && !string.IsNullOrWhiteSpace(existing.AccessToken) && _auth.SessionAllowsRelay(existing, requestedRelay))
        {
            DiagLog.Ok("AUTH", "EnsureBootstrapSessionAsync: reused an existing live session");
            // When the reused session belongs to another account, the pre-minted outcome is held
            // rather than dropped.
            if (!SameAccountId(existing.OwnerUserId, preMinted?.UserId))
            {
                HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "live-session");
            }

            return existing;
        }

        // No anonymous remint happens while local folders remain configured; the expired-session
        // banner is shown instead.
        if (_folders.Count > 0)
        {
            DiagLog.Warn("AUTH", $"refused anonymous remint while {_folders.Count} local folder(s) remain configured; reauthentication or account-link recovery is required");
            AppendUserLog(Loc.T("Main_SessionExpiredBanner"));
            SetSessionExpiredBannerVisible(true);
            return HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "folders-remain");
        }

        AnonymousMintFlight? flight = null;
        // Sources in priority order: the start-fresh mint, then a held first-run mint for this
        // relay, then a joined or newly started flight.
        EmailVerifyOutcome? minted = preMinted ?? TakeHeldFirstRunMint(requestedRelay);
        if (minted is null)
        {
            minted = await JoinOrStartAnonymousMint(rawServerUrl, newAccountChosen, false, null, out flight);
        }

        try
        {
            if (minted is null)
            {
                DiagLog.Warn("AUTH", "EnsureBootstrapSessionAsync: MintAnonymousAsync returned null");
                return null;
            }

            // A false admission result short-circuits, so adoption is not attempted.
            bool notAdopted = admissionCurrent?.Invoke() == false || !await AdoptSessionAsync(minted);
            if (notAdopted)
            {
                // An unadopted mint is kept for later only while no sign-in exists.
                if (!IsSignedIn)
                {
                    HoldFirstRunMint(minted, _deviceId, "a gate did not adopt it");
                }

                return null;
            }
        }
        finally
        {
            // Signals the flight as settled whether or not adoption succeeded. `TrySetResult`
            // tolerates a repeat when several callers joined the same flight.
            flight?.Settled.TrySetResult();
        }

        if (admissionCurrent?.Invoke() == false)
        {
            return null;
        }

        DiagLog.Step("AUTH", "EnsureBootstrapSessionAsync: session adopted, validating device identity");
        // Kept in a field so other code can await the same validation. Here it races a 20 s delay.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        Task completed = await Task.WhenAny(_deviceIdentityReadyTask, Task.Delay(TimeSpan.FromSeconds(20)));
        if (admissionCurrent?.Invoke() == false)
        {
            return null;
        }

        // On timeout the validation task keeps running, but this call reports the identity as
        // blocked and returns null.
        if (completed != _deviceIdentityReadyTask)
        {
            DiagLog.Fail("AUTH", "EnsureBootstrapSessionAsync", "device identity validation timed out after 20s", null);
            Telemetry.CaptureNotice(
                "EnsureUniqueLocalDeviceIdentityAsync did not complete within 20s after an anonymous mint — the bootstrap session flow would otherwise have hung indefinitely with no error.",
                "auth",
                "device-identity-validation-timeout");
            ReportDeviceIdentityBlocked();
            return null;
        }

        bool identityReady = await _deviceIdentityReadyTask;
        if (admissionCurrent?.Invoke() == false)
        {
            return null;
        }

        if (!identityReady)
        {
            ReportDeviceIdentityBlocked();
            return null;
        }

        DiagLog.Ok("AUTH", "EnsureBootstrapSessionAsync: device identity validated");
        // Prefers the agent session over the account session. The session is discarded unless its
        // relay (case-insensitive), owner and device all match the adopted mint.
        AgentAuthSessionFile? session = _auth.ReadAgentAuthSession() ?? _auth.ReadAccountSession();
        if (session is not null
            && (!string.Equals(session.ServerUrl, requestedRelay, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(session.OwnerUserId, minted.UserId, StringComparison.Ordinal)
                || !string.Equals(session.DeviceId, _deviceId, StringComparison.Ordinal)))
        {
            session = null;
        }

        if (session is null)
        {
            DiagLog.Warn("AUTH", "EnsureBootstrapSessionAsync: device identity validated but no session (folder-scoped or account-level) could be read back");
        }
        else
        {
            DiagLog.Ok("AUTH", "EnsureBootstrapSessionAsync: session ready");
        }

        return session;
    }

    /// <summary>
    /// Only the call that switched setup on switches it off, and not when the flow was handed to
    /// sign-in.
    /// </summary>
    private async Task BootstrapFirstRunAnonymouslyAsync()
    {
        bool ownsSetupState = !_firstRunSetupActive;
        bool handedToSignIn = false;
        if (ownsSetupState)
        {
            SetFirstRunSetupActive(true);
        }

        try
        {
            handedToSignIn = await BootstrapFirstRunAnonymouslyCoreAsync();
        }
        finally
        {
            if (ownsSetupState && !handedToSignIn)
            {
                SetFirstRunSetupActive(false);
            }
        }
    }
}
