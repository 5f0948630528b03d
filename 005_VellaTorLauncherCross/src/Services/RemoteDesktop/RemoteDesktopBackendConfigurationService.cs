/*
 * Runs Remote Desktop backend setup, probing and disabling. Each step checks its preconditions,
 * then stores or reads the backend secret through the injected credential store and probes the
 * backend with that secret. It records the outcome by building a new configuration with `with` and
 * passing it to Persist. Persist calls the injected write delegate and turns an IO or access
 * failure into a SetupRequired result with Enabled false. ApplyAsync parses the panel input, needs
 * ScopeSource to yield a valid scope, calls CompleteSetupAsync and, on a ready result, calls
 * AfterReadySetup. The configuration is read afresh through the read delegate on each call and is
 * not cached.
 */
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal sealed class RemoteDesktopBackendConfigurationService {
    private readonly IRemoteDesktopCredentialStore _credentials;
    private readonly RemoteDesktopBackendClient _backendClient;
    private readonly Func<RemoteDesktopBackendConfiguration> _readConfiguration;
    private readonly Action<RemoteDesktopBackendConfiguration> _writeConfiguration;
    /// <summary>
    /// Holds 0 or 1. The first failed write sets it to 1, so the telemetry notice is sent once for
    /// a run of failures, and the next successful write resets it to 0. Interlocked keeps the swap
    /// consistent across concurrent callers.
    /// </summary>
    private int _configurationWriteFailureReported;

    public RemoteDesktopBackendConfigurationService(
        IRemoteDesktopCredentialStore credentials,
        Func<RemoteDesktopBackendConfiguration> readConfiguration,
        Action<RemoteDesktopBackendConfiguration> writeConfiguration,
        RemoteDesktopBackendClient? backendClient = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(readConfiguration);
        ArgumentNullException.ThrowIfNull(writeConfiguration);
        _credentials = credentials;
        _readConfiguration = readConfiguration;
        _writeConfiguration = writeConfiguration;
        // A default client is built when none is injected.
        _backendClient = backendClient ?? new RemoteDesktopBackendClient();
    }

    /// <summary>
    /// Setup and probe both refuse to go on when this is false.
    /// </summary>
    public bool IsProtectedStoreAvailable => _credentials.IsProtected;

    /// <summary>
    /// Reads through the delegate on every access, so each use sees the latest stored
    /// configuration.
    /// </summary>
    public RemoteDesktopBackendConfiguration Current => _readConfiguration();

    /// <summary>
    /// The signed-in owner scope of this device's backend secret; <see cref="RemoteDesktopTargetService"/>
    /// binds it, since it holds the account and device ids. Null answers "signed out".
    /// </summary>
    internal Func<RemoteDesktopCredentialScope?>? ScopeSource { get; set; }

    /// <summary>
    /// Called after a ready setup with the result; answers whether this device is now offered over
    /// the relay. <see cref="RemoteDesktopTargetService"/> binds it and starts itself there.
    /// </summary>
    internal Func<RemoteDesktopSetupResult, bool>? AfterReadySetup { get; set; }

    /// <summary>
    /// The setup panel's step: the typed port and password are checked, the secret is stored and
    /// probed for the bound scope (<see cref="CompleteSetupAsync"/>), and the outcome is worded as a
    /// <see cref="RemoteDesktopSetupReason"/>. Only the port of the current configuration changes.
    /// </summary>
    public async Task<RemoteDesktopSetupApplyResult> ApplyAsync(
        string password,
        string port,
        CancellationToken cancellationToken)
    {
        // NumberStyles.None rejects signs, inner whitespace and group separators after trimming,
        // and the value must fall in 1–65535. For example, " 5900 " trims to "5900" and passes,
        // while "+22", "0" and "70000" are rejected. A null port trims to null, which makes
        // TryParse fail.
        if (!int.TryParse(port?.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var backendPort)
            || backendPort is < 1 or > 65535
            || string.IsNullOrEmpty(password)) {
            return new RemoteDesktopSetupApplyResult(RemoteDesktopSetupReason.InvalidInput, null);
        }
        // A missing ScopeSource, a null scope and a scope whose IsValid is false all map to
        // SignedOut.
        if (ScopeSource?.Invoke() is not { IsValid: true } scope) {
            return new RemoteDesktopSetupApplyResult(RemoteDesktopSetupReason.SignedOut, null);
        }
        var result = await CompleteSetupAsync(
            scope,
            Current with { BackendPort = backendPort },
            password,
            cancellationToken).ConfigureAwait(false);
        if (result.IsReady) {
            // When AfterReadySetup is unbound, served is false and the result is
            // ReadyDownloadsOnly.
            var served = AfterReadySetup?.Invoke(result) ?? false;
            return new RemoteDesktopSetupApplyResult(
                served ? RemoteDesktopSetupReason.Ready : RemoteDesktopSetupReason.ReadyDownloadsOnly,
                result);
        }
        // Maps the reason code recorded by CompleteSetupAsync or Persist to a panel reason. Probe
        // reason codes and any other value fall to BackendFailed.
        var reason = result.ReasonCode switch {
            "protected_store_unavailable" => RemoteDesktopSetupReason.ProtectedStoreUnavailable,
            "configuration_write_failed" => RemoteDesktopSetupReason.ConfigurationWriteFailed,
            "offer_malformed" => RemoteDesktopSetupReason.InvalidInput,
            _ => RemoteDesktopSetupReason.BackendFailed,
        };
        return new RemoteDesktopSetupApplyResult(reason, result);
    }

    /// <summary>
    /// Finishes first-time backend setup only after both storage of the backend
    /// secret in the protected store and a probe with that secret succeed.
    /// Plaintext never enters the configuration model.
    /// </summary>
    public async Task<RemoteDesktopSetupResult> CompleteSetupAsync(
        RemoteDesktopCredentialScope scope,
        RemoteDesktopBackendConfiguration configuration,
        string backendCredential,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(backendCredential);

        // Without protected storage the secret has nowhere to go, so setup stops before any store
        // write and the backend is marked disabled.
        if (!_credentials.IsProtected) {
            return Persist(configuration with {
                Enabled = false,
                CredentialStored = false,
                LastReasonCode = "protected_store_unavailable",
            }, RemoteDesktopState.SetupRequired);
        }
        // Unlike the other refusals in this method, this branch leaves the existing Enabled value
        // as it was.
        if (!scope.IsValid || !configuration.IsPortValid || backendCredential.Length == 0) {
            return Persist(configuration with {
                CredentialStored = false,
                LastReasonCode = "offer_malformed",
            }, RemoteDesktopState.SetupRequired);
        }
        // A failed store write keeps the prior CredentialStored flag, since an earlier secret may
        // still be present.
        if (!_credentials.Write(scope, backendCredential)) {
            return Persist(configuration with {
                Enabled = false,
                CredentialStored = configuration.CredentialStored,
                LastReasonCode = "protected_store_unavailable",
            }, RemoteDesktopState.SetupRequired);
        }

        // The probe uses the secret passed in, not a read-back from the store.
        var result = await _backendClient
            .ProbeAsync(configuration.Endpoint, backendCredential, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Authenticated) {
            // A rejected secret is removed so an unverified credential is not left stored. If the
            // removal can't be confirmed, CredentialStored stays true and the outcome is reported
            // as a store failure instead of the probe's reason.
            if (!TryClearCredential(scope)) {
                return Persist(configuration with {
                    Enabled = false,
                    CredentialStored = true,
                    LastReasonCode = "protected_store_unavailable",
                    LastProbedUtc = DateTimeOffset.UtcNow,
                }, RemoteDesktopState.SetupRequired);
            }
            return Persist(configuration with {
                Enabled = false,
                CredentialStored = false,
                LastReasonCode = result.ReasonCode,
                LastProbedUtc = DateTimeOffset.UtcNow,
            }, result.ToCapabilityState());
        }
        // This is the only path in this method that sets Enabled true, and it is reached only
        // after both the store write and an authenticated probe succeed.
        return Persist(configuration with {
            Enabled = true,
            CredentialStored = true,
            LastReasonCode = "ok",
            LastProbedUtc = DateTimeOffset.UtcNow,
        }, RemoteDesktopState.Ready);
    }

    public async Task<RemoteDesktopSetupResult> ProbeAsync(
        RemoteDesktopCredentialScope scope,
        CancellationToken cancellationToken)
    {
        var configuration = _readConfiguration();
        // A disabled backend is reported without writing the configuration or touching the store.
        if (!configuration.Enabled) {
            return new RemoteDesktopSetupResult(
                RemoteDesktopState.Disabled, "disabled", configuration);
        }
        // None of the refusals below change Enabled. Each records a reason code and reports
        // SetupRequired.
        if (!_credentials.IsProtected) {
            return Persist(configuration with {
                LastReasonCode = "protected_store_unavailable",
            }, RemoteDesktopState.SetupRequired);
        }
        if (!configuration.IsPortValid) {
            return Persist(configuration with {
                LastReasonCode = "setup_required",
            }, RemoteDesktopState.SetupRequired);
        }

        var read = _credentials.ReadCredential(scope);
        // On a custody failure CredentialStored is left as it was; only a missing secret clears
        // it.
        if (read.IsCustodyFailure) {
            return Persist(configuration with {
                LastReasonCode = "protected_store_unavailable",
            }, RemoteDesktopState.SetupRequired);
        }
        if (!read.HasCredential) {
            return Persist(configuration with {
                CredentialStored = false,
                LastReasonCode = "credential_missing",
            }, RemoteDesktopState.SetupRequired);
        }
        var result = await _backendClient
            .ProbeAsync(configuration.Endpoint, read.Value!, cancellationToken)
            .ConfigureAwait(false);
        // The probe outcome never changes Enabled here; the reported state comes from
        // result.ToCapabilityState().
        return Persist(configuration with {
            CredentialStored = true,
            LastReasonCode = result.ReasonCode,
            LastProbedUtc = DateTimeOffset.UtcNow,
        }, result.ToCapabilityState());
    }

    /// <summary>
    /// Shortcut over ReadCredentialDetailed that keeps only the value.
    /// </summary>
    public string? TryReadCredential(RemoteDesktopCredentialScope scope) =>
        ReadCredentialDetailed(scope).Value;

    public RemoteDesktopCredentialRead ReadCredentialDetailed(
        RemoteDesktopCredentialScope scope)
    {
        // An unprotected store reports Unavailable and an invalid scope reports Missing, and
        // neither case queries the store.
        if (!_credentials.IsProtected) {
            return RemoteDesktopCredentialRead.Unavailable;
        }
        return scope.IsValid
            ? _credentials.ReadCredential(scope)
            : RemoteDesktopCredentialRead.Missing;
    }

    public RemoteDesktopSetupResult Disable(
        RemoteDesktopCredentialScope scope, string reasonCode)
    {
        var configuration = _readConfiguration();
        // Without a valid scope the secret can't be located, so the backend is disabled and
        // CredentialStored is kept as it was.
        if (!scope.IsValid) {
            return Persist(configuration with {
                Enabled = false,
                CredentialStored = configuration.CredentialStored,
                LastReasonCode = "offer_malformed",
            }, RemoteDesktopState.SetupRequired);
        }
        var read = _credentials.ReadCredential(scope);
        // If the store can't be read, the secret may still exist, so CredentialStored is set true.
        if (read.IsCustodyFailure) {
            return Persist(configuration with {
                Enabled = false,
                CredentialStored = true,
                LastReasonCode = "protected_store_unavailable",
            }, RemoteDesktopState.SetupRequired);
        }
        // Clearing is attempted only when a secret was found. Any other status that is not a
        // custody failure goes straight to the disabled result.
        if (read.Status == RemoteDesktopCredentialReadStatus.Found
            && !TryClearCredential(scope)) {
            return Persist(configuration with {
                Enabled = false,
                CredentialStored = true,
                LastReasonCode = "protected_store_unavailable",
            }, RemoteDesktopState.SetupRequired);
        }
        // The caller's reasonCode is recorded only on this path, after the secret is confirmed
        // absent or cleared.
        return Persist(configuration with {
            Enabled = false,
            CredentialStored = false,
            LastReasonCode = reasonCode,
        }, RemoteDesktopState.Disabled);
    }

    private bool TryClearCredential(RemoteDesktopCredentialScope scope)
    {
        // Success needs all three: a valid scope, Clear returning true, and a read-back reporting
        // Missing. A Clear that reports success while the secret is still readable counts as
        // failure.
        return scope.IsValid
            && _credentials.Clear(scope)
            && _credentials.ReadCredential(scope).Status
                == RemoteDesktopCredentialReadStatus.Missing;
    }

    public static RemoteDesktopCapability BuildCapability(
        RemoteDesktopState state,
        string reasonCode,
        RemoteDesktopBackendConfiguration configuration,
        int activeSessionCount)
    {
        // ProtocolVersion, ViewerGatewayVersion and ManagedAuthorization are fixed values. A
        // Disabled state nulls BackendKind and BackendProfileId, so no backend is advertised.
        return new RemoteDesktopCapability(
            ProtocolVersion: 2,
            State: state.ToWire(),
            BackendKind: state == RemoteDesktopState.Disabled ? null : "standard_vnc",
            ViewerGatewayVersion: 1,
            ManagedAuthorization: true,
            ActiveSessionCount: activeSessionCount,
            ReasonCode: reasonCode,
            BackendProfileId: state == RemoteDesktopState.Disabled ? null : configuration.BackendId);
    }

    private RemoteDesktopSetupResult Persist(
        RemoteDesktopBackendConfiguration configuration,
        RemoteDesktopState state)
    {
        try {
            _writeConfiguration(configuration);
            // A successful write re-arms the one-time notice.
            Interlocked.Exchange(ref _configurationWriteFailureReported, 0);
            return new RemoteDesktopSetupResult(state, configuration.LastReasonCode, configuration);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // Exchange returns the old value, so only the first failure after a success sends the
            // notice.
            if (Interlocked.Exchange(ref _configurationWriteFailureReported, 1) == 0) {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Remote Desktop configuration could not be saved; readiness or durable disablement was not confirmed.",
                    "launcher-remote-desktop",
                    "remote-desktop-configuration-write-failed");
            }
            // The returned configuration was not saved. It is the attempted one with Enabled
            // forced false and the write-failure reason, so callers don't treat it as ready.
            // Exceptions other than IO or access errors propagate.
            return new RemoteDesktopSetupResult(
                RemoteDesktopState.SetupRequired,
                "configuration_write_failed",
                configuration with {
                    Enabled = false,
                    LastReasonCode = "configuration_write_failed",
                });
        }
    }

    /// <summary>
    /// Uses default JsonSerializer options, the same call RemoteDesktopConfigurationFile uses for
    /// the file.
    /// </summary>
    public static string Serialize(RemoteDesktopBackendConfiguration configuration) =>
        System.Text.Json.JsonSerializer.Serialize(configuration);
}
