using System.Collections.Concurrent;

/// <summary>
/// The clipboard long-polls waiting per device. A device holds at most one: entering cancels the
/// waiter already there, so a reconnecting client never leaves an older poll holding the slot.
/// </summary>
internal static class ClipboardLongPollWaiters
{
    private static readonly ConcurrentDictionary<string, Waiter> Current = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers a long-poll for the device and supersedes the one before it. The waiter's token
    /// is cancelled when a newer poll of the same device enters or when
    /// <paramref name="requestAborted"/> fires; disposing it leaves the set.
    /// </summary>
    internal static Waiter Enter(string deviceId, CancellationToken requestAborted)
    {
        var waiter = new Waiter(deviceId, requestAborted);
        Current.AddOrUpdate(deviceId, waiter, (_, previous) =>
        {
            previous.Supersede();
            return waiter;
        });
        return waiter;
    }

    /// <summary>One waiting long-poll of a device.</summary>
    internal sealed class Waiter : IDisposable
    {
        private readonly string _deviceId;
        private readonly CancellationTokenSource _cancellation;

        internal Waiter(string deviceId, CancellationToken requestAborted)
        {
            _deviceId = deviceId;
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        }

        /// <summary>Cancelled when this poll is superseded or its request is aborted.</summary>
        internal CancellationToken Token => _cancellation.Token;

        internal void Supersede()
        {
            try { _cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            // Only this waiter's own entry is removed; a newer poll that superseded it stays.
            Current.TryRemove(new KeyValuePair<string, Waiter>(_deviceId, this));
            _cancellation.Dispose();
        }
    }
}
