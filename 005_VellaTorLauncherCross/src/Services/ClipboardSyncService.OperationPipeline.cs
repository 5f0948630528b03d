using System.Net.Http;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The service's state, its constructor and the one-slot operation pipeline every clipboard
/// action runs through: an operation is opened with <see cref="BeginClipboardOperation"/>,
/// admitted into the single slot, and checked for currency (enable generation, session
/// generation, account) after every await.
/// </summary>
public sealed partial class ClipboardSyncService
{
    private const string ContentTypeText = ClipboardE2e.ContentTypeText;
    private const string ContentTypeImagePng = ClipboardE2e.ContentTypeImagePng;

    private const string OperationReadLocalClipboard = "read_local_clipboard";
    private const string OperationPollLatestClipboard = "poll_latest_clipboard";
    private const string OperationReadLatestPayload = "read_latest_payload";
    private const string OperationPublishClipboard = "publish_clipboard";
    private const string OperationApplyRemoteClipboard = "apply_remote_clipboard";
    private const string OperationRegisterClipboardSession = "register_clipboard_session";
    private const string OperationRefreshClipboardSession = "refresh_clipboard_session";

    /// <summary>The relay capability that offers the clipboard long-poll.</summary>
    private const string ClipboardLongPollCapability = "clipboard-longpoll-v1";

    /// <summary>Readbacks of an applied image before it counts as not applied.</summary>
    private const int ImageApplyVerificationAttempts = 3;

    /// <summary>How often the tick timer fires; a tick still waits for its one-second cadence.</summary>
    private static readonly TimeSpan TickTimerInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>Longest an operation waits for the slot before it gives up as superseded.</summary>
    private static readonly TimeSpan DefaultAdmissionWait = TimeSpan.FromSeconds(60);

    // ----- Collaborators -----
    private readonly ISettingsService _settings;
    private readonly AuthTokenService _auth;
    private readonly FolderKeyStore _keyStore;
    private readonly Func<IClipboard?> _clipboardResolver;
    private readonly Action<string> _log;
    private readonly Action<string, string> _showToast;
    private readonly Action<string, string> _showArrivalToast;
    private readonly Action<bool, string?>? _setRelayHealth;
    private readonly Action? _onAuthDeadEnd;
    private readonly string _platformToken = LauncherHelpers.GetPlatformToken();
    private readonly string _platformName;
    private readonly DispatcherTimer _timer;
    private readonly TargetedClipboardSendService _targetedClipboardSend;
    private readonly ClipboardEnvelopeAcknowledgementCache _envelopeAcknowledgementCache = new();
    private readonly DiagNoticeEpisode _clipboardKeyStoreEpisode = new();
    private readonly DiagNoticeEpisode _clipboardPublishEncryptionEpisode = new();
    private readonly StateChangeNotice _principalUnresolvedNotice = new();
    private readonly ClipboardSyncErrorThrottle _syncErrorThrottle = new();
    private MacAppNapGuard AppNapGuard { get; } = MacAppNapGuard.ForCurrentPlatform();

    // ----- HTTP -----
    private HttpClient _httpClient;
    private HttpClient _maintenanceHttpClient;
    private HttpClient? _longPollHttpClient;
    private Func<HttpClient>? _httpClientFactoryForQa;
    private HttpMessageHandler? _registerTransportForQa;
    private Func<IClipboard, Task<string?>>? _appliedClipboardTextReaderForQa;

    // ----- Operation pipeline -----
    private readonly object _automaticConsentGate = new();
    private readonly SemaphoreSlim _clipboardOperationSlot = new(1, 1);
    private readonly AsyncLocal<LocalClipboardOperation?> _clipboardOperation = new();
    private readonly AsyncLocal<CancellationToken> _maintenanceCancellation = new();
    private long _automaticRunGeneration;
    private long _clipboardSessionGeneration;
    private long _clipboardAppliedGeneration;
    private int _syncInProgress;

