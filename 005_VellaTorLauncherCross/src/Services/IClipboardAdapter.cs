/*
 * The contract for an Avalonia clipboard wrapper: it reads through a read scope, and it publishes
 * or clears data with a publication result.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

internal interface IClipboardAdapter
{
    /// <summary>
    /// The read runs through the given callback, which receives the scope and produces the value.
    /// </summary>
    Task<T> ReadAsync<T>(IClipboard clipboard, Func<ClipboardReadScope, Task<T>> read,
        CancellationToken cancellationToken = default);
    Task<ClipboardPublicationResult> PublishAsync(IClipboard clipboard, IAsyncDataTransfer data,
        Action? requireCurrent = null, CancellationToken cancellationToken = default);
    Task<ClipboardPublicationResult> ClearAsync(IClipboard clipboard,
        CancellationToken cancellationToken = default);
}
