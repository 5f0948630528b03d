using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The macOS own-key replacement entry of the main window (an unreadable own device key is
/// replaced with a key another of the account's devices approves) and the lookup of this
/// device's own account participant.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Whether this Mac's own E2E device key exists in its activated custody but cannot be read.
    /// Only a macOS profile under activated custody qualifies; elsewhere, and while the protected
    /// store itself is unavailable, the answer is false.
    /// </summary>
    private bool IsMacOwnDeviceE2eKeyUnreadable()
    {
        if (!OperatingSystem.IsMacOS() || LauncherRuntimeOptions.IsIsolatedProfile
            || !MacOwnKeyCustody.UsesActivatedProcessCustody())
        {
            return false;
        }

        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            // An activated generation always holds exactly one device key pair, so a store that
            // answers but yields none holds it unreadably.
            return _folderKeyStore.SecureStoreBackendState
                    is not (SecureTokenBackendState.Unavailable or SecureTokenBackendState.TemporarilyUnavailable)
                && !_folderKeyStore.HasDeviceKeyPair();
        }
        catch (Exception error)
        {
            DiagLog.Fail("MAC-KEY-RECOVERY", "device-key-probe", "device key state unreadable", error);
            return false;
        }
    }

    /// <summary>
    /// Whether the settings name a signed-in account and this device well enough for another of
    /// the account's devices to approve this device's account keys: the verified user and this
    /// device match the settings, the user did not sign out deliberately, and the binding is valid.
    /// </summary>
    private bool CanRequestCrossDeviceAccountKeysFromSettings()
    {
        var raw = _settingsService.Raw;
        var owner = _verifiedUserId;
        if (raw is null || string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(_deviceId)
            || raw.UserId != owner || raw.DeviceId != _deviceId || raw.SignedOutDeliberately)
        {
            return false;
        }

        return MacOwnKeyBinding.FromSettings(raw, owner, _deviceId) is not null;
    }

    /// <summary>
    /// Starts the replacement of this Mac's unreadable device key: a replacement record with a
    /// fresh candidate key is stored in the profile (which closes ordinary custody admission), and
    /// the recovery window takes over the request another device approves. macOS only.
    /// </summary>
    private async Task BeginWindowsApprovedMacReplacementAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsMacOS() || LauncherRuntimeOptions.IsIsolatedProfile || _isClosing
            || _macCustodyTransitionStarted)
        {
            return;
        }

        var raw = _settingsService.Raw;
        var binding = raw is null || string.IsNullOrWhiteSpace(_verifiedUserId) || string.IsNullOrWhiteSpace(_deviceId)
            ? null
            : MacOwnKeyBinding.FromSettings(raw, _verifiedUserId, _deviceId);
        if (binding is null)
        {
            return;
        }

        var profile = LauncherRuntimeOptions.GetVellaTorPath();
        try
        {
            MacOwnKeyReplacementRecord record;
            using (var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken))
            {
                record = MacOwnKeyReplacement.Begin(lease, binding);
            }

            // Ordinary custody admission is closed from here on; only the recovery window
            // continues this profile's key work.
            _macCustodyTransitionStarted = true;
            DiagLog.Step("MAC-KEY-RECOVERY", "device-key replacement requested operation=" + record.OperationId);
            if (_isClosing)
            {
                return;
            }

            await new MacOwnKeyReplacementWindow(profile).ShowDialog(this);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            DiagLog.Fail("MAC-KEY-RECOVERY", "begin-replacement", "device-key replacement could not start", error);
            _devicesView.SetKeyRecoveryStatus(Loc.T("MacReplacement_Unavailable"));
        }
    }

    /// <summary>
    /// The folder ids the folder poll has confirmed live on the relay, as one snapshot taken on
    /// the calling thread, together with the folders bound in the settings: the folders an own
    /// participant lookup may consult.
    /// </summary>
    private IReadOnlyList<String> PollFingerprintsSnapshot()
    {
        var settingsFolders = _settingsService.Raw?.Folders?
            .Select(folder => (folder.FolderId ?? String.Empty).Trim())
            .Where(folderId => folderId.Length > 0)
            .ToArray() ?? Array.Empty<String>();
        String[] live;
        try
        {
            live = _knownLiveServerFolderIds.ToArray();
        }
        catch (InvalidOperationException)
        {
            // The poll replaced the set while it was copied off the UI thread; the settings
            // folders still name every folder bound on this device.
            live = Array.Empty<String>();
        }

        return live
            .Concat(settingsFolders)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// This device's own participant for <paramref name="context"/>: the bound participant while
    /// the binding still matches, otherwise resolved at the relay with the current account session
    /// and bound. Null when the session does not belong to exactly this owner, device and relay.
    /// </summary>
    private async Task<Guid?> KnownOwnParticipantAsync(
        AccountParticipantBinding context, IReadOnlyList<String> folderIds, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var bound = Volatile.Read(ref _accountParticipantBinding);
        if (bound is not null && bound.Owner == context.Owner && bound.Device == context.Device
            && bound.Generation == context.Generation && ParticipantBindingCurrent(bound))
        {
            return bound.Participant;
        }

        if (String.IsNullOrWhiteSpace(context.Owner) || String.IsNullOrWhiteSpace(context.Device)
            || String.IsNullOrWhiteSpace(context.Server) || !ParticipantBindingLifetimeCurrent(context))
        {
            return null;
        }

        var (session, custodyUnavailable) = _auth.ReadCustodyBoundAccountContext();
        if (custodyUnavailable)
        {
            throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
        }

        if (session is null || session.OwnerUserId != context.Owner || session.DeviceId != context.Device
            || !_auth.SessionAllowsRelay(session, context.Server) || String.IsNullOrWhiteSpace(session.AccessToken))
        {
            return null;
        }

        var relay = RelayEndpointResolver.ResolveApiBaseUrl(context.Server.TrimEnd('/')).TrimEnd('/');
        using var http = CreateRelayClient(session.AccessToken, RelayRequestTimeout);
        var participant = await AccountParticipantIdentity.ResolveAsync(
            context.Owner, relay, folderIds,
            (path, token) => http.GetAsync(relay + path, token),
            token =>
            {
                token.ThrowIfCancellationRequested();
                if (!ParticipantBindingLifetimeCurrent(context))
                {
                    throw new ManualTransferE2eException("manual_e2e_session_changed");
                }
            },
            ct);
        var resolved = context with { Participant = participant, LoadedAt = DateTimeOffset.UtcNow };
        // The binding is published only while the account it was resolved for is still current.
        if (!ParticipantBindingMatchesSession(resolved, _auth.ReadAccountSession()))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        Volatile.Write(ref _accountParticipantBinding, resolved);
        return participant;
    }

    /// <summary>
    /// Imports the Contact Clipboard key set another device of the joined account sealed for this
    /// device's join request. The joined account's own participant is resolved with the new
    /// bearer, the relay-served grant is inspected, its security code is compared inline in the
    /// waiting-for-approval overlay, and only a confirmed grant is imported with this device's key
    /// pair. False leaves clipboard custody closed; the join itself goes on.
    /// </summary>
    private async Task<bool> ImportJoinedContactCustodyAsync(
        String serverUrl,
        String accessToken,
        String userId,
        String joinRequestId,
        IReadOnlyList<String> folderIds,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(joinRequestId, out var requestId) || requestId == Guid.Empty
            || String.IsNullOrWhiteSpace(accessToken) || String.IsNullOrWhiteSpace(userId)
            || String.IsNullOrWhiteSpace(_deviceId))
        {
            DiagLog.Warn("JOIN", "contact custody import skipped: no usable join request, bearer or device");
            return false;
        }

        void CheckCurrent(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!isCurrent())
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
        }

        try
        {
            var relay = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/')).TrimEnd('/');
            Guid participant;
            using (var http = CreateRelayClient(accessToken, RelayRequestTimeout))
            {
                participant = await AccountParticipantIdentity.ResolveAsync(
                    userId.Trim(), relay, folderIds,
                    (path, token) => http.GetAsync(relay + path, token),
                    CheckCurrent, cancellationToken);
            }

            CheckCurrent(cancellationToken);
            var coordinator = new ContactClipboardCoordinator(
                GetOrCreateContactClipboardSecurityStore(cancellationToken),
                new ContactClipboardWireClient(relay, accessToken, _deviceId, BuildAccountBearerClient),
                relay,
                participant,
                CheckCurrent,
                action => isCurrent() && action());
            var inspected = await coordinator.InspectJoiningDeviceGrantAsync(requestId, cancellationToken);
            CheckCurrent(cancellationToken);
            var securityCode = inspected.SecurityCode;
            if (String.IsNullOrWhiteSpace(securityCode)
                || inspected.Status is not (ContactClipboardDeviceGrantStatus.ConfirmationRequired or ContactClipboardDeviceGrantStatus.Inspected))
            {
                DiagLog.Warn("JOIN", "contact custody grant not available code=" + (inspected.ErrorCode ?? inspected.Status.ToString()));
                return false;
            }

            // Nothing is imported before the user compared the code with the approving device's.
            if (!inspected.ConfirmationRecorded)
            {
                if (!await ConfirmJoiningCodeInlineAsync(securityCode, cancellationToken) || !isCurrent())
                {
                    DiagLog.Warn("JOIN", "contact custody grant code not confirmed");
                    return false;
                }

                if (!coordinator.ConfirmInspectedJoiningDeviceGrant(requestId, securityCode))
                {
                    DiagLog.Warn("JOIN", "contact custody grant confirmation could not be saved");
                    return false;
                }
            }

            _folderKeyStore ??= FolderKeyStore.Create();
            using var deviceKey = RunOwnKeyOperation(FolderKeyStore.DeviceKeyPairName,
                () => _folderKeyStore.GetOrCreateDeviceKeyPair());
            var imported = await coordinator.ImportJoiningDeviceGrantAsync(
                requestId, deviceKey, securityCode, cancellationToken, isCurrent);
            if (imported.Status != ContactClipboardDeviceGrantStatus.Imported)
            {
                DiagLog.Fail("JOIN", "contact-custody", "grant import failed code=" + imported.ErrorCode);
                return false;
            }

            DiagLog.Ok("JOIN", "contact custody imported joinRequest=" + requestId);
            return true;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            DiagLog.Fail("JOIN", "contact-custody", "contact custody import unavailable", error);
            return false;
        }
    }

    /// <summary>
    /// Folder keys in the protected store name no account of their own. Once the bearer folder
    /// list of <paramref name="requestedFor"/> proves which live folders that account owns, the
    /// held key of each such folder bound on this device is handed back to its agent through the
    /// folder-key handoff. Keys of folders not live, not owned by that account or not bound here
    /// stay untouched; nothing runs once the account generation moved on.
    /// </summary>
    private void RestoreUnattributedFolderKeysForAccount(
        IReadOnlyCollection<String> liveFolderIds,
        AccountGenerationSnapshot requestedFor,
        IReadOnlyCollection<String> ownedFolderIds)
    {
        bool StillCurrent() => !_isClosing && requestedFor.PrincipalId is not null
            && _accountGeneration.IsCurrent(requestedFor, requestedFor.PrincipalId)
            && String.Equals(_settingsService.Raw?.UserId?.Trim(), requestedFor.PrincipalId, StringComparison.Ordinal);

        if (!StillCurrent() || ownedFolderIds.Count == 0)
        {
            return;
        }

        _folderKeyStore ??= FolderKeyStore.Create();
        if (!_folderKeyStore.IsSecureStoreAvailable)
        {
            return;
        }

        IReadOnlyList<String> held;
        try
        {
            held = _folderKeyStore.ReadAuthoritativeFolderIds();
        }
        catch (SecureStoreException)
        {
            // An unreadable inventory is no authority to hand any key out.
            return;
        }

        var live = liveFolderIds.ToHashSet(StringComparer.Ordinal);
        var owned = ownedFolderIds.ToHashSet(StringComparer.Ordinal);
        var bound = _folders
            .Select(folder => (folder.FolderId ?? String.Empty).Trim())
            .Where(folderId => folderId.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var restored = 0;
        foreach (var folderId in held.Where(id => live.Contains(id) && owned.Contains(id) && bound.Contains(id)))
        {
            if (!StillCurrent())
            {
                return;
            }

            var key = _folderKeyStore.ReadFolderKey(folderId);
            if (key.State != SecureStoreState.Found || key.Value is null)
            {
                continue;
            }

            try
            {
                WriteGlobalFolderKeyHandoff(folderId, key.Value);
                restored++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                DiagLog.Warn("E2E", $"folder-key handoff for {folderId} deferred: {error.GetType().Name}");
            }
        }

        if (restored > 0)
        {
            DiagLog.Ok("E2E", $"restored {restored} held folder key(s) for the account's live folders");
        }
    }
}
