/*
 * Streams an HTTP upload body from a source HttpContent, or from an in-memory payload, into the
 * transport in slices, and keeps an in-memory copy of the first bytes so a failed attempt can be
 * serialized again from the start. A producer task copies the source content into
 * BridgeSinkStream, which places each write in a single staging slot and waits until a reader has
 * drained it. Readers pull every byte through ReadNextSliceAsync under one lock:
 * WriteUnchunkedToAsync, ReadSliceExactAsync or ProbingReadStream. After each slice the probe
 * CancellationTokenSource gets a fresh write-stall deadline. Once the byte count passes the replay
 * capture limit, the replay copy is dropped for good and the probe is disarmed, so a later restart
 * that already committed bytes throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Core.NetworkFallback;

public static partial class TspuChunkedHttpSender
{
    public static bool CanReplayContent(HttpContent content)
    {
        // Content of any other type counts as replayable; probing content counts only while its
        // source still holds a complete replay copy.
        return content is not TspuProbingHttpContent probing || probing.CanReplayFromStart;
    }

    public static Task<HttpResponseMessage> SendWithTspuSupportAsync(
        HttpRequestMessage request,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> sendCoreAsync,
        CancellationToken cancellationToken)
    {
        // With a null policy, ArmProbe falls back to TspuTransportBudget for the stall timeout.
        return SendWithTspuSupportAsync(request, sendCoreAsync, cancellationToken, probePolicy: null);
    }

    private static void ApplyContentHeaders(HttpContent target, IReadOnlyList<KeyValuePair<string, IEnumerable<string>>> headers)
    {
        // Clearing first makes the target carry exactly the given list. The result of
        // TryAddWithoutValidation is ignored, so a header the content collection refuses is
        // dropped silently.
        target.Headers.Clear();

        foreach (var header in headers)
        {
            target.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    internal static void ArmProbe(
        CancellationTokenSource? probeCts,
        TspuProbePolicy? probePolicy,
        long bytesWritten)
    {
        // A null source means probing is off, so both arming and disarming do nothing.
        if (probeCts is null)
            return;

        try
        {
            // A policy delegate, when present and returning a value, overrides the budget
            // computation for this byte count.
            var timeout = probePolicy?.WriteStallTimeout?.Invoke(bytesWritten)
                ?? TspuTransportBudget.ComputeProbeWriteStallTimeout(bytesWritten);
            // CancelAfter replaces any earlier timer, so calling this after every slice turns the
            // timeout into a per-slice stall deadline rather than a deadline for the whole body.
            probeCts.CancelAfter(timeout);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal static void DisarmProbe(CancellationTokenSource? probeCts)
    {
        if (probeCts is null)
            return;

        try
        {
            // An infinite delay cancels the pending timer without cancelling the token.
            probeCts.CancelAfter(Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static void UpdateProbeState(
        TspuStreamedBodySource source,
        CancellationTokenSource? probeCts,
        TspuProbePolicy? probePolicy,
        long bytesTransferred)
    {
        // The comparison is strict. With a limit of 65536, a count of 65536 re-arms the probe,
        // while 65537 drops the replay copy and disarms it for the rest of the body.
        if (source.IsPastProbeVerificationLimit(bytesTransferred))
        {
            source.DisableReplayCapture();
            DisarmProbe(probeCts);
            return;
        }

        ArmProbe(probeCts, probePolicy, bytesTransferred);
    }

    /// <summary>
    /// Transport-facing content that reports a fixed length and writes the body through the shared
    /// source. Each serialization restarts at offset 0, with the probe armed before the first byte.
    /// </summary>
    internal sealed class TspuProbingHttpContent : HttpContent
    {
        private readonly TspuStreamedBodySource _source;
        private readonly long _expectedLength;
        private readonly CancellationTokenSource? _probeCts;
        private readonly TspuProbePolicy? _probePolicy;

        public TspuProbingHttpContent(
            TspuStreamedBodySource source,
            IReadOnlyList<KeyValuePair<string, IEnumerable<string>>> headers,
            long expectedLength,
            CancellationTokenSource? probeCts,
            TspuProbePolicy? probePolicy)
        {
            _source = source;
            _expectedLength = expectedLength;
            _probeCts = probeCts;
            _probePolicy = probePolicy;
            ApplyContentHeaders(this, headers);
        }

        public bool CanReplayFromStart => _source.CanReplayFromStart;

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream,
            TransportContext? context,
            CancellationToken cancellationToken)
        {
            EnsureReplayableIfRestarting();
            // Arming at zero bytes starts the stall timer before any data moves, so a stall before
            // the first byte is caught as well.
            UpdateProbeState(_source, _probeCts, _probePolicy, 0);

            // The default slice is 16 KiB, and the floor is 1024 bytes: a policy value of 512
            // becomes 1024.
            var sliceSize = Math.Max(1024, _probePolicy?.WriteSliceBytes ?? 16 * 1024);

            await _source.WriteUnchunkedToAsync(
                stream,
                sliceSize,
                totalWritten =>
                {
                    UpdateProbeState(_source, _probeCts, _probePolicy, totalWritten);
                },
                cancellationToken)
                .ConfigureAwait(false);
            // Running the update with the full length once the write completes drops the capture
            // and disarms the probe when the body is larger than the limit. A body within the
            // limit is re-armed instead.
            UpdateProbeState(_source, _probeCts, _probePolicy, _expectedLength);
        }

        protected override Task<Stream> CreateContentReadStreamAsync()
            => CreateContentReadStreamAsync(CancellationToken.None);

        protected override Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
        {
            EnsureReplayableIfRestarting();
            UpdateProbeState(_source, _probeCts, _probePolicy, 0);
            // The read stream starts at offset 0 and re-arms the probe on each read, just as the
            // push path does.
            return Task.FromResult<Stream>(_source.CreateReadStream(_probeCts, _probePolicy));
        }

        protected override bool TryComputeLength(out long length)
        {
            // The reported length is the expected length, not a count of bytes actually produced.
            // A source that yields a different amount still advertises this value.
            length = _expectedLength;
            return true;
        }

        private void EnsureReplayableIfRestarting()
        {
            _source.ThrowIfDisposed();
            // A first attempt always passes because nothing is committed yet. A retry after bytes
            // went out passes only while the replay copy is intact.
            if (!_source.CanReplayFromStart && _source.CommittedOffset > 0)
            {
                throw new InvalidOperationException(
                    "Upload body already passed the replay capture window.");
            }
        }
    }

    /// <summary>
    /// Buffers one producer write at a time between the source content and a single forward reader.
    /// It tracks how far bytes have been handed out (committed), how far they reached the
    /// transport, and a replay copy of the bytes from offset 0, kept up to the capture limit.
    /// </summary>
    internal sealed class TspuStreamedBodySource : IAsyncDisposable
    {
        private readonly HttpContent? _sourceContent;
        private readonly long _expectedLength;
        /// <summary>
        /// Clamped to non-negative. A zero limit keeps at most zero-length captures, so any real
        /// slice disables replay.
        /// </summary>
        private readonly int _replayCaptureLimitBytes;
        /// <summary>
        /// Linked to the caller's token, so either the caller or DisposeAsync stops the producer.
        /// </summary>
        private readonly CancellationTokenSource _producerCts;
        private readonly object _sync = new();
        /// <summary>
        /// Chunks are appended at the current committed offset, so while capture is on they are
        /// sorted and cover 0 up to the committed offset with no gaps. The binary search relies on
        /// this.
        /// </summary>
        private readonly List<(long Offset, byte[] Data)> _replayChunks = new();

        /// <summary>
        /// When set, the whole body is already in memory and no producer runs.
        /// </summary>
        private byte[]? _preBufferedPayload;

        private Task? _producerTask;
        private bool _producerStarted;

        private bool _producerCompleted;
        private ExceptionDispatchInfo? _producerError;

        /// <summary>
        /// Single-slot handoff. The staging buffer holds one producer write, and the range from
        /// _activeOffset to _activeLength is its unread part. _dataReadyTcs wakes a waiting reader,
        /// and _slotConsumedTcs releases the waiting producer.
        /// </summary>
        private byte[] _stagingBuffer = Array.Empty<byte>();
        private int _activeOffset;
        private int _activeLength;
        private TaskCompletionSource? _dataReadyTcs;
        private TaskCompletionSource? _slotConsumedTcs;

        /// <summary>
        /// Highest offset handed to a reader for the first time. Bytes below it can only be served
        /// again from the replay copy or the in-memory payload.
        /// </summary>
        private long _committedOffset;
        /// <summary>
        /// Highest cursor reported as written. It only grows, and it decides whether fallback is
        /// still allowed.
        /// </summary>
        private long _writtenToTransportOffset;
        private long _replayBytes;
        private bool _replayCaptureDisabled;
        private bool _disposed;

        public TspuStreamedBodySource(
            HttpContent sourceContent,
            long expectedLength,
            int replayCaptureLimitBytes,
            CancellationToken callerToken)
        {
            _sourceContent = sourceContent;
            _expectedLength = expectedLength;
            _replayCaptureLimitBytes = Math.Max(0, replayCaptureLimitBytes);
            _producerCts = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        }

        public TspuStreamedBodySource(byte[] preBufferedPayload, int replayCaptureLimitBytes)
        {
            _preBufferedPayload = preBufferedPayload;
            _expectedLength = preBufferedPayload.Length;
            _replayCaptureLimitBytes = Math.Max(0, replayCaptureLimitBytes);
            _producerCts = new CancellationTokenSource();
            _producerCompleted = true;
        }

        public bool HasProducerFailure
        {
            get
            {
                lock (_sync)
                {
                    return _producerError is not null;
                }
            }
        }

        public long CommittedOffset
        {
            get
            {
                lock (_sync)
                {
                    return _committedOffset;
                }
            }
        }

        public bool CanFallbackToChunked
        {
            get
            {
                lock (_sync)
                {
                    return !_disposed
                        && !_replayCaptureDisabled
                        && _producerError is null
                        && _writtenToTransportOffset <= _replayCaptureLimitBytes;
                }
            }
        }

        /// <summary>
        /// Even an in-memory payload becomes non-replayable here once UpdateProbeState disables
        /// capture.
        /// </summary>
        public bool CanReplayFromStart => CanFallbackToChunked;

        public void ThrowIfDisposed()
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
            }
        }

        public bool IsPastProbeVerificationLimit(long bytesWritten)
            => bytesWritten > _replayCaptureLimitBytes;

        public void DisableReplayCapture()
        {
            lock (_sync)
            {
                DisableReplayCaptureLocked();
            }
        }

        public void AcknowledgeConsumedUpTo(long cursor)
        {
            lock (_sync)
            {
                // The producer is released only when the reader has caught up with every committed
                // byte and the slot is empty. For example, with committed at 32768 and the slot
                // drained, a cursor of 32768 lets the pending SubmitFromProducerAsync return.
                if (cursor >= _committedOffset && _activeOffset >= _activeLength && _slotConsumedTcs is not null)
                {
                    _slotConsumedTcs.TrySetResult();
                    _slotConsumedTcs = null;
                }
            }
        }

        public async Task AcknowledgeAndWaitForProducerAsync(long cursor, CancellationToken cancellationToken)
        {
            // Acknowledging first frees a producer blocked on the last slot, so it can finish and
            // the wait below can complete.
            AcknowledgeConsumedUpTo(cursor);

            Task? producerTask;
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                producerTask = _producerTask;
            }

            // An in-memory source or a producer that never started has nothing to wait for.
            if (producerTask is null)
                return;

            // RunProducerAsync catches its own exceptions, so this waits for the copy to end
            // rather than rethrowing source errors. Those come from ReadNextSliceAsync instead.
            await producerTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task WriteUnchunkedToAsync(
            Stream transportStream,
            int sliceBytes,
            Action<long> onSliceWritten,
            CancellationToken cancellationToken)
        {
            var sliceBuffer = new byte[sliceBytes];
            long cursor = 0;

            while (true)
            {
                var read = await ReadNextSliceAsync(
                        cursor,
                        sliceBuffer,
                        0,
                        sliceBuffer.Length,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                    break;

                await transportStream.WriteAsync(
                        sliceBuffer.AsMemory(0, read),
                        cancellationToken)
                    .ConfigureAwait(false);
                cursor += read;
                // Recording the transport position before the callback lets CanFallbackToChunked
                // reflect the bytes already sent by the time probe state is updated.
                RecordWrittenToTransport(cursor);
                // Acknowledging after each write releases the producer to stage its next write
                // only once this slice is on the transport.
                AcknowledgeConsumedUpTo(cursor);
                onSliceWritten(cursor);
            }

            // Reached only after a zero-length read, which means the producer completed and the
            // slot is drained.
            await AcknowledgeAndWaitForProducerAsync(cursor, cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> ReadSliceExactAsync(
            long offset,
            byte[] destination,
            int count,
            CancellationToken cancellationToken)
        {
            var filled = 0;
            // Keeps reading until count bytes are filled or the body ends, so a short result means
            // end of body. For example, a count of 100 with 60 bytes left returns 60.
            while (filled < count)
            {
                var read = await ReadNextSliceAsync(
                        offset + filled,
                        destination,
                        filled,
                        count - filled,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                    break;

                // No acknowledgement happens here. The next ReadNextSliceAsync call releases the
                // producer itself, through its own caught-up check.
                filled += read;
            }

            return filled;
        }

        public Stream CreateReadStream(CancellationTokenSource? probeCts, TspuProbePolicy? probePolicy)
            => new ProbingReadStream(this, probeCts, probePolicy);

        private void RecordWrittenToTransport(long cursor)
        {
            lock (_sync)
            {
                if (cursor > _writtenToTransportOffset)
                    _writtenToTransportOffset = cursor;
            }
        }

        private bool IsDisposed()
        {
            lock (_sync)
            {
                return _disposed;
            }
        }

        /// <summary>
        /// Serves one slice at the given cursor. Offsets below the committed offset come from the
        /// payload or replay chunks, while offsets at or past it take fresh bytes from the payload
        /// or staging slot, or report the end, or wait for the producer and loop.
        /// </summary>
        private async Task<int> ReadNextSliceAsync(
            long cursor,
            byte[] destination,
            int destinationOffset,
            int maxBytes,
            CancellationToken cancellationToken)
        {
            // The producer starts lazily on the first read, so a source that is never read never
            // runs its copy.
            EnsureProducerStarted();

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Task waitTask;
                lock (_sync)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);

                    // This repeats the acknowledgement so readers that never call
                    // AcknowledgeConsumedUpTo, such as ReadSliceExactAsync, still free the
                    // producer once they have caught up.
                    if (cursor >= _committedOffset && _activeOffset >= _activeLength && _slotConsumedTcs is not null)
                    {
                        _slotConsumedTcs.TrySetResult();
                        _slotConsumedTcs = null;
                    }

                    // This is a reread of bytes already handed out, as on a restart. For example,
                    // with committed at 40000, a retry at cursor 0 is served from the replay copy.
                    if (cursor < _committedOffset)
                    {
                        if (_replayCaptureDisabled)
                        {
                            throw new InvalidOperationException(
                                "Upload body already passed the replay capture window.");
                        }

                        if (_preBufferedPayload is not null)
                        {
                            return CopyFromPreBufferedLocked(
                                cursor,
                                destination,
                                destinationOffset,
                                maxBytes,
                                (int)(_committedOffset - cursor));
                        }

                        return CopyFromReplayChunksLocked(
                            cursor,
                            destination,
                            destinationOffset,
                            maxBytes);
                    }

                    // Checked after the replay branch, so bytes already committed can still be
                    // replayed after the source failed. Throw rethrows the original exception with
                    // its stack trace.
                    if (_producerError is not null)
                    {
                        _producerError.Throw();
                    }

                    if (_preBufferedPayload is not null)
                    {
                        var copied = CopyFromPreBufferedLocked(
                            cursor,
                            destination,
                            destinationOffset,
                            maxBytes,
                            _preBufferedPayload.Length);
                        // The committed offset only grows, so rereading a prefix of the payload
                        // never moves it back.
                        if (cursor + copied > _committedOffset)
                            _committedOffset = cursor + copied;
                        return copied;
                    }

                    if (_activeOffset < _activeLength)
                    {
                        // A large staged write is drained over several calls. With a 65536-byte
                        // slot and a maxBytes of 16384, four reads empty it, each adding 16384 to
                        // the committed offset.
                        var toCopy = Math.Min(_activeLength - _activeOffset, maxBytes);
                        Buffer.BlockCopy(
                            _stagingBuffer,
                            _activeOffset,
                            destination,
                            destinationOffset,
                            toCopy);

                        var chunkOffset = _committedOffset;
                        _activeOffset += toCopy;
                        _committedOffset += toCopy;

                        if (!_replayCaptureDisabled)
                        {
                            // Capture is all or nothing. With a limit of 65536, 49152 bytes
                            // captured and a 32768-byte slice arriving, 81920 exceeds the limit,
                            // so every earlier chunk is freed and capture stays off.
                            if (_replayBytes + toCopy <= _replayCaptureLimitBytes)
                            {
                                var copy = new byte[toCopy];
                                Buffer.BlockCopy(destination, destinationOffset, copy, 0, toCopy);
                                _replayChunks.Add((chunkOffset, copy));
                                _replayBytes += toCopy;
                            }
                            else
                            {
                                DisableReplayCaptureLocked();
                            }
                        }

                        return toCopy;
                    }

                    // End is reported only after the staged slot is empty and the producer has
                    // finished, so no staged bytes are lost.
                    if (_producerCompleted)
                    {
                        return 0;
                    }

                    // Concurrent waiters share one completion source. Asynchronous continuations
                    // keep a signaller that holds the lock from running waiter code inline.
                    _dataReadyTcs ??= new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    waitTask = _dataReadyTcs.Task;
                }

                try
                {
                    // After waking, the loop re-checks all state under the lock, because the
                    // signal may mean data, completion, a failure or disposal.
                    await waitTask.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && IsDisposed())
                {
                    throw new ObjectDisposedException(nameof(TspuStreamedBodySource));
                }
            }
        }

        private int CopyFromPreBufferedLocked(
            long cursor,
            byte[] destination,
            int destinationOffset,
            int maxBytes,
            int maxReadable)
        {
            if (_preBufferedPayload is null || cursor >= _preBufferedPayload.Length)
                return 0;

            // For a 100-byte payload at cursor 40, with maxReadable 60 and maxBytes 16, this
            // copies 16 bytes from offset 40.
            var toCopy = Math.Min(Math.Min(_preBufferedPayload.Length - (int)cursor, maxReadable), maxBytes);
            if (toCopy <= 0)
                return 0;

            Buffer.BlockCopy(_preBufferedPayload, (int)cursor, destination, destinationOffset, toCopy);
            return toCopy;
        }

        /// <summary>
        /// Binary search over the sorted, contiguous chunks. For chunks (0, 16384) and (16384,
        /// 16384), cursor 20000 lands in the second at inner offset 3616 and copies at most 12768
        /// bytes. A cursor outside all chunks throws.
        /// </summary>
        private int CopyFromReplayChunksLocked(
            long cursor,
            byte[] destination,
            int destinationOffset,
            int maxBytes)
        {
            var left = 0;
            var right = _replayChunks.Count - 1;

            while (left <= right)
            {
                var mid = left + ((right - left) / 2);
                var chunk = _replayChunks[mid];
                var chunkEnd = chunk.Offset + chunk.Data.Length;

                if (cursor < chunk.Offset)
                {
                    right = mid - 1;
                    continue;
                }

                if (cursor >= chunkEnd)
                {
                    left = mid + 1;
                    continue;
                }

                var chunkOffset = (int)(cursor - chunk.Offset);
                var toCopy = Math.Min(chunk.Data.Length - chunkOffset, maxBytes);
                Buffer.BlockCopy(chunk.Data, chunkOffset, destination, destinationOffset, toCopy);
                return toCopy;
            }

            throw new InvalidOperationException(
                $"Replay chunk for offset {cursor} was unavailable.");
        }

        /// <summary>
        /// Idempotent and permanent: nothing sets the flag back, and clearing the list frees the
        /// captured memory.
        /// </summary>
        private void DisableReplayCaptureLocked()
        {
            if (_replayCaptureDisabled)
                return;

            _replayCaptureDisabled = true;
            _replayChunks.Clear();
            _replayBytes = 0;
        }

        /// <summary>
        /// Write-only stream that the producer copies into. Each write is handed to
        /// SubmitFromProducerAsync and completes only after a reader drains it, which limits
        /// buffering to one write.
        /// </summary>
        private sealed class BridgeSinkStream : Stream
        {
            private readonly TspuStreamedBodySource _owner;

            public BridgeSinkStream(TspuStreamedBodySource owner)
            {
                _owner = owner;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override void Flush()
            {
            }

            public override Task FlushAsync(CancellationToken cancellationToken)
                => Task.CompletedTask;

            public override int Read(byte[] buffer, int offset, int count)
                => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin)
                => throw new NotSupportedException();

            public override void SetLength(long value)
                => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
            {
                // The synchronous Write blocks the calling thread until a reader has drained the
                // data.
                WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), CancellationToken.None)
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
            }

            public override ValueTask WriteAsync(
                ReadOnlyMemory<byte> buffer,
                CancellationToken cancellationToken = default)
                => _owner.SubmitFromProducerAsync(buffer, cancellationToken);

            public override Task WriteAsync(
                byte[] buffer,
                int offset,
                int count,
                CancellationToken cancellationToken)
                => WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), cancellationToken).AsTask();
        }

        /// <summary>
        /// Pull-style view of the body with its own cursor starting at 0 and no seeking. Each
        /// successful read records transport progress, releases the producer and updates the probe,
        /// just as WriteUnchunkedToAsync does per slice.
        /// </summary>
        private sealed class ProbingReadStream : Stream
        {
            private readonly TspuStreamedBodySource _source;
            private readonly CancellationTokenSource? _probeCts;
            private readonly TspuProbePolicy? _probePolicy;
            private long _cursor;

            public ProbingReadStream(
                TspuStreamedBodySource source,
                CancellationTokenSource? probeCts,
                TspuProbePolicy? probePolicy)
            {
                _source = source;
                _probeCts = probeCts;
                _probePolicy = probePolicy;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _source._expectedLength;

            public override long Position
            {
                get => _cursor;
                set => throw new NotSupportedException();
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
                => throw new NotSupportedException();

            public override void SetLength(long value)
                => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
                => throw new NotSupportedException();

            public override int Read(byte[] buffer, int offset, int count)
            {
                return ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None)
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
            }

            public override async ValueTask<int> ReadAsync(
                Memory<byte> buffer,
                CancellationToken cancellationToken = default)
            {
                if (buffer.IsEmpty)
                    return 0;

                // Reads go through a temporary array of at most 16 KiB, because ReadNextSliceAsync
                // fills byte arrays, and the result is then copied into the caller's memory.
                var slice = new byte[Math.Min(buffer.Length, 16 * 1024)];
                var read = await _source.ReadNextSliceAsync(
                        _cursor,
                        slice,
                        0,
                        slice.Length,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (read > 0)
                {
                    slice.AsMemory(0, read).CopyTo(buffer);
                    _cursor += read;
                    _source.RecordWrittenToTransport(_cursor);
                    _source.AcknowledgeConsumedUpTo(_cursor);
                    UpdateProbeState(_source, _probeCts, _probePolicy, _cursor);
                }

                return read;
            }

            public override Task<int> ReadAsync(
                byte[] buffer,
                int offset,
                int count,
                CancellationToken cancellationToken)
                => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        /// <summary>
        /// Copies the producer's bytes into the staging slot, wakes any waiting reader, then waits
        /// until the slot is drained. That wait keeps the next write from overwriting staged bytes
        /// that have not been read.
        /// </summary>
        private async ValueTask SubmitFromProducerAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken)
        {
            if (buffer.IsEmpty)
                return;

            TaskCompletionSource completion;
            lock (_sync)
            {
                // After disposal, producer writes fail as cancellation, which ends CopyToAsync in
                // RunProducerAsync.
                if (_disposed)
                    throw new OperationCanceledException(_producerCts.Token);

                if (_stagingBuffer.Length < buffer.Length)
                {
                    // The buffer only grows, to at least 64 KiB, and is reused across writes; a
                    // 10-byte write after a 100 KiB one reuses the 100 KiB array.
                    _stagingBuffer = new byte[Math.Max(buffer.Length, 64 * 1024)];
                }

                buffer.CopyTo(_stagingBuffer);
                _activeOffset = 0;
                _activeLength = buffer.Length;

                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _slotConsumedTcs = completion;
                _dataReadyTcs?.TrySetResult();
                _dataReadyTcs = null;
            }

            // Either the producer's own token or the source's linked token, cancelled by the
            // caller or by DisposeAsync, ends the wait.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _producerCts.Token);
            await completion.Task.WaitAsync(linked.Token).ConfigureAwait(false);
        }

        private void EnsureProducerStarted()
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                // An in-memory source has no producer, and the flag set under the lock keeps a
                // second reader from starting a second copy.
                if (_sourceContent is null || _producerStarted)
                    return;

                _producerStarted = true;
                _producerTask = RunProducerAsync();
            }
        }

        /// <summary>
        /// Copies the source content into the bridge stream until it ends. It marks completion or
        /// captures the error, and wakes a waiting reader in either case, so reads never hang on a
        /// finished producer.
        /// </summary>
        private async Task RunProducerAsync()
        {
            try
            {
                await using var sinkStream = new BridgeSinkStream(this);
                await _sourceContent!
                    .CopyToAsync(sinkStream, null, _producerCts.Token)
                    .ConfigureAwait(false);

                lock (_sync)
                {
                    _producerCompleted = true;
                    _dataReadyTcs?.TrySetResult();
                    _dataReadyTcs = null;
                }
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    _producerError = ExceptionDispatchInfo.Capture(ex);
                    _dataReadyTcs?.TrySetResult();
                    _dataReadyTcs = null;
                }
            }
        }

        /// <summary>
        /// Idempotent. It marks the source disposed first so new reads and writes throw, then
        /// cancels the producer, cancels pending handoffs to wake blocked readers and the producer,
        /// waits for the producer while ignoring its errors, and disposes the token source only
        /// after the producer has stopped using it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Task? producerTask;
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
                _preBufferedPayload = null;
                producerTask = _producerTask;
            }

            try
            {
                _producerCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            lock (_sync)
            {
                // Both handoffs are cancelled with the producer token so the waits blocked on them
                // end right away instead of waiting for data that will never come.
                _slotConsumedTcs?.TrySetCanceled(_producerCts.Token);
                _slotConsumedTcs = null;
                _dataReadyTcs?.TrySetCanceled(_producerCts.Token);
                _dataReadyTcs = null;
                _replayChunks.Clear();
            }

            if (producerTask is not null)
            {
                try
                {
                    await producerTask.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            _producerCts.Dispose();
        }
    }
}
