/*
 * Serializes and checks desktop clipboard writes, and adds a helper that times the stages of one
 * clipboard tick. EnterAsync takes the single-slot static Gate and returns a scope whose disposal
 * releases it. SetDataAsync and ClearAsync do not take Gate themselves, so they exclude other
 * writers only while a caller holds that scope. Both delegate to DesktopClipboardAdapter.Current
 * and turn its result object into exceptions.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services
{
    internal sealed class ClipboardTickStageTimes
    {
        private readonly System.Diagnostics.Stopwatch _clock;
        private readonly System.Collections.Generic.List<(string Stage, long Ms)> _marks =
            new System.Collections.Generic.List<(string, long)>(8);
        internal ClipboardTickStageTimes(
            System.Diagnostics.Stopwatch clock, string firstStage)
        {
            _clock = clock;
            _marks.Add((firstStage, clock.ElapsedMilliseconds));
        }
        internal void Enter(string stage) =>
            _marks.Add((stage, _clock.ElapsedMilliseconds));
        internal string Format() => Format(_marks, _clock.ElapsedMilliseconds);
        internal static string Format(
            System.Collections.Generic.IReadOnlyList<(string Stage, long Ms)> marks, long endMs)
        {
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < marks.Count; i++)
            {
                // Each stage lasts until the next mark and the last stage lasts until endMs; marks
                // (read,10),(write,25) with endMs 40 give "read=15ms write=15ms", and a negative
                // gap prints as 0ms.
                var next = i + 1 < marks.Count ? marks[i + 1].Ms : endMs;
                if (text.Length > 0) text.Append(' ');
                text.Append(marks[i].Stage).Append('=')
                    .Append(Math.Max(0L, next - marks[i].Ms)).Append("ms");
            }
            return text.ToString();
        }
    }

    internal static class ClipboardWriteCoordinator
    {
        internal static long Revision => DesktopClipboardAdapter.Current.Revision;

        internal static async Task<IDisposable> EnterAsync(
            CancellationToken cancellationToken = default)
        {
            // If the token cancels while waiting, WaitAsync throws and no scope is created, so
            // there is nothing to release.
            await Gate.WaitAsync(cancellationToken);
            return new Scope();
        }

        internal static async Task SetDataAsync(
            IClipboard clipboard,
            IAsyncDataTransfer data,
            Action? requireCurrent = null,
            CancellationToken cancellationToken = default)
        {
            var publication = await DesktopClipboardAdapter.Current.PublishAsync(
                clipboard, data, requireCurrent, cancellationToken);
            if (publication.Error is not null)
            {
                // An exception captured by the adapter is rethrown with its original stack trace
                // and takes precedence over the Succeeded flag.
                ExceptionDispatchInfo.Capture(publication.Error).Throw();
            }
            if (!publication.Succeeded)
            {
                throw new InvalidOperationException(
                    $"Clipboard write failed: " + publication.Reason + ".");
            }
        }

        internal static async Task ClearAsync(IClipboard clipboard)
        {
            var result = await DesktopClipboardAdapter.Current.ClearAsync(clipboard);
            if (result.Error is not null)
            {
                ExceptionDispatchInfo.Capture(result.Error).Throw();
            }
            if (!result.Succeeded)
            {
                throw new InvalidOperationException(
                    $"Clipboard clear failed: " + result.Reason + ".");
            }
        }

        internal static readonly SemaphoreSlim Gate = new(1, 1);

        private sealed class Scope : IDisposable
        {
            private int _disposed;
            public void Dispose()
            {
                // Interlocked.Exchange turns a second or concurrent Dispose into a no-op, so one
                // scope releases Gate exactly once and never pushes it past its maximum of one,
                // which SemaphoreSlim would reject with an exception.
                if (Interlocked.Exchange(ref _disposed, 1) == 0) Gate.Release();
            }
        }
    }
}
