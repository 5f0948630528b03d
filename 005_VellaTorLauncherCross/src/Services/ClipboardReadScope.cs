using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads a fresh native clipboard transfer for one request and releases
/// platform-owned handles before returning.
/// </summary>
internal sealed class ClipboardReadScope : IDisposable, IAsyncDisposable
{
    private readonly bool _ownsData;

    /// <summary>
    /// Data is handed on to the caller, but it is disposed only when this scope opened it.
    /// </summary>
    private ClipboardReadScope(IAsyncDataTransfer? data, bool ownsData)
    {
        Data = data;
        _ownsData = ownsData;
    }

    internal IAsyncDataTransfer? Data { get; }

    /// <summary>
    /// Indicates whether the native transfer was opened only by this scope.
    /// An application thread must never dispose the cached in-process transfer.
    /// </summary>
    internal bool OwnsData => _ownsData;

    internal static Task<ClipboardReadScope> OpenAsync(IClipboard clipboard) =>
        OpenUnserializedAsync(clipboard);

    /// <summary>
    /// An in-process transfer is reused and never owned. A fresh native read counts as owned unless
    /// it turns out to be the same object as the cached in-process transfer.
    /// </summary>
    internal static async Task<ClipboardReadScope> OpenUnserializedAsync(IClipboard clipboard)
    {
        var data = await clipboard.TryGetInProcessDataAsync();
        if (data is not null)
        {
            return new ClipboardReadScope(data, ownsData: false);
        }

        var fresh = await clipboard.TryGetDataAsync();
        var ownsData = fresh is not null;
        if (ownsData)
        {
            // The platform may give back the cached in-process object from TryGetDataAsync, so
            // ownership is checked by reference to avoid disposing shared state.
            var inProcess = await clipboard.TryGetInProcessDataAsync();
            ownsData = !ReferenceEquals(fresh, inProcess);
        }

        return new ClipboardReadScope(fresh, ownsData);
    }

    /// <summary>
    /// Null Data yields null rather than throwing, so an empty clipboard reads as no value.
    /// </summary>
    internal static Task<T?> ReadValueAsync<T>(IClipboard clipboard, DataFormat<T> format)
        where T : class
    {
        return DesktopClipboardAdapter.Current.ReadAsync(
            clipboard,
            async read => read.Data is null ? null : await read.Data.TryGetValueAsync(format));
    }

    internal static Task<string?> ReadTextAsync(IClipboard clipboard)
    {
        return ReadValueAsync(clipboard, DataFormat.Text);
    }

    /// <summary>
    /// An empty clipboard yields an empty array, never null.
    /// </summary>
    internal static Task<IReadOnlyList<DataFormat>> ReadFormatsAsync(IClipboard clipboard)
    {
        return DesktopClipboardAdapter.Current.ReadAsync(
            clipboard,
            read => Task.FromResult<IReadOnlyList<DataFormat>>(read.Data?.Formats.ToArray() ?? Array.Empty<DataFormat>()));
    }

    public void Dispose()
    {
        if (_ownsData)
        {
            Data?.Dispose();
        }
    }

    /// <summary>For <c>await using</c>: the release itself is synchronous.</summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
