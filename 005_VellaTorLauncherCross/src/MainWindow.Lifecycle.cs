/*
 * Checks the signed-in device against the relay's account identity and decides whether sync may
 * run. ReadAuthoritativeIdentityAsync fetches /me/quota with the bearer token and classifies any
 * failure as account gone, outage, retryable or permanent. The IdentityValidation helpers turn
 * those outcomes into a blocked reason, banners and telemetry, and a transient outcome starts a
 * background revalidation loop tied to the account generation. SetDeviceIdentityBlockedReason is
 * the single UI-thread writer of the blocked state and of the user-log notices derived from it.
 * The file also rewrites profile sessions after the relay confirms the identity, and wires the
 * encryption-recovery banners.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

using JsonSerializer = System.Text.Json.JsonSerializer;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The pending device id is reused only when it was minted for the same account generation;
    /// otherwise a fresh GUID in "N" format (32 hex digits, no dashes) is returned with Reusable
    /// false. For example, pending (7, "abc") with generation 7 gives (true, "abc"), and with
    /// generation 8 gives a new id.
    /// </summary>
    internal static (bool Reusable, string DeviceId) NextRegistrationDeviceId(
        (long Generation, string DeviceId)? pending, long generation)
    {
        return pending is var (pendingGeneration, pendingDeviceId) && pendingGeneration == generation
            ? (true, pendingDeviceId)
            : (false, Guid.NewGuid().ToString("N"));
    }

    internal static (long Generation, string DeviceId)? PendingRegistrationAfterRefusal(
        (long Generation, string DeviceId)? pending,
        bool reusingPendingId,
        HttpStatusCode status,
        string? refusal)
    {
        // A device_id_mismatch refusal of a reused id drops the pending registration, so the next
        // attempt mints a new id; any other refusal, or a refusal of a freshly minted id, keeps
        // the pending entry.
        return reusingPendingId && IsDeviceIdMismatchRefusal(status, refusal) ? null : pending;
    }

    internal static bool IsDeviceIdMismatchRefusal(HttpStatusCode status, string? body)
    {
        // Both conditions must hold: a 403 status and an ordinal substring match on the code
        // including its JSON quotes. A null body, or a 403 without that token, is not a mismatch.
        return status == HttpStatusCode.Forbidden &&
               body?.Contains("\"device_id_mismatch\"", StringComparison.Ordinal) == true;
    }

    internal static IdentityReadFailure ClassifyIdentityReadStatus(HttpStatusCode status, string? body)
    {
        // A missing account must win over the generic 4xx permanent route.
        if (IdentityRevalidationLoop.IsAccountGone(status, body)) return IdentityReadFailure.AccountGone;
        // Outage is checked before transient, and anything that is neither gone, an outage nor
        // transient is treated as permanent.
        if (IdentityRevalidationLoop.IsOutage(status)) return IdentityReadFailure.Outage;
        return IdentityRevalidationLoop.IsTransient(status)
            ? IdentityReadFailure.Retryable
            : IdentityReadFailure.Permanent;
    }

    /// <summary>
    /// Uses the same precedence as the status path, minus the account-gone check, because an
    /// exception carries no relay body.
    /// </summary>
    internal static IdentityReadFailure ClassifyIdentityReadException(Exception ex)
    {
        if (IdentityRevalidationLoop.IsOutage(ex)) return IdentityReadFailure.Outage;
        return IdentityRevalidationLoop.IsTransient(ex)
            ? IdentityReadFailure.Retryable
            : IdentityReadFailure.Permanent;
    }

    /// <summary>
    /// Returns either an identity with Failure None or a null identity with a failure reason; it
    /// never throws, because every exception is logged by type name only and then classified.
    /// </summary>
    private async Task<(AuthoritativeAccountIdentity? Identity, IdentityReadFailure Failure)> ReadAuthoritativeIdentityAsync(
        string serverUrl,
        string accessToken)
    {
        try
        {
            using var http = ClientVersionInfo.CreateGuardedClient();
            // Each call builds its own client with a 15-second timeout, so a hung relay ends in an
            // exception that ClassifyIdentityReadException handles.
            http.Timeout = TimeSpan.FromSeconds(15);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await http.GetAsync(serverUrl + "/me/quota");
            if (!response.IsSuccessStatusCode)
            {
                // Only a 404 response has its body read and passed on; every other status is
                // classified from the code alone.
                string? refusal = response.StatusCode == HttpStatusCode.NotFound
                    ? await ReadRefusalBodyAsync(response)
                    : null;
                return (null, ClassifyIdentityReadStatus(response.StatusCode, refusal));
            }
            using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            // A successful reply without userId cannot identify the account, so it counts as
            // permanent rather than retryable.
            if (!doc.RootElement.TryGetProperty("userId", out var userIdElement))
                return (null, IdentityReadFailure.Permanent);
            string? accountEmail = doc.RootElement.TryGetProperty("accountEmail", out var emailElement)
                && emailElement.ValueKind == JsonValueKind.String ? emailElement.GetString() : null;
            // The flag is true only when the value is the JSON literal true; a missing, string or
            // numeric value yields false.
            var identityIncluded = doc.RootElement.TryGetProperty("accountIdentityIncluded", out var includedElement)
                && includedElement.ValueKind is JsonValueKind.True or JsonValueKind.False
                && includedElement.GetBoolean();
            // userId and email are trimmed. A userId that is neither a string nor null makes
            // GetString throw, which the catch then classifies.
            return (
                new AuthoritativeAccountIdentity(
                    userIdElement.GetString()?.Trim(),
                    accountEmail?.Trim(),
                    identityIncluded),
                IdentityReadFailure.None);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("AUTH", "server identity validation failed: " + ex.GetType().Name);
            return (null, ClassifyIdentityReadException(ex));
        }
    }

    private static void NoteIdentityFailure(bool transient) => IdentityAttempt.Note(transient);

    private bool IdentityValidationAccountGone()
    {
        // The relay distinguishes "stale session" (auth_required) from "no such
        // account". The latter is not healed by any refresh and must stop sync
        // outright instead of leaving a silent Syncing indicator.
        Telemetry.CaptureNotice(
            "Device identity validation: the relay answered user_not_found for a signed-in " +
            "session. Sync stays stopped until a new sign-in.",
            "launcher-auth", "device-identity-user-not-found");
        // Shares the permanent sign-in path, with a cause specific to the missing account.
        return IdentityValidationNeedsSignIn("the relay no longer knows this account (user_not_found)");
    }

    /// <summary>
    /// Records a non-transient failure, sets a non-transient block and shows the session-expired
    /// banner. It returns false so callers can return its result directly as the validation
    /// verdict.
    /// </summary>
    private bool IdentityValidationNeedsSignIn(string cause = "the relay refused the refresh token")
    {
        NoteIdentityFailure(false);
        DiagLog.Warn(
            "AUTH",
            "device identity validation needs a new sign-in: " + cause);
        SetDeviceIdentityBlockedReason(
            "the sign-in session is no longer valid; sign in again",
            transient: false);
        SetSessionExpiredBannerVisible(true);
        return false;
    }

    private bool IdentityValidationTransientlyFailed(bool outage = true)
    {
        NoteIdentityFailure(true);
        // When outage is true the block is marked transient and shows the can't-reach-server
        // message; when false the block stays non-transient, yet retries are scheduled either way.
        var reason = outage
            ? "the relay did not answer the identity check; retrying automatically"
            : "the identity check was answered by something other than the relay; retrying";
        DiagLog.Warn("AUTH", "device identity validation hit a transient relay failure — scheduling automatic retries");
        SetDeviceIdentityBlockedReason(reason, transient: outage);
        ScheduleIdentityRevalidation();
        return false;
    }

    /// <summary>
    /// Keeps validation alive after one failed startup pass.
    /// </summary>
    private void ScheduleIdentityRevalidation()
    {
        // The generation is captured before the lock so the loop belongs to the account that is
        // current now. The ShouldStartLoop check and the claim happen together under the lock, so
        // two concurrent failures cannot both claim from the same observed state.
        var generation = _accountGeneration.Capture();
        // A fresh object serves as this loop's identity and is compared by reference when the loop
        // ends.
        var owner = new object();
        lock (_identityRevalidationGate)
        {
            if (!IdentityRevalidationLoop.ShouldStartLoop(
                    _identityRevalidationOwner != null,
                    _identityRevalidationGeneration,
                    generation))
            {
                return;
            }
            _identityRevalidationOwner = owner;
            _identityRevalidationGeneration = generation;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The predicate lets the loop stop once _accountGeneration no longer equals the
                // captured value.
                await IdentityRevalidationLoop.DriveAsync(
                    generation,
                    () => _accountGeneration.Capture() == generation,
                    ValidateDeviceIdentityForCurrentSessionAsync).ConfigureAwait(false);
            }
            finally
            {
                // Only the loop's own claim is cleared; a newer owner keeps its attribution.
                lock (_identityRevalidationGate)
                {
                    if (ReferenceEquals(_identityRevalidationOwner, owner))
                    {
                        _identityRevalidationOwner = null;
                        _identityRevalidationGeneration = 0;
                    }
                }
            }
        });
        // Telemetry is sent only when this call actually claimed a loop, because the early return
        // above skips it.
        Telemetry.CaptureNotice(
            "Device identity validation failed on a transient relay error; sync is paused while " +
            "automatic retries run.",
            "launcher-auth", "device-identity-validation-transient");
    }

    /// <summary>
    /// Guards a repair against a session that changed while the relay was being asked. Both
    /// sessions must point at the relay (URL compared case-insensitively) and share the exact
    /// device id, and each may name an owner only if it equals the authoritative id. For example, a
    /// source with no owner and a current owner "u1" against authoritative "u1" match; a current
    /// owner "u2" does not; a null current never matches.
    /// </summary>
    internal static bool CurrentIdentitySessionMatches(
        AgentAuthSessionFile source,
        AgentAuthSessionFile? current,
        string relay,
        string authoritativeUserId)
    {
        return current is not null &&
               string.Equals(source.ServerUrl, relay, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(current.ServerUrl, relay, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(source.DeviceId, current.DeviceId, StringComparison.Ordinal) &&
               (string.IsNullOrWhiteSpace(source.OwnerUserId) ||
                string.Equals(source.OwnerUserId, authoritativeUserId, StringComparison.Ordinal)) &&
               (string.IsNullOrWhiteSpace(current.OwnerUserId) ||
                string.Equals(current.OwnerUserId, authoritativeUserId, StringComparison.Ordinal));
    }

    private void ApplyServerVerifiedIdentity(
        AgentAuthSessionFile source,
        AgentAuthSessionFile repaired,
        string authoritativeUserId)
    {
        // The verified id is stored trimmed, and the main session is persisted and settings saved
        // before any profile is rewritten.
        _verifiedUserId = authoritativeUserId.Trim();
        AdoptAuthoritativeAccountLocalStoreOwner(_verifiedUserId, source.OwnerUserId);
        _settingsView.SetToken(repaired.AccessToken);
        _auth.PersistAccountSession(repaired);
        SaveSettings();
        // Every profile that still holds the source session is repaired in the same pass.
        foreach (var entry in _folders)
        {
            // Profiles with no path, a missing folder, or a session that
            // ProfileSessionRepair.CanReplace rejects against the source are left untouched.
            if (string.IsNullOrWhiteSpace(entry.LocalPath)
                || !Directory.Exists(entry.LocalPath)
                || !ProfileSessionRepair.CanReplace(
                    _auth.ReadAgentAuthSession(entry.LocalPath),
                    source))
            {
                continue;
            }
            // Every matching profile gets the repaired tokens, device id, owner and relay, with
            // preserveRefreshSemantics and syncExisting both true.
            _auth.WriteAgentAuthSession(
                repaired.AccessToken,
                repaired.AccessTokenExpiresAtUtc,
                repaired.RefreshToken,
                repaired.RefreshTokenExpiresAtUtc,
                entry.LocalPath,
                repaired.DeviceId,
                repaired.OwnerUserId,
                preserveRefreshSemantics: true,
                syncExisting: true,
                relay: repaired.ServerUrl);
        }
    }

    /// <summary>
    /// Unlike the mismatch check, this is an unquoted substring match and ignores the status; a
    /// null body is false.
    /// </summary>
    internal static bool IsDeviceLimitRefusal(string? body) =>
        body?.Contains("device_limit_reached", StringComparison.Ordinal) == true;

    /// <summary>
    /// A body that cannot be read yields null, so the caller still classifies from the status code.
    /// </summary>
    private static async Task<string?> ReadRefusalBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync();
        }
        catch
        {
            return null;
        }
    }

    private bool DuplicateIdentityRepairFailed(
        string reason,
        bool deviceLimit = false,
        bool exceptionAlreadyCaptured = false)
    {
        // A non-transient failure is always recorded and a non-transient block set;
        // exceptionAlreadyCaptured suppresses only the diagnostic line and the telemetry, not the
        // block or the device-limit log entry.
        NoteIdentityFailure(false);
        if (!exceptionAlreadyCaptured)
        {
            DiagLog.Write("[AUTH] duplicate-device-repair result=FAIL reason=" + reason);
        }
        if (!exceptionAlreadyCaptured)
        {
            Telemetry.CaptureNotice(
                deviceLimit
                    ? "A copied isolated profile could not register as its own device because the " +
                      "account's plan device limit is reached. Sync stayed stopped."
                    : "A copied isolated profile reused an active local device identity and automatic " +
                      "registration did not complete (" + reason + "). Sync stayed stopped to prevent " +
                      "session collisions.",
                "launcher-auth",
                deviceLimit
                    ? "duplicate-local-device-identity-device-limit"
                    : "duplicate-local-device-identity");
        }
        SetDeviceIdentityBlockedReason(reason);
        if (deviceLimit)
        {
            AppendUserLog(Loc.T("Main_DeviceIdentityDeviceLimit"));
        }
        return false;
    }

    /// <summary>
    /// Blocked means a non-null reason. Transient is reported only while blocked, so a flag left
    /// over after unblocking reads false.
    /// </summary>
    internal bool IsDeviceIdentityBlocked => _deviceIdentityBlockedReason != null;
    internal bool IsDeviceIdentityBlockTransient => IsDeviceIdentityBlocked && _deviceIdentityBlockTransient;
    /// <summary>
    /// Transient blocks show the server-unreachable message; all others show the generic
    /// identity-blocked one.
    /// </summary>
    internal static string DeviceIdentityBlockedMessageKey(bool transient) =>
        transient ? "Dash_NotSyncing_CantReachServer" : "Main_DeviceIdentityBlocked";

    private void SetDeviceIdentityBlockedReason(string? reason, bool transient = false, bool reportToThread = true)
    {
        // Re-posts itself so that every state write, log entry and UI refresh happens on the UI
        // thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetDeviceIdentityBlockedReason(reason, transient, reportToThread));
            return;
        }

        // A null or whitespace reason means unblocked.
        var normalized = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        var wasBlocked = _deviceIdentityBlockedReason != null;
        var isBlocked = normalized != null;
        // The stored transient flag can be true only while blocked, so transient is ignored when
        // clearing.
        var banner = isBlocked && transient;
        var bannerChanged = banner != (wasBlocked && _deviceIdentityBlockTransient);
        // An identical state (same blocked status, banner and reason) returns without logging or
        // refreshing, so repeated failures with the same reason add nothing. A change of reason
        // alone falls through and refreshes the UI but logs nothing.
        if (wasBlocked == isBlocked
            && !bannerChanged
            && string.Equals(_deviceIdentityBlockedReason, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _deviceIdentityBlockedReason = normalized;
        _deviceIdentityBlockTransient = banner;
        // A caller that reports the block itself (toast) keeps the change out of the user log.
        if (reportToThread && isBlocked && (!wasBlocked || bannerChanged))
        {
            AppendUserLog(Loc.T(DeviceIdentityBlockedMessageKey(banner)));
        }
        else if (reportToThread && !isBlocked && wasBlocked)
        {
            AppendUserLog(Loc.T("Main_DeviceIdentityRecovered"));
        }
        // These refreshes run on every real change, including a change of reason alone.
        RefreshDeviceSyncBanner();
        UpdateThisDeviceCoherence();
        RefreshSyncUiTruth();
    }

    private void ReportDeviceIdentityBlocked()
    {
        // Never replace the actual reason with a generic first-sign-in notice.
        if (!IsDeviceIdentityBlocked)
        {
            // This fallback reason is set only when nothing has set a reason yet.
            SetDeviceIdentityBlockedReason("identity validation did not complete");
        }
        // The toast is shown on every call, even when the block already existed.
        ShowToast(
            Loc.T("Main_ToastTitle_Sync"),
            Loc.T(DeviceIdentityBlockedMessageKey(IsDeviceIdentityBlockTransient)));
    }

    private bool ShowAlreadySyncedLocalFolder(string localPath)
    {
        // Only a root that SyncRootOverlapPolicy rates as Same counts; nested or overlapping roots
        // are not matched here.
        var tracked = _folders.FirstOrDefault(folder =>
            !string.IsNullOrWhiteSpace(folder.LocalPath) &&
            SyncRootOverlapPolicy.Relate(
                    folder.LocalPath,
                    localPath,
                    null)
                == VellaTor.Core.Sync.SyncRootRelation.Same);
        if (tracked == null)
        {
            return false;
        }

        // On a match the caller gets true after the window has navigated to the existing folder
        // and a toast names it.
        Shell.NavigateTo("folders");
        _folderMembersView.FocusFolderById(tracked.FolderId);
        ShowLocalizedToast("Main_ToastTitle_Folders", "Main_FolderAlreadySynced", new object[] { tracked.DisplayName }, false, true);
        return true;
    }


    private void InitializeEncryptionRecoveryStatus()
    {
        // Each surface's recovery banner, if present, starts own-account key recovery; the status
        // text follows culture changes until the window closes.
        foreach (var surface in new Control[] { _dashboard, _manualSendView, _transfersView })
        {
            if (surface.FindControl<StateBannerView>("EncryptionRecoveryBanner") is { } banner)
                banner.ActionClicked += async (_, _) => await RecoverOwnAccountKeysAsync(false);
        }
        Loc.Instance.CultureChanged += RefreshEncryptionRecoveryStatus;
        Closed += (_, _) => Loc.Instance.CultureChanged -= RefreshEncryptionRecoveryStatus;
    }

    private void SetEncryptionRecoveryRequired(
        string code,
        TransferOperationContext owner)
    {
        // Codes that do not call for local key recovery are ignored.
        if (!ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Checked on the UI thread after posting, so a closing window, a sign-out in progress
            // or a superseded transfer context drops the update.
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(owner))
                return;
            _encryptionRecoveryOwner = owner;
            _encryptionRecoveryCode = code;
            RefreshEncryptionRecoveryStatus();
        });
    }
}
