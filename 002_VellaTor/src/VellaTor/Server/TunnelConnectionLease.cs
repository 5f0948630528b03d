using System.Diagnostics;
using System.Net.WebSockets;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>
/// Terminates a live tunnel once authorization has become observably false.
/// Transient evaluation failures retain the connection until a strict deadline.
/// </summary>
internal sealed class TunnelConnectionLease : IAsyncDisposable
{
    private readonly TunnelLeaseTiming _timing;
    private readonly WebSocket _socket;
    private readonly Func<CancellationToken, Task<bool>> _validate;
    private readonly CancellationTokenSource _lifetime;
    private Task _monitor = Task.CompletedTask;

    // The connection lifetime is the request abort linked to our own
    // cancellation source — NOT the revalidation pass's deadline. Every
    // pass runs against its own short linked deadline, so a hung
    // validation is interrupted after CheckTimeout while the healthy
    // connection survives until a pass actively proves it unauthorized
    // or the strict grace expires.
    private TunnelConnectionLease(
        WebSocket socket,
        Func<CancellationToken, Task<bool>> validate,
        CancellationToken requestAborted,
        TunnelLeaseTiming timing)
    {
        _timing = timing;
        _socket = socket;
        _validate = validate;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
    }

    internal CancellationToken Token => _lifetime.Token;

    /// <summary>
    /// Performs an initial authorization check, then continues checking for
    /// the life of the connection.
    /// </summary>
    internal static async Task<TunnelConnectionLease?> StartAsync(
        WebSocket socket,
        Func<CancellationToken, Task<bool>> validate,
        CancellationToken requestAborted,
        TunnelLeaseTiming? timing = null)
    {
        var lease = new TunnelConnectionLease(
            socket, validate, requestAborted, timing ?? TunnelLeaseTiming.Legacy);
        // The first check gets no grace period: any result other than Allowed rejects the tunnel
        // at once, and no monitor is started.
        var initial = await lease.CheckAsync();
        if (initial.Result != CheckResult.Allowed)
        {
            if (initial.Result == CheckResult.Unavailable)
            {
                // Only Unavailable is reported; Denied is an expected outcome and is not sent as a
                // failure notice.
                CaptureFailure(initial.FailureType);
            }

            // Abort runs before DisposeAsync so the socket is closed first. Disposal then awaits
            // _monitor, which here is still the completed placeholder.
            lease.Abort();
            await lease.DisposeAsync();
            return null;
        }

        // The monitor is assigned only after the first check passes, so a rejected lease never
        // starts the loop.
        lease._monitor = lease.MonitorAsync();
        return lease;
    }

    private async Task MonitorAsync()
    {
        long? firstUnavailableAt = null;
        try
        {
            while (true)
            {
                // Cancelling the lifetime ends this delay with OperationCanceledException, which
                // the filtered catch below treats as a normal exit.
                await Task.Delay(_timing.NextInterval(), _lifetime.Token);

                var result = await CheckAsync();
                switch (result.Result)
                {
                    case CheckResult.Denied:
                        // Definitely revoked or no longer owned. Close promptly.
                        Abort();
                        return;
                    case CheckResult.Cancelled:
                        return;
                    case CheckResult.Allowed:
                        firstUnavailableAt = null;
                        break;
                    case CheckResult.Unavailable:
                        // The grace clock starts at the first Unavailable in a streak, and only
                        // that first failure is reported. Any Allowed result resets the clock.
                        if (firstUnavailableAt is null)
                        {
                            firstUnavailableAt = Stopwatch.GetTimestamp();
                            CaptureFailure(result.FailureType);
                        }
                        else if (Stopwatch.GetElapsedTime(firstUnavailableAt.Value)
                                 >= _timing.RevalidationGrace)
                        {
                            Abort();
                            return;
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task<(CheckResult Result, string? FailureType)> CheckAsync()
    {
        // Skips validation once the connection is already ending.
        if (_lifetime.IsCancellationRequested)
        {
            return (CheckResult.Cancelled, null);
        }

        // Each pass gets its own deadline linked to the connection
        // lifetime. `CancelAfter` cannot extend or weaken the connection
        // token: the pass either completes or is cancelled by its own
        // token while the healthy connection token keeps waiting for the
        // next tick. Cooperating dependencies stop; a non-cooperating
        // call is simply abandoned by `WaitAsync`.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(_timing.CheckTimeout);
        try
        {
            // WaitAsync returns at the deadline even if _validate ignores its token.
            var authorized = await _validate(deadline.Token).WaitAsync(deadline.Token);
            return (authorized ? CheckResult.Allowed : CheckResult.Denied, null);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return (CheckResult.Cancelled, null);
        }
        catch (Exception ex)
        {
            // Category only: database paths/provider text can contain topology.
            return (CheckResult.Unavailable, ex.GetType().Name);
        }
    }

    private static void CaptureFailure(string? failureType)
    {
        Telemetry.CaptureNotice(
            $"Remote tunnel authorization check failed ({failureType}).",
            "remote_access", new[] { "remote_access", "authorization_check_failed" });
    }

    private void Abort()
    {
        try
        {
            // The socket may already be closed or disposed; those errors are ignored.
            _socket.Abort();
        }
        catch (Exception ex) when (ex is InvalidOperationException or WebSocketException)
        {
        }
        finally
        {
            // Runs in finally so Token consumers and the monitor stop even if the socket abort
            // throws.
            _lifetime.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the monitor's delay ends, and await it before disposing the source it
        // still uses.
        _lifetime.Cancel();
        await _monitor;
        _lifetime.Dispose();
    }

    private enum CheckResult
    {
        Allowed,
        Denied,
        Unavailable,
        Cancelled
    }
}
