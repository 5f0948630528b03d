/*
 * Fences clipboard work against a changing account, session or publication lifetime by throwing
 * OperationCanceledException whenever the injected checks report that the operation is stale. A
 * fence may start unadmitted and then refuses all work until AdmitAsync has validated it. RunAsync
 * and the native guard run these checks before and after each step, and native work additionally
 * holds a lease that is released if cancellation arrives before the work starts. The owned data
 * transfer wraps an Avalonia DataTransfer so that each item exposes copies of its data plus a
 * per-publication ownership token, and the native payload lives as long as those items are
 * reachable or until it is disposed explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class ClipboardOperationFence
{
    private readonly Action _requireCurrent;
    private readonly Func<bool>? _publicationCurrent;
    private readonly Func<IDisposable>? _acquireNativeLease;
    private readonly Func<Func<bool>, bool>? _accountSessionMutationGuard;
    /// <summary>
    /// Zero until admission succeeds, one afterwards; read and written through Volatile because
    /// admission completes on a thread-pool thread.
    /// </summary>
    private int _admitted;

    public ClipboardOperationFence(
        Action requireCurrent,
        Func<bool>? publicationCurrent = null,
        Func<IDisposable>? acquireNativeLease = null,
        bool requiresAdmission = false,
        Func<Func<bool>, bool>? accountSessionMutationGuard = null)
    {
        _requireCurrent = requireCurrent;
        _publicationCurrent = publicationCurrent;
        _acquireNativeLease = acquireNativeLease;
        _accountSessionMutationGuard = accountSessionMutationGuard;
        _admitted = requiresAdmission ? 0 : 1;
    }

    /// <summary>
    /// The memory check runs both before and after the possibly slow current-state check, so a
    /// lifetime change during that check still cancels.
    /// </summary>
    internal void Check()
    {
        RequireAdmitted();
        CheckMemory();
        _requireCurrent();
        CheckMemory();
    }

    /// <summary>
    /// Runs the current-state check off the calling thread; admission is published only after both
    /// memory checks pass.
    /// </summary>
    internal async Task AdmitAsync()
    {
        CheckMemory();
        await Task.Run(_requireCurrent);
        CheckMemory();
        Volatile.Write(ref _admitted, 1);
    }

    /// <summary>
    /// The final memory check runs again after returning from the thread pool, in case the lifetime
    /// changed during the hop.
    /// </summary>
    internal async Task CheckAsync()
    {
        await Task.Run(Check);
        CheckMemory();
    }

    internal void CheckMemory()
    {
        // A missing publication check counts as current; only an explicit false cancels.
        if (_publicationCurrent?.Invoke() is false)
            throw new OperationCanceledException("Clipboard operation lifetime changed.");
    }

    private void RequireAdmitted()
    {
        if (Volatile.Read(ref _admitted) == 0)
            throw new OperationCanceledException("Clipboard operation has not been admitted.");
    }

    internal bool TryMutateAccountSession(Func<bool> mutation)
    {
        // Without both a guard and a lease factory the mutation never runs and the method returns
        // false.
        if (_accountSessionMutationGuard == null || _acquireNativeLease == null) return false;
        RequireAdmitted();
        CheckMemory();
        using var _ = _acquireNativeLease();
        Check();
        // The native lease is held while the guard runs, and the mutation itself re-verifies
        // admission and lifetime inside the guard before it executes.
        return _accountSessionMutationGuard(() =>
        {
            RequireAdmitted();
            CheckMemory();
            return mutation();
        });
    }

    /// <summary>
    /// With no publication check it falls back to IsCurrent, which runs the full Check including
    /// the current-state callback.
    /// </summary>
    internal bool CanPublish =>
        Volatile.Read(ref _admitted) != 0 && (_publicationCurrent?.Invoke() ?? IsCurrent);

    internal Action NativeWriteGuard(
        Action? additionalValidation = null,
        Action? additionalMemoryValidation = null)
    {
        // Native writes must be bounded by both a publication lifetime and a lease, so a fence
        // built without them cannot issue a guard.
        if (_publicationCurrent == null || _acquireNativeLease == null)
        {
            throw new InvalidOperationException(
                "Native clipboard authorization requires a captured lifetime and lease factory.");
        }
        var validateNative = additionalValidation;
        var validateMemory = additionalMemoryValidation;
        return new NativeGuard(this, validateNative, validateMemory, _acquireNativeLease).Check;
    }

    internal sealed class NativeGuard
    {
        private readonly ClipboardOperationFence _fence;
        private readonly Action? _additionalValidation;
        private readonly Action? _additionalMemoryValidation;
        private readonly Func<IDisposable> _acquireLease;

        public NativeGuard(
            ClipboardOperationFence fence,
            Action? additionalValidation,
            Action? additionalMemoryValidation,
            Func<IDisposable> acquireLease)
        {
            _fence = fence;
            _additionalValidation = additionalValidation;
            _additionalMemoryValidation = additionalMemoryValidation;
            _acquireLease = acquireLease;
        }

        /// <summary>
        /// Native validation runs between fence checks, and the lifetime is rechecked afterwards
        /// because that validation may take time.
        /// </summary>
        internal void Check()
        {
            _fence.Check();
            _additionalValidation?.Invoke();
            _fence.CheckMemory();
        }

        /// <summary>
        /// The lightweight variant used around lease acquisition: the token, admission and lifetime
        /// checks, plus the caller's memory validation, with no current-state callback.
        /// </summary>
        internal void CheckMemory(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _fence.RequireAdmitted();
            _fence.CheckMemory();
            _additionalMemoryValidation?.Invoke();
            _fence.CheckMemory();
        }

        internal async Task<NativeLease> AcquireAsync(CancellationToken cancellationToken)
        {
            // Acquiring the lease and validating under it both happen on the thread pool; if any
            // check fails after acquisition, the lease is disposed before the exception leaves.
            var pending = Task.Run(() =>
            {
                CheckMemory(cancellationToken);
                var lease = new NativeLease(_acquireLease(), cancellationToken);
                try
                {
                    CheckMemory(cancellationToken);
                    Check();
                    CheckMemory(cancellationToken);
                    return lease;
                }
                catch
                {
                    lease.Dispose();
                    throw;
                }
            });

            try { return await pending.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch
            {
                // When the wait is cancelled or fails, the pending acquisition may still finish
                // later, so its lease is disposed whenever it completes.
                _ = DisposeLateAsync(pending);
                throw;
            }
        }

        private static async Task DisposeLateAsync(
            Task<NativeLease> pending)
        {
            // A faulted acquisition has already disposed its own lease, so any exception here is
            // ignored.
            try { (await pending).Dispose(); }
            catch { }
        }
    }

    /// <summary>
    /// Wraps a native lease so that cancellation before Start releases it, while cancellation after
    /// Start leaves it to Dispose.
    /// </summary>
    internal sealed class NativeLease : IDisposable
    {
        private IDisposable? _lease;
        private bool _started;
        private readonly CancellationToken _token;
        private readonly CancellationTokenRegistration _registration;
        private readonly object _gate = new();

        internal NativeLease(IDisposable lease, CancellationToken token)
        {
            _lease = lease;
            _token = token;
            // If the token is already cancelled, Register runs the callback at once, so the lease
            // is released during construction.
            _registration = token.Register(CancelBeforeStart);
        }

        internal Task Start(Func<Task> initiate)
        {
            // The lock makes the started flag and the cancellation callback mutually exclusive;
            // the synchronous part of initiate also runs under the lock.
            lock (_gate)
            {
                _token.ThrowIfCancellationRequested();
                if (_lease is null)
                    throw new OperationCanceledException("Native custody lease expired.");
                _started = true;
                return initiate();
            }
        }

        /// <summary>
        /// The lease is taken out under the lock but disposed outside it, so a slow dispose does
        /// not block Start or Dispose.
        /// </summary>
        private void CancelBeforeStart()
        {
            IDisposable? lease = null;
            lock (_gate)
            {
                if (!_started)
                {
                    lease = _lease;
                    _lease = null;
                }
            }
            lease?.Dispose();
        }

        /// <summary>
        /// Swapping the lease out under the lock makes the dispose happen once even if cancellation
        /// raced with it.
        /// </summary>
        public void Dispose()
        {
            IDisposable? lease;
            lock (_gate) { lease = _lease; _lease = null; }
            lease?.Dispose();
            _registration.Dispose();
        }
    }

    internal bool IsCurrent
    {
        get
        {
			// Only cancellation becomes false; other exceptions from the checks propagate.
			try { Check(); return true; }
            catch (OperationCanceledException) { return false; }
        }
    }

    internal async Task<T> RunAsync<T>(Func<Task<T>> operation)
    {
        await CheckAsync();
        try
        {
            var result = await operation();
            // If the post-check fails, a disposable result is released before the cancellation
            // propagates, so the caller never loses a resource it will not receive.
            try { await CheckAsync(); return result; }
            catch { if (result is IDisposable disposable) disposable.Dispose(); throw; }
        }
        catch
        {
            // Every failure, including the post-check, reaches this catch; a stale fence reports
            // cancellation instead of the operation's own error, and a current one rethrows the
            // original exception.
            await CheckAsync();
            throw;
        }
    }

    internal async Task RunAsync(Func<Task> operation)
    {
        await CheckAsync();
        try { await operation(); await CheckAsync(); }
        catch { await CheckAsync(); throw; }
    }

    internal async Task<bool> IsCurrentAsync()
    {
        try { await CheckAsync(); return true; }
        catch (OperationCanceledException) { return false; }
    }

    internal Task RunBackgroundAsync(Func<Task> operation) =>
        Task.Run(() => RunAsync(operation));

    internal Task<T> RunBackgroundAsync<T>(Func<Task<T>> operation) =>
        Task.Run(() => RunAsync(operation));

    /// <summary>
    /// The synchronous read runs on the thread pool, after the pre-check and inside the same
    /// before-and-after checks.
    /// </summary>
    internal Task<T> RunStorageReadAsync<T>(Func<T> operation) =>
        Task.Run(() => RunAsync(() => Task.FromResult(operation())));
}

internal static class ClipboardContactOwnerData
{
    /// <summary>
    /// Uses the native marker format when one can be created for this identifier, otherwise a byte
    /// format registered with the platform under the same name.
    /// </summary>
    internal static readonly DataFormat<byte[]> Format =
        ClipboardRemoteOriginData.TryCreateNativeMarkerFormat(
            "application/x-vellator-contact-apply-owner") ??
        DataFormat.CreateBytesPlatformFormat(
            "application/x-vellator-contact-apply-owner");
}

internal sealed class ClipboardOwnedDataTransfer : IDataTransfer, IDisposable, IAsyncDataTransfer, IClipboardPublication
{
    private const string MarkerIdentifier = "application/x-vellator-owned-clipboard";
    /// <summary>
    /// May be null, in which case items get no marker format and ownership is recognized by
    /// identifier only.
    /// </summary>
    private static readonly DataFormat<byte[]> MarkerFormat =
        ClipboardRemoteOriginData.TryCreateNativeMarkerFormat(MarkerIdentifier);

    private readonly PayloadLifetime _lifetime;
    private readonly OwnedItem[] _items;
    /// <summary>
    /// Zero until the first unconfirmed-ownership report; Interlocked.Exchange limits the notice to
    /// one per transfer.
    /// </summary>
    private int _ownershipFailureReported;

    public DataFormat<byte[]> OwnershipFormat => MarkerFormat;

    internal static bool IsOwnershipMarkerFormat(string identifier) =>
        identifier == MarkerIdentifier || identifier == MarkerFormat?.Identifier;
    /// <summary>Unguessable, per-publication value kept in the exact consumer formats.</summary>
    public byte[] OwnershipToken { get; } = Guid.NewGuid().ToByteArray();

    internal ClipboardOwnedDataTransfer(DataTransfer data, ClipboardNativePayload payload)
    {
        ArgumentNullException.ThrowIfNull(data);
        var lifetime = _lifetime = new PayloadLifetime(
            payload ?? throw new ArgumentNullException(nameof(payload)));
        // Every item shares one payload lifetime and the same token; the combined format list
        // drops duplicates across items.
        _items = data.Items
            .Select(item => new OwnedItem(item, lifetime, OwnershipToken)).ToArray();
        Formats = _items
            .SelectMany(item => item.Formats)
            .Distinct()
            .ToArray();
    }

    public IReadOnlyList<DataFormat> Formats { get; }

    IReadOnlyList<IDataTransferItem> IDataTransfer.Items => _items;
    IReadOnlyList<IAsyncDataTransferItem> IAsyncDataTransfer.Items => _items;

    public void Dispose()
    {
        // Native publication may still need the bytes. Ownership transfers to
        // the private lifetime value owned by the setter and the items it wraps.
    }

    public void ReleasePublisher()
    {
    }

    /// <summary>
    /// Releases the native payload immediately when the transfer was never handed to the clipboard;
    /// later calls do nothing.
    /// </summary>
    internal void DisposeUnpublished() => _lifetime.DisposeNow();

    public void ReportOwnershipUnconfirmed()
    {
        if (Interlocked.Exchange(ref _ownershipFailureReported, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "Native clipboard ownership could not be confirmed; the last proven owner was retained.",
                "clipboard",
                new[] { "clipboard.owned-transfer.ownership-unconfirmed" });
        }
    }

    /// <summary>
    /// Ties the native payload to reachability: the finalizer disposes it once no item references
    /// this object, unless DisposeNow already did and suppressed the finalizer.
    /// </summary>
    private sealed class PayloadLifetime
    {
        private int _disposed;
        private ClipboardNativePayload _payload;
        public PayloadLifetime(ClipboardNativePayload payload) { _payload = payload; }

        internal object? Copy(object? value)
        {
            // Byte arrays are copied so that consumers never hold the payload's own buffers; other
            // values are returned unchanged.
            var result = value is byte[] bytes ? bytes.ToArray() : value;
            // Keeps this object reachable until the copy is done, so the finalizer cannot dispose
            // the payload mid-read.
            GC.KeepAlive(this);
            return result;
        }
        internal void DisposeNow()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _payload.Dispose();
            GC.SuppressFinalize(this);
        }
        ~PayloadLifetime() { _payload.Dispose(); }
    }

    private sealed class OwnedItem : IDataTransferItem, IAsyncDataTransferItem
    {
        private readonly IDataTransferItem _source;
        private readonly PayloadLifetime _lifetime;
        private readonly byte[] _token;

        internal OwnedItem(IDataTransferItem source, PayloadLifetime lifetime, byte[] token)
        {
            _source = source;
            _lifetime = lifetime;
            _token = token;
            // The marker format is appended to each item's own formats, so the token is offered
            // alongside every piece of data.
            Formats = MarkerFormat == null
                ? source.Formats.ToArray()
                : source.Formats.Append(MarkerFormat).ToArray();
        }

        public IReadOnlyList<DataFormat> Formats { get; }

        /// <summary>
        /// Requests for the marker return a copy of the token; all other formats return a copy of
        /// the source item's value.
        /// </summary>
        public object? TryGetRaw(DataFormat format) =>
            _lifetime.Copy(format == MarkerFormat ? _token : _source.TryGetRaw(format));

        public Task<object?> TryGetRawAsync(DataFormat format) =>
            Task.FromResult(TryGetRaw(format));
    }
}
