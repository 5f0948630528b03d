/*
 * Holds raw sync, device, transfer and clipboard signals and derives five screen states from them
 * for data-bound UI. Every public setter stores its inputs and calls Recompute. Recompute
 * reassigns all five states, taking a forced override where one is set and the matching Compute
 * method otherwise. The private property setters raise PropertyChanged only when a value actually
 * changes. The error code and message are notifying properties of their own and also feed the
 * dashboard and tray states. This class has no timer or lock, so states change only when a setter
 * runs.
 */
using System.ComponentModel;

namespace VellaTor.Launcher.Cross.State
{
    public sealed class SyncStateManager : INotifyPropertyChanged
    {
        private SyncDashboardState _dashboardState;
        private DevicesScreenState _devicesState;
        private TransfersState _transfersState;
        /// <summary>
        /// Clipboard starts as Empty. The other four state fields hold their type's default until
        /// the first setter call runs Recompute.
        /// </summary>
        private ClipboardTabState _clipboardState = ClipboardTabState.Empty;
        private MenubarTrayState _trayState;

        private string? _currentErrorCode;
        private string? _currentErrorMessage;

        private bool _agentRunning;
        private bool _agentStarting;
        private bool _isOffline;
        private bool _isPaused;
        private bool _isOverQuota;
        private int _peerCount;
        private int _queueCount;
        private int _transferCount;
        private int _clipCount;
        private bool _clipboardOffline;
        private bool _clipboardError;
        private bool _devicesLoading;
        private bool _devicesError;
        private bool _transfersLoading;
        private DateTimeOffset? _lastSyncAt;
        /// <summary>
        /// A non-null override wins over the computed value in Recompute; null means that state is
        /// computed.
        /// </summary>
        private SyncDashboardState? _forceDashboard;
        private DevicesScreenState? _forceDevices;
        private TransfersState? _forceTransfers;
        private ClipboardTabState? _forceClipboard;
        private MenubarTrayState? _forceTray;

        public event PropertyChangedEventHandler? PropertyChanged;

        public SyncDashboardState DashboardState
        {
            get => _dashboardState;
            private set
            {
                // The change check stops repeated setter calls with unchanged inputs from raising
                // PropertyChanged for every state.
                if (_dashboardState != value)
                {
                    _dashboardState = value;
                    Notify(nameof(DashboardState));
                }
            }
        }

        public DevicesScreenState DevicesState
        {
            get => _devicesState;
            private set
            {
                if (_devicesState != value)
                {
                    _devicesState = value;
                    Notify(nameof(DevicesState));
                }
            }
        }

        public TransfersState TransfersState
        {
            get => _transfersState;
            private set
            {
                if (_transfersState != value)
                {
                    _transfersState = value;
                    Notify(nameof(TransfersState));
                }
            }
        }

        public ClipboardTabState ClipboardState
        {
            get => _clipboardState;
            private set
            {
                if (_clipboardState != value)
                {
                    _clipboardState = value;
                    Notify(nameof(ClipboardState));
                }
            }
        }

        public MenubarTrayState TrayState
        {
            get => _trayState;
            private set
            {
                if (_trayState != value)
                {
                    _trayState = value;
                    Notify(nameof(TrayState));
                }
            }
        }

        public string? CurrentErrorCode
        {
            get => _currentErrorCode;
            private set
            {
                if (_currentErrorCode != value)
                {
                    _currentErrorCode = value;
                    Notify(nameof(CurrentErrorCode));
                }
            }
        }

        public string? CurrentErrorMessage
        {
            get => _currentErrorMessage;
            private set
            {
                if (_currentErrorMessage != value)
                {
                    _currentErrorMessage = value;
                    Notify(nameof(CurrentErrorMessage));
                }
            }
        }

        /// <summary>
        /// Both agent flags are stored before a single Recompute, so no in-between combination is
        /// published.
        /// </summary>
        public void SetAgentStatus(bool running, bool starting)
        {
            _agentRunning = running;
            _agentStarting = starting;
            Recompute();
        }

        public void SetOffline(bool offline)
        {
            _isOffline = offline;
            Recompute();
        }

        public void SetPaused(bool paused)
        {
            _isPaused = paused;
            Recompute();
        }

        public void SetOverQuota(bool overQuota)
        {
            _isOverQuota = overQuota;
            Recompute();
        }

        /// <summary>
        /// The error properties notify first, and only then can Recompute notify DashboardState and
        /// TrayState, so listeners see the new error text before the derived states move.
        /// </summary>
        public void SetError(string errorCode, string? errorMessage)
        {
            CurrentErrorCode = errorCode;
            CurrentErrorMessage = errorMessage;
            Recompute();
        }

        public void ClearError()
        {
            CurrentErrorCode = null;
            CurrentErrorMessage = null;
            Recompute();
        }

        public void SetPeerCount(int count)
        {
            _peerCount = count;
            Recompute();
        }

        public void SetQueueCount(int count)
        {
            _queueCount = count;
            Recompute();
        }

