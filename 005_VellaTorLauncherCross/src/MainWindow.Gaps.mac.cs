using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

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
    /// the calling thread: the folders an own participant lookup may consult.
    /// </summary>
    private IReadOnlyList<String> PollFingerprintsSnapshot()
    {
        var settingsFolders = _settingsService.Raw?.Folders?
            .Select(folder => (folder.FolderId ?? String.Empty).Trim())
            .Where(folderId => folderId.Length > 0)
            .ToArray() ?? Array.Empty<String>();
        return _knownLiveServerFolderIds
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
}
