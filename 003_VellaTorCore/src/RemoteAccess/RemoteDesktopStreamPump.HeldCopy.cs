/*
 * Moves bytes in both directions between one local stream and a relay websocket: each outbound
 * chunk is sealed into one binary message, and each inbound message is opened with the session
 * keys. RunAsync may first send an empty keepalive and a prologue frame. It then runs two loops
 * concurrently that share a PumpState and one linked cancellation source, and whichever loop ends
 * first cancels the source to stop the other. The first reason noted in PumpState is the one
 * reported, and frame counts come from the keys' sequence counters.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.RemoteAccess;

/// <summary>Outcome statistics for one completed byte-pump session (never logs byte contents).</summary>
public sealed record RemoteDesktopPumpReport(
    string ReasonCode,
    long LocalToRemoteBytes,
    long RemoteToLocalBytes,
    ulong FramesSent,
    ulong FramesReceived);

/// <summary>
/// The remote-desktop byte pump: once both parties have adopted v2 session
/// keys, this copies bytes between the relay websocket and one local stream
/// until either side closes, the connection drops, or cancellation is requested.
///
/// Each chunk travels as one sealed binary websocket message; the relay only
/// forwards it. Nothing in this class logs or persists plaintext bytes; only
/// the aggregate byte/frame counters are surfaced in the final report.
/// </summary>
public static class RemoteDesktopStreamPump
{
    /// <summary>
    /// Largest plaintext chunk per outbound data frame, because one local read never returns more
    /// than the buffer holds.
    /// </summary>
    private const int LocalReadBufferBytes = 65536;
    /// <summary>
    /// This is 256 bytes above LocalReadBufferBytes; the receive buffer is this size, and an
    /// inbound message whose assembled size passes it ends the session.
    /// </summary>
    private const int MaxInboundFrameBytes = 65792;

    /// <summary>
    /// Convenience overload with no inbound prologue and no ready frame.
    /// </summary>
    public static Task<RemoteDesktopPumpReport> RunAsync(
        Stream localStream,
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        ReadOnlyMemory<byte> prologue,
        CancellationToken cancellationToken)
        => RunAsync(localStream, relay, keys, prologue, ReadOnlyMemory<byte>.Empty, cancellationToken);

    /// <summary>
    /// Overload that can send an empty keepalive before anything else, with no inbound prologue.
    /// </summary>
    public static Task<RemoteDesktopPumpReport> RunAsync(
        Stream localStream,
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        ReadOnlyMemory<byte> prologue,
        bool sendAuthenticatedReadyFrame,
        CancellationToken cancellationToken)
        => RunAsync(localStream, relay, keys, prologue, ReadOnlyMemory<byte>.Empty, sendAuthenticatedReadyFrame, cancellationToken);

    /// <summary>
    /// Overload that writes the given bytes to the local stream before reading any relay frame,
    /// with no ready frame.
    /// </summary>
    public static Task<RemoteDesktopPumpReport> RunAsync(
        Stream localStream,
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        ReadOnlyMemory<byte> prologue,
        ReadOnlyMemory<byte> authenticatedInboundPrologue,
        CancellationToken cancellationToken)
        => RunAsync(localStream, relay, keys, prologue, authenticatedInboundPrologue, false, cancellationToken);

    private static async Task<RemoteDesktopPumpReport> RunAsync(
        Stream localStream,
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        ReadOnlyMemory<byte> prologue,
        ReadOnlyMemory<byte> authenticatedInboundPrologue,
        bool sendAuthenticatedReadyFrame,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(localStream);
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentNullException.ThrowIfNull(keys);

        var state = new PumpState();
        // The linked source lets either copy loop stop the other through Cancel while still
        // honouring the caller's token.
        using var pipe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The ready frame is a Keepalive with no payload, which CopyRelayToLocalAsync reads
            // but never writes to its local stream.
            if (sendAuthenticatedReadyFrame)
            {
                await SendFrameAsync(relay, keys, RemoteDesktopFrameType.Keepalive, ReadOnlyMemory<byte>.Empty, state, pipe.Token).ConfigureAwait(false);
            }

            // The prologue goes out as a Data frame before any locally read bytes, and its length
            // is not added to LocalToRemoteBytes.
            if (!prologue.IsEmpty)
            {
                await SendFrameAsync(relay, keys, RemoteDesktopFrameType.Data, prologue, state, pipe.Token).ConfigureAwait(false);
            }

            var localToRemote = CopyLocalToRelayAsync(localStream, relay, keys, state, pipe);
            var remoteToLocal = CopyRelayToLocalAsync(localStream, relay, keys, authenticatedInboundPrologue, state, pipe);
            // Both loops catch cancellation and transport errors themselves, so the catches below
            // mainly see exceptions from the two initial sends, or a CryptographicException from
            // sealing inside the local loop.
            await Task.WhenAll(localToRemote, remoteToLocal).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException)
        {
            // NoteReason keeps any earlier reason, so this takes effect only when nothing was
            // recorded first.
            state.NoteReason("relay_dropped");
        }
        catch (CryptographicException)
        {
            state.NoteReason("frame_authentication_failed");
        }

        // With no noted reason the report says disconnected; frame counts are read from the keys'
        // next sequence values rather than counted here.
        return new RemoteDesktopPumpReport(
            state.ReasonCode ?? "disconnected",
            state.LocalToRemoteBytes,
            state.RemoteToLocalBytes,
            keys.Outbound.NextSequence,
            keys.Inbound.NextSequence);
    }

    private static async Task CopyLocalToRelayAsync(
        Stream localStream,
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        PumpState state,
        CancellationTokenSource pipe)
    {
        var buffer = new byte[LocalReadBufferBytes];
        try
        {
            while (!pipe.IsCancellationRequested)
            {
                var read = await localStream.ReadAsync(buffer, pipe.Token).ConfigureAwait(false);
                // A read of zero means the local stream has ended, so the peer gets a best-effort
                // Close frame and this loop stops.
                if (read <= 0)
                {
                    state.NoteReason("disconnected");
                    await TrySendCloseAsync(relay, keys, state, pipe.Token).ConfigureAwait(false);
                    return;
                }

                await SendFrameAsync(relay, keys, RemoteDesktopFrameType.Data, buffer.AsMemory(0, read), state, pipe.Token).ConfigureAwait(false);
                // Bytes are counted only after their send completes, so a chunk whose send throws
                // is not reported.
                state.AddLocalToRemote(read);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or WebSocketException or ObjectDisposedException)
        {
            state.NoteReason("disconnected");
        }
        finally
        {
            // However this loop ends, cancelling the shared source also stops the relay-to-local
            // loop.
            Cancel(pipe);
        }
    }

    private static async Task CopyRelayToLocalAsync(
        Stream localStream,
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        ReadOnlyMemory<byte> authenticatedInboundPrologue,
        PumpState state,
        CancellationTokenSource pipe)
    {
        var buffer = new byte[MaxInboundFrameBytes];
        try
        {
            // Inbound prologue bytes reach the local stream before any relay frame is read, and
            // they count toward RemoteToLocalBytes.
            if (!authenticatedInboundPrologue.IsEmpty)
            {
                await localStream.WriteAsync(authenticatedInboundPrologue, pipe.Token).ConfigureAwait(false);
                await localStream.FlushAsync(pipe.Token).ConfigureAwait(false);
                state.AddRemoteToLocal(authenticatedInboundPrologue.Length);
            }
            while (!pipe.IsCancellationRequested)
            {
                var ciphertext = await ReceiveFrameAsync(relay, buffer, pipe.Token).ConfigureAwait(false);
                // Null covers a websocket Close, a non-binary message and an oversized message;
                // all three are reported as relay_dropped.
                if (ciphertext is null)
                {
                    state.NoteReason("relay_dropped");
                    return;
                }

                (RemoteDesktopFrameType FrameType, byte[] Plaintext) opened;
                try
                {
                    opened = keys.Inbound.Open(ciphertext);
                }
                catch (CryptographicException)
                {
                    // A failed AEAD open is never silently ignored: it ends the session.
                    state.NoteReason("frame_authentication_failed");
                    return;
                }

                // A Close frame from the peer ends this loop; the finally then cancels the
                // local-to-relay loop.
                if (opened.FrameType == RemoteDesktopFrameType.Close)
                {
                    state.NoteReason("disconnected");
                    return;
                }

                // Keepalive frames and empty payloads are consumed without a write, so they leave
                // the byte count unchanged.
                if (opened.FrameType != RemoteDesktopFrameType.Keepalive && opened.Plaintext.Length > 0)
                {
                    await localStream.WriteAsync(opened.Plaintext, pipe.Token).ConfigureAwait(false);
                    // Flushing after every frame passes the bytes on to the local side without
                    // waiting for more to accumulate.
                    await localStream.FlushAsync(pipe.Token).ConfigureAwait(false);
                    state.AddRemoteToLocal(opened.Plaintext.Length);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or WebSocketException or ObjectDisposedException)
        {
            state.NoteReason("relay_dropped");
        }
        finally
        {
            Cancel(pipe);
        }
    }

    private static async Task SendFrameAsync(
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        RemoteDesktopFrameType frameType,
        ReadOnlyMemory<byte> plaintext,
        PumpState state,
        CancellationToken cancellationToken)
    {
        // The gate lets one caller at a time seal and send, so frames go onto the socket in the
        // order they were sealed.
        await state.SendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Once the outbound direction is closed, further frames are dropped silently instead
            // of sealed.
            if (keys.Outbound.IsClosed)
            {
                return;
            }

            var sealed_ = keys.Outbound.Seal(frameType, plaintext.Span);
            await relay.SendAsync(sealed_, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            state.SendGate.Release();
        }
    }

    private static async Task TrySendCloseAsync(
        WebSocket relay,
        RemoteDesktopSessionKeys keys,
        PumpState state,
        CancellationToken cancellationToken)
    {
        // Close-frame failures are swallowed so the local loop can still return; a
        // CryptographicException from sealing is not in this list and still propagates.
        try
        {
            await SendFrameAsync(relay, keys, RemoteDesktopFrameType.Close, ReadOnlyMemory<byte>.Empty, state, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // Best effort: the relay may already be gone.
        }
    }

    private static async Task<byte[]?> ReceiveFrameAsync(WebSocket relay, byte[] buffer, CancellationToken cancellationToken)
    {
        // A message may arrive in several fragments, which are joined here until EndOfMessage.
        using var assembled = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await relay.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            // Text frames carry no meaning on this binary transport; they end the session.
            if (result.MessageType != WebSocketMessageType.Binary)
            {
                return null;
            }

            // Oversized frames end the session.
            if (assembled.Length + result.Count > MaxInboundFrameBytes)
            {
                return null;
            }

            assembled.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return assembled.ToArray();
    }

    private static void Cancel(CancellationTokenSource pipe)
    {
        // Cancelling a source that was already cancelled is harmless, and a disposed source is
        // ignored.
        try { pipe.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// One instance is shared by both loops and the initial sends of a single RunAsync call.
    /// </summary>
    private sealed class PumpState
    {
        private long _localToRemote;
        private long _remoteToLocal;

        public string? ReasonCode { get; private set; }
        /// <summary>
        /// Interlocked reads return whole 64-bit values while the other loop may be adding.
        /// </summary>
        public long LocalToRemoteBytes => Interlocked.Read(ref _localToRemote);
        public long RemoteToLocalBytes => Interlocked.Read(ref _remoteToLocal);
        public SemaphoreSlim SendGate { get; } = new(1, 1);

        public void AddLocalToRemote(int count) => Interlocked.Add(ref _localToRemote, count);
        public void AddRemoteToLocal(int count) => Interlocked.Add(ref _remoteToLocal, count);

        public void NoteReason(string reason)
        {
            // The first reason is kept: a frame_authentication_failed noted by the relay loop
            // stays even if the local loop later notes disconnected.
            ReasonCode ??= reason;
        }
    }
}