    // ----- Tick cadence and backoff -----
    private DateTime _nextClipboardTickDueUtc = DateTime.MinValue;
    private DateTime _clipboardBackoffUntil = DateTime.MinValue;
    private int _consecutiveConnectivityFailures;
    private int _consecutivePollTimeouts;
    private int _consecutiveAuthFailures;
    private int _unauthorizedSinceAuthSuccess;
    private bool _connectivityRetryScheduled;
    private bool _deviceRevokedSignaled;
    private bool _authDeadEndSignaled;
    private bool _signInNoticeLogged;
    private bool _clipboardRouteMissingReported;
    private DateTime _lastDeviceMismatchHealUtc = DateTime.MinValue;
    private long _originSuppressionLogAt;
    private DateTime _lastClipboardHintAtUtc = DateTime.MinValue;

    // ----- Session and identity -----
    private string _effectiveDeviceId = string.Empty;
    private string? _serverAccountUserId;
    private bool _accountBindingEstablished;
    private string? _rejectedApiToken;
    private DateTime _sessionPersistRetryUtc = DateTime.MinValue;
    private bool _sessionPersistGaveUp;
    private int _consecutiveSessionPersistRefusals;
    private int _consecutivePermanentSessionPersistRefusals;
    private int _consecutiveOwnerStampRefusals;
    private DateTime _ownerStampReportUtc = DateTime.MinValue;
    private DateTime _supersededStoreReportUtc = DateTime.MinValue;

    // ----- E2E policy and keys -----
    private ClipboardE2ePolicyDto? _policy;
    private DateTime _policyFetchedAtUtc = DateTime.MinValue;
    private DateTime _policyRetryNotBeforeUtc = DateTime.MinValue;
    private string? _policyReadinessFailure;
    private int _consecutivePolicyReadFailures;
    private long _policyRefreshedForEventId;
    private string? _publishedDeviceE2ePublicKey;
    private long _publishedDeviceE2eBackendGeneration = -1;
    private bool _deviceCustodyUnavailable;
    private int _accountKeyConflictVersion;
    private DateTime _accountKeyConflictSinceUtc = DateTime.MinValue;
    private int _keylessVersion;
    private DateTime _keylessSinceUtc = DateTime.MinValue;
    private DateTime _lastRekeyAttemptUtc = DateTime.MinValue;
    private DateTime _enableCandidateSinceUtc = DateTime.MinValue;
    private DateTime _lastEnableAttemptUtc = DateTime.MinValue;
    private DateTime _nextCandidatePolicyRefreshUtc = DateTime.MinValue;
    private DateTime _nextDisabledE2ePreparationUtc = DateTime.MinValue;
    private DateTime _nextReadyMaintenanceUtc = DateTime.MinValue;
    private Task _readyMaintenanceTask = Task.CompletedTask;
    private CancellationTokenSource? _readyMaintenanceCancellation;

    // ----- Local capture and publication -----
    private string _lastLocalClipboardHash = string.Empty;
    private string _lastAppliedRemoteHash = string.Empty;
    private ClipboardPublishAttempt? _pendingLocalPublish;
    private LocalPublication? _lastLocalPublication;
    private (string SnapshotKey, DateTime Since)? _senderNotReadySince;
    private DateTime? _heldPublishSinceUtc;
    private string? _heldPublishSnapshotKey;
    private DateTime _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
    private ClipboardRevision? _processedLocalRevision;
    private long _processedOwnRevision;
    private ClipboardRevision? _tooLargeRevision;
    private long _tooLargeOwnRevision;
    private bool _tooLargeReadSkipped;
    private string? _tooLargeNoticeKey;
    private string _lastFailedImageSignature = string.Empty;
    private DateTime _imageConversionRetryAtUtc = DateTime.MinValue;

    // ----- Post-enable baseline -----
    private bool _baselineLocalClipboardOnNextRead;
    private ClipboardRevision? _baselineArmedRevision;
    private DateTime _baselineArmedAtUtc = DateTime.MinValue;
    private ClipboardSharingPolicy.PostEnableFingerprint? _postEnableBaseline;
    private long _postEnableArmingEpoch;
    private int _postEnableCaptureInFlight;
    private int _postEnableCaptureFailures;
    private DateTime _postEnableCaptureRetryNotBeforeUtc = DateTime.MinValue;

