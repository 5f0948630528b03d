using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// The clipboard-content preview inside one transfer row's details. <see cref="Configure"/> makes it
/// visible with a loader; the content is fetched once, the first time the row is expanded, and is
/// dropped again by <see cref="Retire"/> or when the account it was loaded for ends.
/// </summary>
public sealed partial class ClipboardHistoryPreviewState : ObservableObject
{
    private Func<CancellationToken, Task<ClipboardHistoryPreview>>? _load;
    private CancellationToken _accountToken;
    private CancellationTokenSource? _loading;
    private ClipboardHistoryPreview? _preview;
    private bool _loaded;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _text;

    [ObservableProperty]
    private Bitmap? _image;

    [ObservableProperty]
    private bool _isTruncated;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>Shows the preview and sets how its content is loaded. Content loaded before is dropped.
    /// <paramref name="accountToken"/> ends with the account session the content belongs to.</summary>
    public void Configure(Func<CancellationToken, Task<ClipboardHistoryPreview>> load, CancellationToken accountToken)
    {
        ArgumentNullException.ThrowIfNull(load);
        ClearContent();
        _load = load;
        _accountToken = accountToken;
        _loaded = false;
        IsVisible = true;
        Relocalize();
    }

    /// <summary>Loads the content the first time the row is expanded; collapsing keeps what was loaded.</summary>
    public async Task SetExpandedAsync(bool expanded)
    {
        if (!expanded || !IsVisible || _loaded || _loading is not null || _load is null)
            return;
        var load = _load;
        var loading = CancellationTokenSource.CreateLinkedTokenSource(_accountToken);
        _loading = loading;
        bool cancelled = false;
        IsLoading = true;
        Relocalize();
        ClipboardHistoryPreview? preview = null;
        try
        {
            preview = await load(loading.Token);
        }
        catch (OperationCanceledException)
        {
            preview = null;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException)
        {
            preview = null;
        }
        finally
        {
            cancelled = loading.IsCancellationRequested;
            if (ReferenceEquals(_loading, loading))
            {
                _loading = null;
                IsLoading = false;
            }
            loading.Dispose();
        }
        // A retire or reconfigure while loading wins; the late result is discarded.
        if (!IsVisible || cancelled || !ReferenceEquals(_load, load))
        {
            preview?.Dispose();
            return;
        }
        _loaded = preview is { Available: true };
        Show(preview);
    }

    /// <summary>Hides the preview and drops its content and any load in flight.</summary>
    public void Retire()
    {
        _loading?.Cancel();
        _loading = null;
        IsLoading = false;
        _load = null;
        _loaded = false;
        ClearContent();
        IsVisible = false;
    }

    /// <summary>Re-reads the status line in the current language.</summary>
    public void Relocalize()
    {
        StatusText = IsLoading
            ? Loc.T("Transfers_ClipboardPreview_Loading")
            : _loaded
                ? (IsTruncated ? Loc.T("Transfers_ClipboardPreview_Truncated") : string.Empty)
                : _preview is not null ? Loc.T("Transfers_ClipboardPreview_Unavailable") : string.Empty;
    }

    private void Show(ClipboardHistoryPreview? preview)
    {
        ClearContent();
        _preview = preview ?? ClipboardHistoryPreview.Unavailable();
        Text = _preview.Text;
        IsTruncated = _preview.Truncated;
        if (_preview.ImagePng is { Length: > 0 } png)
        {
            try
            {
                using var stream = new MemoryStream(png, writable: false);
                Image = new Bitmap(stream);
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException)
            {
                Image = null;
            }
        }
        Relocalize();
    }

    private void ClearContent()
    {
        Text = null;
        var image = Image;
        Image = null;
        image?.Dispose();
        IsTruncated = false;
        _preview?.Dispose();
        _preview = null;
    }
}
