namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tracks the publication of this device's E2E public key (with its folder authority) for one
/// <see cref="DeviceE2ePublicationBinding"/>. One publication runs at a time; a publication counts
/// only when it succeeded and the binding it ran under is still the live one when it ends. Waiters
/// are released once the running attempt settles, with whether the key stands published for their
/// binding. Invalidate forgets the publication (the next maintenance cycle publishes again); Close
/// ends it for good when the window closes.
/// </summary>
internal sealed class DeviceE2ePublicationService
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _attempt = new(1, 1);
    private DeviceE2ePublicationBinding? _publishedFor;
    private bool _closed;

    /// <summary>True when the key was published under <paramref name="binding"/> and not invalidated since.</summary>
    public bool IsPublishedFor(DeviceE2ePublicationBinding binding)
    {
        lock (_gate)
            return !_closed && _publishedFor is not null && _publishedFor == binding;
    }

    /// <summary>
    /// Publishes under <paramref name="binding"/> unless that is already done. <paramref name="publish"/>
    /// sends the key and reports success; the publication is recorded only when it succeeded, the work is
    /// still current and <paramref name="captureCurrentBinding"/> still yields <paramref name="binding"/>.
    /// </summary>
    public async Task<bool> EnsurePublishedAsync(
        DeviceE2ePublicationBinding binding,
        Func<CancellationToken, Task<bool>> publish,
        Func<DeviceE2ePublicationBinding> captureCurrentBinding,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        await _attempt.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsPublishedFor(binding)) return true;
            lock (_gate)
            {
                if (_closed) return false;
            }
            if (!isCurrent()) return false;

            var sent = await publish(cancellationToken).ConfigureAwait(false);
            // The callback also reports true when the binding went stale mid-way and nothing was
            // sent; that is not a publication for this binding.
            if (!sent || !isCurrent() || captureCurrentBinding() != binding) return false;
            lock (_gate)
            {
                if (_closed) return false;
                _publishedFor = binding;
                return true;
            }
        }
        finally
        {
            _attempt.Release();
        }
    }

    /// <summary>
    /// Waits for a running publication to settle, then reports whether the key stands published
    /// under <paramref name="binding"/>.
    /// </summary>
    public async Task<bool> WaitPublishedAsync(DeviceE2ePublicationBinding binding, CancellationToken cancellationToken)
    {
        await _attempt.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return IsPublishedFor(binding);
        }
        finally
        {
            _attempt.Release();
        }
    }

    /// <summary>Forgets the publication, so the next maintenance cycle publishes the key again.</summary>
    public void Invalidate()
    {
        lock (_gate)
            _publishedFor = null;
    }

    /// <summary>Ends publication tracking when the window closes; nothing counts as published afterwards.</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _publishedFor = null;
        }
    }
}