        public void SetLastSyncAt(DateTimeOffset? at)
        {
            _lastSyncAt = at;
            Recompute();
        }

        public void SetTransferCount(int count)
        {
            _transferCount = count;
            Recompute();
        }

        public void SetTransfersLoading(bool loading)
        {
            _transfersLoading = loading;
            Recompute();
        }

        public void SetDevicesLoading(bool loading)
        {
            _devicesLoading = loading;
            Recompute();
        }

        public void SetDevicesError(bool error)
        {
            _devicesError = error;
            Recompute();
        }

        public void SetClipCount(int count)
        {
            _clipCount = count;
            Recompute();
        }
        public void SetClipboardOffline(bool offline)
        {
            _clipboardOffline = offline;
            Recompute();
        }

        public void SetClipboardError(bool error)
        {
            _clipboardError = error;
            Recompute();
        }

        /// <summary>
        /// Every override is replaced on each call. ForceState(dashboard: x) forces the dashboard
        /// and also clears any earlier device, transfer, clipboard or tray override.
        /// </summary>
        public void ForceState(
            SyncDashboardState? dashboard = null,
            DevicesScreenState? devices = null,
            TransfersState? transfers = null,
            ClipboardTabState? clipboard = null,
            MenubarTrayState? tray = null)
        {
            _forceDashboard = dashboard;
            _forceDevices = devices;
            _forceTransfers = transfers;
            _forceClipboard = clipboard;
            _forceTray = tray;
            Recompute();
        }

        public void ClearForceOverrides()
        {
            _forceDashboard = null;
            _forceDevices = null;
            _forceTransfers = null;
            _forceClipboard = null;
            _forceTray = null;
            Recompute();
        }

        private void Recompute()
        {
            // The order of these assignments sets the order of PropertyChanged events: dashboard,
            // devices, transfers, clipboard, tray.
            DashboardState = _forceDashboard ?? ComputeDashboard();
            DevicesState = _forceDevices ?? ComputeDevices();
            TransfersState = _forceTransfers ?? ComputeTransfers();
            ClipboardState = _forceClipboard ?? ComputeClipboard();
            TrayState = _forceTray ?? ComputeTray();
        }

        private SyncDashboardState ComputeDashboard()
        {
            // Checks run in priority order and the first match wins. An agent that is starting and
            // not yet running shows Loading even when an error is set. After that, an error beats
            // offline, quota and pause. For example, running with 3 peers, queue 0 and the last
            // sync 20 s ago gives Idle. The same with the last sync 90 s ago, or with no last
            // sync, gives Populated.
            if (_agentStarting && !_agentRunning) return SyncDashboardState.Loading;
            if (!string.IsNullOrEmpty(_currentErrorCode)) return SyncDashboardState.Error;
            if (_isOffline) return SyncDashboardState.Offline;
            if (_isOverQuota) return SyncDashboardState.OverQuota;
            if (_isPaused) return SyncDashboardState.Paused;
            // Reached when the agent is neither running nor starting and no error, offline, quota
            // or pause flag is set.
            if (!_agentRunning) return SyncDashboardState.Loading;
            if (_peerCount == 0) return SyncDashboardState.Empty;
            // The 60-second window is measured against the clock only when Recompute runs, so Idle
            // does not turn into Populated until some setter triggers another Recompute.
            if (_queueCount == 0 && _lastSyncAt.HasValue &&
                (DateTimeOffset.UtcNow - _lastSyncAt.Value).TotalSeconds < 60)
                return SyncDashboardState.Idle;
            return SyncDashboardState.Populated;
        }

        private DevicesScreenState ComputeDevices()
        {
            // Devices depend only on their own loading and error flags and the shared peer count,
            // not on agent status.
            if (_devicesLoading) return DevicesScreenState.Loading;
            if (_devicesError) return DevicesScreenState.Error;
            if (_peerCount == 0) return DevicesScreenState.Empty;
            return DevicesScreenState.Populated;
        }

        private TransfersState ComputeTransfers()
        {
            if (_transfersLoading) return TransfersState.Loading;
            if (_transferCount == 0) return TransfersState.Empty;
            return TransfersState.Populated;
        }

        private ClipboardTabState ComputeClipboard()
        {
            // Error outranks offline, so with both flags set the result is Error.
            if (_clipboardError) return ClipboardTabState.Error;
            if (_clipboardOffline) return ClipboardTabState.Offline;
            if (_clipCount == 0) return ClipboardTabState.Empty;
            return ClipboardTabState.Stream;
        }

        private MenubarTrayState ComputeTray()
        {
            // The tray ignores agent status and over-quota, so with no error, offline or pause it
            // reports Healthy.
            if (!string.IsNullOrEmpty(_currentErrorCode)) return MenubarTrayState.Error;
            if (_isOffline) return MenubarTrayState.Offline;
            if (_isPaused) return MenubarTrayState.Paused;
            return MenubarTrayState.Healthy;
        }

        private void Notify(string name)
        {
            // Handlers run synchronously on whichever thread called the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