    // ----- Remote events -----
    private long _lastClipboardEventId;
    private long _undecryptableEventId;
    private int _undecryptableEventAttempts;
    private long _undecryptableFirstSeenEventId;
    private DateTime _undecryptableFirstSeenUtc;

    // ----- Long-poll wake -----
    private readonly object _longPollGate = new();
    private readonly HashSet<string> _longPollFallbackReported = new(StringComparer.Ordinal);
    private CancellationTokenSource _longPollStop = new();
    private bool _longPollAllowed = true;
    private int _longPollArmed;
    private int _longPollWaiting;
    private int _longPollWoke;
    private long _longPollReceiveEpoch;
    private Task? _longPollTask;
    private string? _longPollServerUrl;
    private DateTime _longPollStartedUtc = DateTime.MinValue;
    private DateTime _longPollRetryAfterUtc = DateTime.MinValue;
    private DateTime _lastLatestPollUtc = DateTime.MinValue;
    private (string Server, bool Advertised, DateTime ObservedUtc)? _longPollCapability;
    private ClipboardObservation? _longPollObservation;
    private LongPollContext? _activeLongPollContext;
    private ReceivedPoll? _pendingLongPoll;

    // ----- QA hooks -----
    internal Action? BeforeSessionReadForQa { get; set; }
    internal Action? BeforeHeadersForQa { get; set; }
    internal Action? LocalCaptureStartedForQa { get; set; }
    internal Task? LongPollTaskForQa { get; private set; }
    internal TimeSpan LatestRequestTimeoutForQa { get; set; } = ShortRequestTimeout;

    /// <summary>
    /// Creates the service for one launcher window. Nothing runs until <see cref="Enable"/>: the
    /// tick timer is created stopped. The toasts and the relay-health callback are the window's;
    /// <paramref name="onAuthDeadEnd"/> is raised once when the account session can no longer be
    /// refreshed.
    /// </summary>
    internal ClipboardSyncService(
        ISettingsService settings,
        AuthTokenService auth,
        FolderKeyStore keyStore,
        Func<IClipboard?> clipboardResolver,
        Action<string> log,
        Action<string, string> showToast,
        Action<string, string>? showArrivalToast = null,
        Action<bool, string?>? setRelayHealth = null,
        Action? onAuthDeadEnd = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _keyStore = keyStore ?? throw new ArgumentNullException(nameof(keyStore));
        _clipboardResolver = clipboardResolver ?? throw new ArgumentNullException(nameof(clipboardResolver));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _showToast = showToast ?? throw new ArgumentNullException(nameof(showToast));
        _showArrivalToast = showArrivalToast ?? showToast;
        _setRelayHealth = setRelayHealth;
        _onAuthDeadEnd = onAuthDeadEnd;
        _platformName = OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsLinux() ? "Linux"
            : _platformToken;
        _httpClient = CreateClipboardHttpClient();
        _maintenanceHttpClient = CreateClipboardHttpClient();
        _targetedClipboardSend = new TargetedClipboardSendService(
            (payload, ct) => PostClipboardAsync(_httpClient, ServerUrl, payload, null, requireSameOwner: false, ct));
        _timer = new DispatcherTimer(TickTimerInterval, DispatcherPriority.Background, OnTimerTick);
        _timer.Stop();
    }

    private DateTime ClipboardUtcNow => DateTime.UtcNow;

    /// <summary>The operation the current flow opened; reading it outside one is a programming error.</summary>
    private LocalClipboardOperation CurrentClipboardOperation =>
        _clipboardOperation.Value ?? throw new InvalidOperationException("No clipboard operation is open.");

