using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Asks the relay whether a newer launcher is published (<c>GET {api}/update/check</c> with this
/// build's version and platform), at start and then every few hours, and publishes the answer as
/// properties the update banner binds to. A failed check keeps the last answer.
/// </summary>
public sealed class UpdateChecker : INotifyPropertyChanged, IDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly string _apiBaseUrl;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _stop = new();
    private Timer? _timer;
    private int _checking;

    private bool _updateAvailable;
    private bool _directUpdateAvailable;
    private string _latestVersion = string.Empty;
    private bool _mandatory;
    private string _downloadUrl = string.Empty;
    private string _releasePageUrl = string.Empty;
    private string _releaseNotes = string.Empty;
    private bool _microsoftStoreAvailable;
    private string _microsoftStoreVersion = string.Empty;
    private string _microsoftStoreUrl = string.Empty;
    private bool _microsoftStorePreferred;

    public UpdateChecker(string apiBaseUrl, TimeSpan? interval = null)
    {
        _apiBaseUrl = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        _interval = interval ?? DefaultInterval;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool UpdateAvailable { get => _updateAvailable; private set => Set(ref _updateAvailable, value); }
    /// <summary>A download or release page exists to update from outside the Store.</summary>
    public bool DirectUpdateAvailable { get => _directUpdateAvailable; private set => Set(ref _directUpdateAvailable, value); }
    public string LatestVersion { get => _latestVersion; private set => Set(ref _latestVersion, value); }
    public bool Mandatory { get => _mandatory; private set => Set(ref _mandatory, value); }
    public string DownloadUrl { get => _downloadUrl; private set => Set(ref _downloadUrl, value); }
    public string ReleasePageUrl { get => _releasePageUrl; private set => Set(ref _releasePageUrl, value); }
    public string ReleaseNotes { get => _releaseNotes; private set => Set(ref _releaseNotes, value); }
    public bool MicrosoftStoreAvailable { get => _microsoftStoreAvailable; private set => Set(ref _microsoftStoreAvailable, value); }
    public string MicrosoftStoreVersion { get => _microsoftStoreVersion; private set => Set(ref _microsoftStoreVersion, value); }
    public string MicrosoftStoreUrl { get => _microsoftStoreUrl; private set => Set(ref _microsoftStoreUrl, value); }
    public bool MicrosoftStorePreferred { get => _microsoftStorePreferred; private set => Set(ref _microsoftStorePreferred, value); }

    /// <summary>
    /// The page that installs the update: the Microsoft Store listing where the store is preferred and
    /// available, else the release page, else the direct download; empty when the check found none.
    /// </summary>
    public string UpdatePageUrl =>
        MicrosoftStorePreferred && MicrosoftStoreAvailable && !string.IsNullOrWhiteSpace(MicrosoftStoreUrl)
            ? MicrosoftStoreUrl
            : !string.IsNullOrWhiteSpace(ReleasePageUrl) ? ReleasePageUrl : DownloadUrl;

    /// <summary>Checks now and then every interval until disposed; a second call does nothing.</summary>
    public void Start()
    {
        if (_timer is not null || _stop.IsCancellationRequested || _apiBaseUrl.Length == 0)
            return;
        _timer = new Timer(_ => _ = CheckNowAsync(), null, TimeSpan.Zero, _interval);
    }

    /// <summary>One check; overlapping calls are skipped. False when the relay could not answer.</summary>
    public async Task<bool> CheckNowAsync()
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1)
            return false;
        try
        {
            using var client = ClientVersionInfo.CreateStrictPooledRelayClient();
            client.Timeout = RequestTimeout;
            var url = $"{_apiBaseUrl}/update/check?platform={Uri.EscapeDataString(PlatformRid())}"
                + $"&version={Uri.EscapeDataString(ClientVersionInfo.Version)}";
            var payload = await client.GetFromJsonAsync<UpdateCheckPayload>(url, _stop.Token).ConfigureAwait(false);
            if (payload is null)
                return false;
            Apply(payload);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            DiagLog.Warn("UPDATE", "update check failed: " + ex.GetType().Name);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private void Apply(UpdateCheckPayload payload)
    {
        var download = (payload.DownloadUrl ?? string.Empty).Trim();
        var page = FirstNonEmpty(payload.InstallPageUrl, payload.RecoveryUrl);
        DownloadUrl = download;
        ReleasePageUrl = page;
        ReleaseNotes = (payload.ReleaseNotes ?? string.Empty).Trim();
        LatestVersion = FirstNonEmpty(payload.TargetVersion, payload.LatestVersion);
        Mandatory = payload.UpdateAvailable && payload.Mandatory;
        MicrosoftStoreUrl = (payload.MicrosoftStoreUrl ?? string.Empty).Trim();
        MicrosoftStoreVersion = (payload.MicrosoftStoreVersion ?? string.Empty).Trim();
        MicrosoftStoreAvailable = payload.MicrosoftStoreAvailable;
        MicrosoftStorePreferred = payload.MicrosoftStoreAvailable && payload.MicrosoftStorePreferred;
        DirectUpdateAvailable = download.Length > 0 || page.Length > 0;
        // Set last: the banner re-reads every property when this one changes.
        UpdateAvailable = payload.UpdateAvailable;
    }

    private static string FirstNonEmpty(string? preferred, string? fallback)
        => !string.IsNullOrWhiteSpace(preferred) ? preferred.Trim() : (fallback ?? string.Empty).Trim();

    /// <summary>The runtime identifier the release feed is keyed by, e.g. linux-x64 or osx-arm64.</summary>
    private static string PlatformRid()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        return os + "-" + arch;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested)
            return;
        _stop.Cancel();
        _timer?.Dispose();
        _timer = null;
        _stop.Dispose();
    }
}
