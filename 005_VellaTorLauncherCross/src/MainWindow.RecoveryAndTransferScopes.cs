/*
 * Nested helper classes of MainWindow that capture the signed-in account's state when work starts:
 * generation, owner, device, server or binding. They re-check that state around storage reads,
 * awaits and HTTP calls, so work begun for one account stops once the account, device, server or
 * window changes. The own-key wrappers turn secure store failures into read results and show or
 * hide the recovery navigation. The transfer scopes prepare an end-to-end transfer client, read
 * and refresh bearer tokens and build bound HTTP clients, and they throw
 * ManualTransferE2eException codes when the session moves. The guarded-action classes pair a scope
 * with a delegate so the check runs right before the delegate does.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using QRCoder;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Logging;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Core.Transfers;
using VellaTor.Core.Auth;
using VellaTor.Core.Sync;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using Controls = Avalonia.Controls;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private sealed partial class OwnKeyOperationCall<T> where T : class
    {
        /// <summary>
        /// Runs the stored operation and wraps its value as Found. A SecureStoreException becomes
        /// NotFound, Corrupt or Unavailable. A CryptographicException propagates unchanged. Any
        /// other exception is rethrown wrapped in SecureStoreOperationBug.
        /// </summary>
        internal VellaTor.Launcher.Cross.Services.SecureStoreRead<T> ReadSlot()
        {
            try
            {
                return VellaTor.Launcher.Cross.Services.SecureStoreRead<T>.Found(
                    operation());
            }
            catch (VellaTor.Launcher.Cross.Services.SecureStoreException ex)
            {
                // Null user and device ids are replaced with empty strings before the binding is
                // built. FromSettings can yield null, and the check below handles that.
                var folderKeyBinding =
                    VellaTor.Launcher.Cross.Services.MacOwnKeyBinding
                        .FromSettings(
                            window._settingsService.Raw,
                            window._verifiedUserId ?? "",
                            window._deviceId ?? "");
                // A missing folder key is reported as NotFound, not Unavailable, only when the
                // store says its recipient is still pending for this account, server and device.
                // For example, slot "folder-key.abc" passes "abc" as the folder id. A null folder
                // key store makes the comparison with true fail, so the pending case does not
                // apply.
                if (ex.State
                        == VellaTor.Launcher.Cross.Services.SecureStoreState.Missing
                    && folderKeyBinding is not null
                    && slot.StartsWith("folder-key.", StringComparison.Ordinal)
                    && window._folderKeyStore?.IsFolderRecipientPending(
                        folderKeyBinding.AccountId,
                        folderKeyBinding.ServerUrl,
                        folderKeyBinding.DeviceId,
                        slot["folder-key.".Length..]) == true)
                {
                    return VellaTor.Launcher.Cross.Services.SecureStoreRead<T>
                        .NotFound();
                }
                // Only the Corrupt state maps to Corrupt. Every other state maps to Unavailable,
                // including a Missing slot that did not match the pending case above.
                return ex.State
                    == VellaTor.Launcher.Cross.Services.SecureStoreState.Corrupt
                    ? VellaTor.Launcher.Cross.Services.SecureStoreRead<T>.Corrupt()
                    : VellaTor.Launcher.Cross.Services
                        .SecureStoreRead<T>.Unavailable();
            }
            catch (Exception ex)
                when (ex is not System.Security.Cryptography
                        .CryptographicException)
            {
                // The filter lets CryptographicException escape untouched, so only
                // non-cryptographic failures are marked as operation bugs.
                throw new VellaTor.Launcher.Cross.Services
                    .SecureStoreOperationBug(ex);
            }
        }

        /// <summary>
        /// Hides the recovery navigation whenever no unreadable slots are recorded. A null read
        /// tracker compares unequal to true, so it also hides the navigation.
        /// </summary>
        internal void RefreshRecoveryNavigation()
        {
            if (window._ownKeyOperationReads?.HasUnreadableSlots != true)
            {
                window.ShowMacCustodyRecoveryNavigation(false);
            }
        }
    }

    /// <summary>
    /// Shows the key-store notice only for the pass that created it, identified by the captured
    /// revision number.
    /// </summary>
    private sealed class OwnKeyNoticeScope<T> where T : class
    {
        public long revision;

        public OwnKeyOperationCall<T> read;

        internal void ShowUnreadableNotice()
        {
            // Volatile.Read makes sure a revision bumped on another thread is seen. A scope whose
            // revision is older than the window's current one does nothing.
            if (revision != Volatile.Read(in read.window._ownKeyNoticeRevision))
            {
                return;
            }
            // In this check a null read tracker counts as no unreadable slots, so no notice
            // appears.
            if (read.window._ownKeyOperationReads?.HasUnreadableSlots == true)
            {
                read.window.ShowMacCustodyRecoveryNavigation(true);
                // The toast body depends on MacKeyAccessRecoveryProcess.IsSupported. It uses the
                // recovery navigation text when recovery can run and the generic unavailable text
                // otherwise.
                read.window.ShowToast(
                    Loc.T("Security_KeyStoreUnavailable_Title"),
                    Loc.T(VellaTor.Launcher.Cross.Services
                            .MacKeyAccessRecoveryProcess.IsSupported
                        ? "MacKeyRecovery_NavigationBody"
                        : "Security_KeyStoreUnavailable_Body"));
            }
        }
    }

    /// <summary>
    /// Snapshot of the account a recovery flow was started for. It records the generation, owner
    /// user id and the own-key binding (device, server, request origin).
    /// </summary>
    private sealed class RecoveryAccountScope
    {
        public MainWindow host;

        public long generation;

        public string owner;

        public VellaTor.Launcher.Cross.Services.MacOwnKeyBinding binding;

        internal bool IsCurrent() =>
            !host._isClosing
                && host._accountGeneration.IsCurrent(generation)
                && string.Equals(
                    host._verifiedUserId,
                    owner,
                    StringComparison.Ordinal)
                && host._deviceId == binding.DeviceId
                && string.Equals(
                    host._settingsService.Raw?.UserId,
                    owner,
                    StringComparison.Ordinal)
                && host._settingsService.Raw?.ServerUrl.Trim().TrimEnd('/')
                    == binding.ServerUrl
                && host._settingsService.Raw?.SignedOutDeliberately != true;

        /// <summary>
        /// The action runs inside TryExecuteIfCurrent for the captured generation. Because
        /// &amp;&amp; short-circuits, it runs only after IsCurrent passes.
        /// </summary>
        internal bool RunIfCurrent(Func<bool> action) =>
            host._accountGeneration.TryExecuteIfCurrent(
                generation,
                () => IsCurrent() && action());

        /// <summary>
        /// Same body as RunIfCurrent.
        /// </summary>
        internal bool RunIfStillCurrent(Func<bool> action) =>
            host._accountGeneration.TryExecuteIfCurrent(
                generation,
                () => IsCurrent() && action());

        /// <summary>
        /// Cancellation is checked first, so a cancelled token surfaces as
        /// OperationCanceledException even if the account also changed. A changed account surfaces
        /// as InvalidDataException.
        /// </summary>
        internal void ThrowIfChanged(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsCurrent())
            {
                throw new InvalidDataException(
                    "The recovery account changed.");
            }
        }

        /// <summary>
        /// Matches a device only by its device id against the bound device.
        /// </summary>
        internal bool IsBoundDevice(AccountDeviceInfo device) =>
            device.DeviceId == binding.DeviceId;
    }

    /// <summary>
    /// Pairs an HttpClient with a recovery scope so requests go to the bound account's request
    /// origin.
    /// </summary>
    private sealed class RecoveryRequestScope
    {
        public System.Net.Http.HttpClient http;

        public RecoveryAccountScope recovery;

        /// <summary>
        /// The path is appended to RequestOrigin by plain concatenation, so it must carry whatever
        /// separator the origin lacks. ResponseHeadersRead completes once the headers arrive and
        /// leaves the body to be streamed.
        /// </summary>
        internal Task<HttpResponseMessage> SendGetAsync(
            string path,
            CancellationToken token) =>
            http.GetAsync(
                recovery.binding.RequestOrigin + path,
                HttpCompletionOption.ResponseHeadersRead,
                token);
    }

    /// <summary>
    /// Wraps a delegate so the recovery account is re-checked right before it runs. It returns
    /// false without running the delegate when the account is stale.
    /// </summary>
    private sealed class RecoveryGuardedAction
    {
        public Func<bool> action;

        public RecoveryAccountScope recovery;

        internal bool Run() => recovery.IsCurrent() && action();
    }

    /// <summary>
    /// Same behaviour as RecoveryGuardedAction.
    /// </summary>
    private sealed class RecoveryGuardedActionAlt
    {
        public Func<bool> action;

        public RecoveryAccountScope recovery;

        internal bool Run() => recovery.IsCurrent() && action();
    }

    /// <summary>
    /// Like RecoveryAccountScope, but the server and device part is checked by rebuilding the
    /// binding from the current settings. The rebuilt binding is then compared with the captured
    /// one using MacOwnKeyBinding's == operator.
    /// </summary>
    private sealed class MacOwnKeyBindingScope
    {
        public MainWindow host;

        public long generation;

        public string owner;

        public VellaTor.Launcher.Cross.Services.MacOwnKeyBinding binding;

        /// <summary>
        /// Unlike RecoveryAccountScope, this does not check the deliberate sign-out flag directly.
        /// Any effect of that flag comes through FromSettings.
        /// </summary>
        internal bool IsCurrent() =>
            !host._isClosing
                && host._accountGeneration.IsCurrent(generation)
                && string.Equals(
                    host._verifiedUserId,
                    owner,
                    StringComparison.Ordinal)
                && host._deviceId == binding.DeviceId
                && VellaTor.Launcher.Cross.Services.MacOwnKeyBinding
                        .FromSettings(
                            host._settingsService.Raw,
                            owner,
                            host._deviceId) ==
                    binding;
    }

    /// <summary>
    /// Binds a status value to the window so OnManagedRemoteDesktopStatusChanged can be called
    /// through a parameterless method.
    /// </summary>
    private sealed class RemoteDesktopStatusDispatch
    {
        public MainWindow host;

        public RemoteDesktopSessionStatus status;

        internal void NotifyStatusChanged() => host.OnManagedRemoteDesktopStatusChanged(status);
    }

    /// <summary>
    /// State captured when a manual transfer client is prepared: generation, device, owner, API
    /// server, folder recovery options and cancellation token.
    /// </summary>
    private sealed class TransferPreparationScope
    {
        public MainWindow host;

        public long generation;

        public string device;

        public string owner;

        public string server;

        public bool allowFolderRecovery;

        public string[] folderPaths;

        public string activeFolder;

        public CancellationToken ct;

        /// <summary>
        /// Checks custody, prepares the account session, resolves this user's participant, fetches
        /// the transfer client and validates it. Custody is re-checked after every step that could
        /// let the account change, and the method finally confirms that the stored session owner
        /// still matches.
        /// </summary>
        internal async Task<ManualTransferE2eClient> PrepareClientAsync()
        {
            // A blank owner and a stale session both yield sign_in_required here.
            // HasCurrentCustody can also throw protected_storage_unavailable.
            if (string.IsNullOrWhiteSpace(owner) || !HasCurrentCustody())
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_sign_in_required");
            }
            // Candidate folders are built only when folder recovery is allowed and are otherwise
            // empty. RunIfCurrent is passed as the guard, so callbacks inside the auth layer
            // re-check custody before acting.
            var account = await host._auth.PrepareManualTransferAccountSessionAsync(
                server,
                allowFolderRecovery
                    ? VellaTor.Launcher.Cross.MainWindow
                        .BuildSessionCandidateFolders(
                            folderPaths,
                            activeFolder)
                    : Array.Empty<string>(),
                owner,
                device,
                false,
                ct,
                RunIfCurrent);
            // Cancellation is checked before custody after the await. A changed session is
            // reported as session_changed before a null account is reported as sign_in_required.
            ct.ThrowIfCancellationRequested();
            if (!HasCurrentCustody())
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            if (account is null)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_sign_in_required");
            }
            // The participant is resolved with the access token of the session just prepared.
            var ownParticipant = await host.ResolveOwnParticipantAsync(
                server,
                account.AccessToken,
                owner,
                ct);
            if (!HasCurrentCustody())
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            // GetManualTransferE2eClient is followed by another custody check, so a client fetched
            // after the account changed is never validated or returned.
            var service = host.GetManualTransferE2eClient();
            if (!HasCurrentCustody())
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            // Any exception thrown by RequirePreparedClient propagates to the caller.
            VellaTor.Launcher.Cross.Services
                    .ManualTransferAccountSessionRecovery.RequirePreparedClient(
                        service,
                        ownParticipant,
                        device,
                        server,
                        ct);
            // A null session, a null owner or a different owner all count as a session change.
            if (host._auth.ReadAccountSession()?.OwnerUserId is not { } current ||
                !string.Equals(current, owner, StringComparison.Ordinal))
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            return service;
        }

        /// <summary>
        /// The owner from settings is trimmed before an ordinal compare. The server is the API base
        /// URL resolved from the auth server URL with its trailing slashes removed, compared
        /// without regard to case. The teardown flag is read with Volatile.Read so a teardown
        /// started on another thread is seen.
        /// </summary>
        internal bool IsSessionCurrent() =>
            !host._isClosing
                && !Volatile.Read(in host._accountTeardownInProgress)
                && host._accountGeneration.IsCurrent(generation)
                && host._deviceId == device
                && host._settingsService.Raw?.SignedOutDeliberately != true
                && string.Equals(
                    host._settingsService.Raw?.UserId?.Trim(),
                    owner,
                    StringComparison.Ordinal)
                && string.Equals(
                    Services.RelayEndpointResolver.ResolveApiBaseUrl(
                        host._auth.ServerUrl.TrimEnd('/')),
                    server,
                    StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The session is checked before and after the custody probe. A change during the probe
        /// therefore returns false, while a current session without custody throws
        /// protected_storage_unavailable.
        /// </summary>
        internal bool HasCurrentCustody()
        {
            if (!IsSessionCurrent())
            {
                return false;
            }
            var hasCustody =
                VellaTor.Launcher.Cross.Services.MacOwnKeyCustody
                    .IsCurrentProcessCustody();
            if (!IsSessionCurrent())
            {
                return false;
            }
            if (!hasCustody)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable");
            }
            return true;
        }

        /// <summary>
        /// Executes the action for the captured generation only while custody holds. Because
        /// HasCurrentCustody can throw, this can throw as well.
        /// </summary>
        internal bool RunIfCurrent(Func<bool> action) =>
            host._accountGeneration.TryExecuteIfCurrent(
                generation,
                () => HasCurrentCustody() && action());
    }

    /// <summary>
    /// Runs the delegate only after HasCurrentCustody passes, and lets that check's exception
    /// escape.
    /// </summary>
    private sealed class TransferPreparationGuardedAction
    {
        public Func<bool> action;

        public TransferPreparationScope preparation;

        internal bool Run() => preparation.HasCurrentCustody() && action();
    }

    /// <summary>
    /// State for one running transfer: two cancellation tokens, the account snapshot, the prepared
    /// client (lazily filled) and the context needed to prepare it.
    /// </summary>
    private sealed class TransferOperationScope
    {
        public CancellationToken operationToken;

        public CancellationToken lifecycle;

        public MainWindow host;

        public long generation;

        public string device;

        public string owner;

        public string server;

        public ManualTransferE2eClient prepared;

        public bool allowFolderRecovery;

        public ManualTransferPreparationContext preparationContext;

        /// <summary>
        /// The order is the caller's token, the operation token, the lifecycle token, process
        /// custody, the account snapshot and finally the prepared client's own check, which is
        /// skipped while it is still null. The owner compare uses != on the trimmed settings user
        /// id.
        /// </summary>
        internal void ThrowIfChanged(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            operationToken.ThrowIfCancellationRequested();
            lifecycle.ThrowIfCancellationRequested();
            if (!Services.MacOwnKeyCustody.IsCurrentProcessCustody())
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable");
            }
            if (host._isClosing
                || Volatile.Read(in host._accountTeardownInProgress)
                || !host._accountGeneration.IsCurrent(generation)
                || host._deviceId != device
                || host._settingsService.Raw?.SignedOutDeliberately == true
                || host._settingsService.Raw?.UserId?.Trim() != owner
                || !string.Equals(
                    Services.RelayEndpointResolver.ResolveApiBaseUrl(
                        host._auth.ServerUrl.TrimEnd('/')),
                    server,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            prepared?.CheckCurrent(ct);
        }

        /// <summary>
        /// The account context is read between two checks, so a change during the read is caught.
        /// The session must match owner and device and allow the relay server, and one more check
        /// runs before the token is handed out.
        /// </summary>
        internal string ReadBearer(CancellationToken ct)
        {
            ThrowIfChanged(ct);
            var account = host._auth.ReadCustodyBoundAccountContext();
            ThrowIfChanged(ct);
            if (account.ProtectedStorageUnavailable)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable");
            }
            if (account.Session is null ||
                account.Session.OwnerUserId != owner ||
                account.Session.DeviceId != device ||
                !host._auth.SessionAllowsRelay(account.Session, server))
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            ThrowIfChanged(ct);
            return account.Session.AccessToken;
        }

        /// <summary>
        /// Task.Run moves the work off the calling thread. The operation token cancels it only if
        /// it has not started yet.
        /// </summary>
        internal Task<string> ResolveBearerAsync() => Task.Run(ResolveBearerCoreAsync, operationToken);

        /// <summary>
        /// Prepares the transfer client on first use and stores it in the prepared field, which
        /// later calls reuse. The bearer is always returned through ReadBearer's checks.
        /// </summary>
        internal async Task<string> ResolveBearerCoreAsync()
        {
            ThrowIfChanged(operationToken);
            if (string.IsNullOrWhiteSpace(owner))
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_sign_in_required");
            }
            if (prepared is null)
            {
                prepared = await host.PrepareManualTransferE2eAsync(
                    server,
                    operationToken,
                    allowFolderRecovery,
                    preparationContext);
            }
            return ReadBearer(operationToken);
        }

        /// <summary>
        /// Thread-pool version of TransferBearerRefresh.RefreshAsync. A blank refresh result yields
        /// null. Otherwise the token is read again through ReadBearer, so the returned value passes
        /// the owner, device and relay checks.
        /// </summary>
        internal Task<string> RefreshBearerAsync(CancellationToken ct) =>
            Task.Run(
                async () =>
                {
                    ThrowIfChanged(ct);
                    if (prepared is null)
                    {
                        throw new ManualTransferE2eException(
                            "manual_e2e_session_changed");
                    }
                    var bearer = await host
                        .RefreshManualTransferBearerAsync(
                            prepared,
                            server,
                            ct);
                    ThrowIfChanged(ct);
                    return string.IsNullOrWhiteSpace(bearer)
                        ? null
                        : ReadBearer(ct);
                },
                ct);

        /// <summary>
        /// Requires a prepared client. ThrowIfChanged and the operation token are passed to
        /// CreateBoundClient along with the token and timeout.
        /// </summary>
        internal HttpClient CreateClient(string token, TimeSpan timeout)
        {
            ThrowIfChanged(operationToken);
            if (prepared is null)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            return ManualTransferAccountSessionRecovery.CreateBoundClient(
                prepared,
                token,
                timeout,
                ThrowIfChanged,
                operationToken);
        }
    }

    /// <summary>
    /// Refreshes the bearer for a transfer operation using a separate cancellation token.
    /// </summary>
    private sealed class TransferBearerRefresh
    {
        public CancellationToken ct;

        public TransferOperationScope operation;

        /// <summary>
        /// A blank bearer from the refresh gives null. A non-blank one is discarded in favour of
        /// re-reading the stored session through ReadBearer.
        /// </summary>
        internal async Task<string> RefreshAsync()
        {
            operation.ThrowIfChanged(ct);
            if (operation.prepared is null)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            var bearer = await operation.host.RefreshManualTransferBearerAsync(
                    operation.prepared,
                    operation.server,
                    ct);
            operation.ThrowIfChanged(ct);
            return string.IsNullOrWhiteSpace(bearer)
                ? null
                : operation.ReadBearer(ct);
        }
    }

    /// <summary>
    /// Ties a prepared transfer client to the owner and generation it was made for.
    /// </summary>
    private sealed class TransferServiceScope
    {
        public ManualTransferE2eClient service;

        public MainWindow host;

        public string owner;

        public long generation;

        /// <summary>
        /// Only ManualTransferE2eException from CheckCurrent is turned into false; other exceptions
        /// propagate. After the client check, the settings owner must still match and no deliberate
        /// sign-out may be recorded.
        /// </summary>
        internal bool IsCurrent()
        {
            try
            {
                service.CheckCurrent(CancellationToken.None);
            }
            catch (ManualTransferE2eException)
            {
                return false;
            }
            return host._settingsService.Raw?.SignedOutDeliberately != true
                   && string.Equals(
                       host._settingsService.Raw?.UserId?.Trim(),
                       owner,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Executes the action for the captured generation only while IsCurrent holds.
        /// </summary>
        internal bool RunIfCurrent(Func<bool> action) =>
            host._accountGeneration.TryExecuteIfCurrent(
                generation,
                () => IsCurrent() && action());
    }

    /// <summary>
    /// Runs the delegate only when the service scope is still current.
    /// </summary>
    private sealed class TransferServiceGuardedAction
    {
        public Func<bool> action;

        public TransferServiceScope scope;

        internal bool Run() => scope.IsCurrent() && action();
    }

    /// <summary>
    /// Snapshot used by remote access and key handling: account state plus the participant id and
    /// the scope string published with device keys.
    /// </summary>
    private sealed class RemoteAccessScope
    {
        public MainWindow host;

        public long generation;

        public string deviceId;

        public string owner;

        public string server;

        public Guid participant;

        public string scope;

        /// <summary>
        /// Unlike TransferPreparationScope, the resolved server is compared with ==, which is
        /// ordinal and case-sensitive.
        /// </summary>
        internal bool IsSessionCurrent() =>
            !host._isClosing
                && !Volatile.Read(in host._accountTeardownInProgress)
                && host._accountGeneration.IsCurrent(generation)
                && string.Equals(
                    host._deviceId,
                    deviceId,
                    StringComparison.Ordinal)
                && string.Equals(
                    host._settingsService.Raw?.UserId?.Trim(),
                    owner,
                    StringComparison.Ordinal)
                && host._settingsService.Raw?.SignedOutDeliberately != true
                && Services.RelayEndpointResolver.ResolveApiBaseUrl(
                            host._auth.ServerUrl.TrimEnd('/')) ==
                        server;

        /// <summary>
        /// Reads the custody-bound account context between two session checks. It throws when
        /// protected storage is unavailable and otherwise returns false for a stale session.
        /// </summary>
        internal bool HasCurrentSession()
        {
            if (!IsSessionCurrent())
            {
                return false;
            }
            var account = host._auth.ReadCustodyBoundAccountContext();
            if (!IsSessionCurrent())
            {
                return false;
            }
            if (account.ProtectedStorageUnavailable)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable");
            }
            // True only when the participant stored for the session equals the captured one, the
            // session owner and device match, and the session allows the relay server.
            return host.TryGetOwnParticipantFromSession(
                       owner,
                       account.Session,
                       out var stored) &&
                   stored == participant &&
                   account.Session is { } session &&
                   session.OwnerUserId == owner &&
                   session.DeviceId == deviceId &&
                   host._auth.SessionAllowsRelay(session, server);
        }

        /// <summary>
        /// A null token becomes an empty string. Each request also carries the captured device id
        /// in the X-Device-Id header.
        /// </summary>
        internal HttpClient CreateRelayHttpClient(string token, TimeSpan timeout)
        {
            var http = MainWindow.CreateRelayClient(
                token ?? "",
                timeout);
            http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
            return http;
        }

        /// <summary>
        /// Delegates to the window with only the server; no session check happens here.
        /// </summary>
        internal Task<string> ResolveBearerAsync() =>
            host.ResolveAccountBearerAsync(server);
    }

    private sealed partial class ManualTransferKeyScope
    {
        /// <summary>
        /// Cache of verified key fingerprints; an entry counts only while IsFresh reports it.
        /// </summary>
        public LocalKeyVerificationCache keyVerification;

        public ManualTransferDeviceKeyPublication publishedDeviceKey;

        public ManualTransferE2eClient service;

        public string relay;

        public SemaphoreSlim devicePublicationGate;

        public string localRefusal;

        public RemoteAccessScope access;

        /// <summary>
        /// Clears the verification cache and atomically drops any recorded device key publication.
        /// </summary>
        internal void InvalidateKeyState()
        {
            keyVerification.Invalidate();
            Interlocked.Exchange(ref publishedDeviceKey, null);
        }

        /// <summary>
        /// Any load failure except cancellation clears the key state. A failure and a null local
        /// result both fall back to RecoverVerifiedKeySetAsync. Cancellation propagates.
        /// </summary>
        internal async Task<ContactClipboardKeySet?> GetKeySetAsync(CancellationToken ct)
        {
            ContactClipboardKeySet? local = null;
            try
            {
                local = TryLoadVerifiedKeySet(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                InvalidateKeyState();
            }

            return local ?? await RecoverVerifiedKeySetAsync(ct);
        }

        /// <summary>
        /// Returns the stored key set only when it loads as Ready and the fingerprint of the device
        /// public key together with that set is fresh in the cache. Otherwise the set is released
        /// and null is returned.
        /// </summary>
        internal ContactClipboardKeySet TryLoadVerifiedKeySet(CancellationToken ct)
        {
            service.CheckCurrent(ct);
            string publicKey;
            // Only the exported public key string outlives this block; the key pair is disposed
            // right after export.
            using (var key = ManualTransferAccountSessionRecovery.ReadDeviceKey(
                () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair()))
            {
                publicKey = key.ExportPublicKeyBase64();
            }
            var loaded = access.host
                .GetOrCreateContactClipboardSecurityStore(ct)
                .LoadKeySet(relay, access.participant);
            if (loaded.Status == ContactSecurityLoadStatus.Ready)
            {
                var keySet = loaded.KeySet;
                if (keySet is not null &&
                    keyVerification.IsFresh(
                        LocalKeyVerificationCache.Fingerprint(publicKey, keySet)))
                {
                    // Re-checks the client after the load before the key set is handed out.
                    service.CheckCurrent(ct);
                    return keySet;
                }
            }
            // Releases a key set that was loaded but not accepted.
            loaded.KeySet?.Dispose();
            return null;
        }

        /// <summary>
        /// The secure store backend generation is read before the device key and compared after it.
        /// If the backend changed in between, session_changed is thrown instead of publishing a key
        /// from a mixed state.
        /// </summary>
        internal ManualTransferDeviceKeyPublication ReadDeviceKeyPublication(CancellationToken ct)
        {
            service.CheckCurrent(ct);
            var store = FolderKeyStore.Create();
            var backendGeneration = store.SecureStoreBackendGeneration;
            using var key = ManualTransferAccountSessionRecovery.ReadDeviceKey(
                store.GetOrCreateDeviceKeyPair);
            service.CheckCurrent(ct);
            if (backendGeneration != store.SecureStoreBackendGeneration)
            {
                throw new ManualTransferE2eException(
                    "manual_e2e_session_changed");
            }
            // The publication records the scope, the public key and the backend generation it was
            // read under.
            return new ManualTransferDeviceKeyPublication(
                access.scope,
                key.ExportPublicKeyBase64(),
                backendGeneration);
        }
    }
}