    /// <summary>
    /// Overrides the interface default: stops automatic sync and waits (within the token) until the
    /// operation slot is free, so no tick from the old account can still enqueue a send.
    /// </summary>
    public async Task<bool> QuiesceForCustodyAsync(CancellationToken cancellationToken)
    {
        Disable();
        Interlocked.Increment(ref _clipboardSessionGeneration);
        if (!await _clipboardOperationSlot.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            return false;
        }
        _clipboardOperationSlot.Release();
        return Volatile.Read(ref _syncInProgress) == 0;
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (!IsEnabled)
        {
            return;
        }
        _ = RunTimerTickAsync();
    }

    private async Task RunTimerTickAsync()
    {
        try
        {
            await TickAsync();
        }
        catch (Exception ex)
        {
            DiagLog.Warn("CLIPBOARD", "tick failed: " + FormatExceptionForLog(ex));
        }
    }

    /// <summary>An automatic run is current while sync stays enabled under the generation it started with.</summary>
    private bool IsAutomaticRunCurrent(long generation)
        => IsEnabled && generation == Interlocked.Read(ref _automaticRunGeneration);

    /// <summary>
    /// Opens an operation for this flow and returns the scope that closes it (releasing the slot
    /// when it was admitted). An automatic operation follows the enable generation; every
    /// operation follows the session generation it was opened under and, when given, the account
    /// check. One opened inside an operation that holds the slot runs under that admission.
    /// </summary>
    private IDisposable BeginClipboardOperation(
        bool automatic = false,
        long? sessionGeneration = null,
        Func<bool>? accountCurrent = null,
        bool allowAutomaticPublish = false,
        bool allowAccountE2eMutation = true,
        TimeSpan? readingTimeoutOverride = null,
        TimeSpan? waitOverride = null)
    {
        var previous = _clipboardOperation.Value;
        var operation = new LocalClipboardOperation(
            this,
            previous,
            automatic,
            Interlocked.Read(ref _automaticRunGeneration),
            sessionGeneration ?? Interlocked.Read(ref _clipboardSessionGeneration),
            accountCurrent,
            allowAutomaticPublish,
            allowAccountE2eMutation,
            readingTimeoutOverride,
            waitOverride ?? DefaultAdmissionWait);
        _clipboardOperation.Value = operation;
        return new ClipboardOperationScope(() =>
        {
            operation.End();
            _clipboardOperation.Value = previous;
        });
    }

    /// <summary>Throws <see cref="OperationCanceledException"/> once the current operation is superseded.</summary>
    private void RequireCurrentClipboardOperation() => CurrentClipboardOperation.Check();

    private Task RequireCurrentClipboardOperationAsync()
    {
        RequireCurrentClipboardOperation();
        return Task.CompletedTask;
    }

    /// <summary>Runs one step of the current operation and checks its currency once the step returns.</summary>
    private async Task<T> GuardClipboardOperationAsync<T>(Func<Task<T>> step)
    {
        RequireCurrentClipboardOperation();
        var result = await step();
        RequireCurrentClipboardOperation();
        return result;
    }

    private async Task GuardClipboardOperationAsync(Func<Task> step)
    {
        RequireCurrentClipboardOperation();
        await step();
        RequireCurrentClipboardOperation();
    }

    /// <summary>Runs local storage work off the UI thread for the current operation, then checks currency.</summary>
    private Task<T> ClipboardStorageAsync<T>(Func<T> read) => CurrentClipboardOperation.RunStorageReadAsync(read);

    private Task<T> ClipboardStorageAsync<T>(Func<Task<T>> read) => CurrentClipboardOperation.RunBackgroundAsync(read);

    private Task ClipboardStorageAsync(Action write)
        => CurrentClipboardOperation.RunStorageReadAsync(() =>
        {
            write();
            return true;
        });

    /// <summary>A parent operation seen from work it started on another flow.</summary>
    private static bool IsReenteredOperationCurrent(LocalClipboardOperation parent) => parent.IsCurrent;

    private static Task<bool> IsReenteredOperationCurrentAsync(LocalClipboardOperation parent) => parent.IsCurrentAsync();

    /// <summary>Records the fingerprint the post-enable baseline compares later reads against.</summary>
    private ClipboardSharingPolicy.PostEnableFingerprint RecordPostEnableBaseline(LocalClipboardSnapshot local, string source)
    {
        var fingerprint = PostEnableFingerprintOf(local);
        _postEnableBaseline = fingerprint;
        DiagLog.Step("CLIPBOARD", $"post-enable baseline recorded: source={source}, armToReadMs={PostEnableArmAgeMs()}");
        return fingerprint;
    }

    /// <summary>Cancels a long-poll request in flight so a receive started before it counts as stale.</summary>
    private void CancelLongPollRequest() => CancelLongPollWake();

    /// <summary>
    /// One admitted clipboard operation. Its currency is the conjunction of its own end, the enable
    /// generation for automatic work, the session generation it was opened under, and the
    /// account check it was given.
    /// </summary>
    private sealed class LocalClipboardOperation(
        ClipboardSyncService owner,
        LocalClipboardOperation? parent,
        bool automatic,
        long runGeneration,
        long sessionGeneration,
        Func<bool>? accountCurrent,
        bool allowAutomaticPublish,
        bool allowAccountE2eMutation,
        TimeSpan? readingTimeout,
        TimeSpan admissionWait)
    {
        private int _admitted;
        private int _ended;

        internal bool IsHistoryOperation => !automatic;

        internal TimeSpan? ReadingTimeout => readingTimeout;

        internal bool CanPublish => allowAutomaticPublish && IsCurrent;

        internal bool IsCurrent =>
            Volatile.Read(ref _ended) == 0
            && (!automatic || owner.IsAutomaticRunCurrent(runGeneration))
            && sessionGeneration == Interlocked.Read(ref owner._clipboardSessionGeneration)
            && (accountCurrent?.Invoke() ?? true);

        internal Task<bool> IsCurrentAsync() => Task.FromResult(IsCurrent);

        internal void Check()
        {
            if (!IsCurrent)
            {
                throw new OperationCanceledException("The clipboard operation was superseded.");
            }
        }

        /// <summary>Checked under the consent gate by callers that are about to change shared memory.</summary>
        internal void CheckMemory() => Check();

        /// <summary>Whether this operation, or the one it was opened inside, holds the slot.</summary>
        private bool HoldsSlot => Volatile.Read(ref _admitted) == 1 || parent?.HoldsSlot == true;

        /// <summary>
        /// Waits for the single operation slot; a superseded or timed-out wait throws. Inside an
        /// operation that holds the slot (the account enable a tick's maintenance starts) there is
        /// nothing to wait for.
        /// </summary>
        internal async Task AdmitAsync()
        {
            Check();
            if (parent?.HoldsSlot == true)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _admitted, 1, 0) != 0)
            {
                return;
            }
            if (!await owner._clipboardOperationSlot.WaitAsync(admissionWait).ConfigureAwait(false))
            {
                Volatile.Write(ref _admitted, 0);
                throw new OperationCanceledException("The clipboard operation slot stayed busy.");
            }
            if (!IsCurrent)
            {
                End();
                throw new OperationCanceledException("The clipboard operation was superseded while waiting.");
            }
        }

        internal async Task<T> RunStorageReadAsync<T>(Func<T> read)
        {
            Check();
            var value = await Task.Run(read).ConfigureAwait(false);
            Check();
            return value;
        }

        internal async Task<T> RunBackgroundAsync<T>(Func<Task<T>> work)
        {
            Check();
            var value = await Task.Run(work).ConfigureAwait(false);
            Check();
            return value;
        }

        internal async Task RunBackgroundAsync(Func<Task> work)
        {
            Check();
            await Task.Run(work).ConfigureAwait(false);
            Check();
        }

        /// <summary>
        /// Runs an account-session write only while this operation is current and allowed to
        /// change account state; the write and the check happen under the consent gate.
        /// </summary>
        internal bool TryMutateAccountSession(Func<bool> mutation)
        {
            lock (owner._automaticConsentGate)
            {
                return allowAccountE2eMutation && IsCurrent && mutation();
            }
        }

        internal void End()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0
                && Interlocked.Exchange(ref _admitted, 0) == 1)
            {
                owner._clipboardOperationSlot.Release();
            }
        }
    }
}
