using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.RemoteAccess;

/// <summary>The verifiable outcome of one relayed desktop-session pump.</summary>
/// <param name="ReasonCode">Why the session stopped — <c>disconnected</c>, <c>relay_dropped</c>,
/// <c>frame_authentication_failed</c>, or the relay transport's own terminal reason code.</param>
/// <param name="LocalToRemoteBytes">Plaintext bytes carried from the local backend toward the remote
/// viewer side (host → viewer).</param>
/// <param name="RemoteToLocalBytes">Plaintext bytes carried from the remote viewer side back into the
/// local backend (viewer → host).</param>
/// <param name="FramesSent">Next outbound frame sequence when the session ended.</param>
/// <param name="FramesReceived">Next inbound frame sequence when the session ended.</param>
public sealed record RemoteDesktopPumpReport(
	string ReasonCode,
	long LocalToRemoteBytes,
	long RemoteToLocalBytes,
	ulong FramesSent,
	ulong FramesReceived);

/// <summary>
/// Pumps opaque backend bytes between <em>one</em> established local stream and <em>one</em> relay
/// transport, sealing every frame with the session's key.
///
/// <para><see cref="RunAsync(Stream, WebSocket, RemoteDesktopSessionKeys, ReadOnlyMemory{byte}, CancellationToken)"/>
/// never returns while either copy direction is still running: the session is one flat
/// <c>WhenAll</c> over exactly one task per direction.</para>
///
/// <para>Frames are sent under a single send gate, so the per-direction nonce counters see strict
/// frame order.</para>
/// </summary>
public static class RemoteDesktopStreamPump
{
	/// <summary>
	/// Runs one relayed desktop session to completion.
	/// </summary>
	/// <param name="prologue">Any already-adopted plaintext bytes that must be sealed <em>first</em>
	/// toward the remote endpoint.</param>
	public static async Task<RemoteDesktopPumpReport> RunAsync(
		Stream localStream,
		WebSocket relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> prologue,
		CancellationToken cancellationToken) =>
		await RunAsync(localStream, relay, keys, prologue, ReadOnlyMemory<byte>.Empty, false, cancellationToken).ConfigureAwait(false);

	/// <summary>
	/// Runs one relayed desktop session, optionally sending an authenticated empty ready frame first.
	/// </summary>
	public static async Task<RemoteDesktopPumpReport> RunAsync(
		Stream localStream,
		WebSocket relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> prologue,
		bool sendAuthenticatedReadyFrame,
		CancellationToken cancellationToken) =>
		await RunAsync(localStream, relay, keys, prologue, ReadOnlyMemory<byte>.Empty, sendAuthenticatedReadyFrame, cancellationToken).ConfigureAwait(false);

	/// <summary>
	/// Runs one relayed desktop session, optionally writing already-adopted plaintext in either
	/// direction before ordinary pump traffic.
	/// </summary>
	public static async Task<RemoteDesktopPumpReport> RunAsync(
		Stream localStream,
		WebSocket relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> prologue,
		ReadOnlyMemory<byte> authenticatedInboundPrologue,
		CancellationToken cancellationToken) =>
		await RunAsync(localStream, relay, keys, prologue, authenticatedInboundPrologue, false, cancellationToken).ConfigureAwait(false);

	private static Task<RemoteDesktopPumpReport> RunAsync(
		Stream localStream,
		WebSocket relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> prologue,
		ReadOnlyMemory<byte> authenticatedInboundPrologue,
		bool sendAuthenticatedReadyFrame,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(relay);
		return RunAsync(
			localStream,
			new WebSocketRelayTransport(relay),
			keys,
			prologue,
			authenticatedInboundPrologue,
			sendAuthenticatedReadyFrame,
			cancellationToken);
	}

	/// <summary>Transport-independent pump; a <see cref="System.Net.WebSockets.WebSocket"/> relay is
	/// one such transport.</summary>
	public static Task<RemoteDesktopPumpReport> RunAsync(
		Stream localStream,
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> prologue,
		ReadOnlyMemory<byte> authenticatedInboundPrologue,
		bool sendAuthenticatedReadyFrame,
		CancellationToken cancellationToken) =>
		RunAsync(
			localStream,
			relay,
			keys,
			prologue,
			authenticatedInboundPrologue,
			sendAuthenticatedReadyFrame,
			keepaliveInterval: null,
			cancellationToken);

	/// <summary>Transport-independent pump with an explicit keepalive cadence. A positive interval
	/// sets the cadence; null or a non-positive interval falls back to the protocol default.</summary>
	public static async Task<RemoteDesktopPumpReport> RunAsync(
		Stream localStream,
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> prologue,
		ReadOnlyMemory<byte> authenticatedInboundPrologue,
		bool sendAuthenticatedReadyFrame,
		TimeSpan? keepaliveInterval,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(localStream);
		ArgumentNullException.ThrowIfNull(relay);
		ArgumentNullException.ThrowIfNull(keys);
		// The transport's preferred slice is clamped to 1..65536 bytes. For example, the WebSocket
		// transport's 12288 sends a 30000-byte prologue as frames of 12288, 12288 and 5424 bytes.
		var maxSliceBytes = Math.Clamp(relay.MaxPlaintextSliceBytes, 1, 65536);
		var effectiveKeepalive = keepaliveInterval > TimeSpan.Zero
			? keepaliveInterval.Value
			: RemoteDesktopProtocol.DataKeepaliveInterval;
		var state = new PumpState();
		// A linked source lets either copy direction or the keepalive loop stop the whole session
		// without cancelling the caller's token.
		using var pipe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		try
		{
			// An authenticated empty Keepalive frame proves the channel and direction key to the peer.
			if (sendAuthenticatedReadyFrame)
			{
				// This runs before the prologue, so the ready frame takes the first outbound
				// sequence.
				await SendFrameAsync(
					relay,
					keys,
					RemoteDesktopFrameType.Keepalive,
					ReadOnlyMemory<byte>.Empty,
					state,
					pipe.Token).ConfigureAwait(false);
			}

			// The adopted prologue is sent ahead of both copy directions.
			if (!prologue.IsEmpty)
			{
				// Prologue frames go out one at a time and in order, before any copy task starts,
				// so they precede all local traffic.
				for (var offset = 0; offset < prologue.Length;)
				{
					var sliceLength = Math.Min(maxSliceBytes, prologue.Length - offset);
					await SendFrameAsync(
						relay,
						keys,
						RemoteDesktopFrameType.Data,
						prologue.Slice(offset, sliceLength),
						state,
						pipe.Token).ConfigureAwait(false);
					offset += sliceLength;
				}
			}

			// Flat WhenAll over one task per direction.
			var localToRelay = CopyLocalToRelayAsync(localStream, relay, keys, maxSliceBytes, state, pipe);
			// The inbound prologue is handed to this task so it reaches the local stream before
			// any relayed frame.
			var relayToLocal = CopyRelayToLocalAsync(localStream, relay, keys, authenticatedInboundPrologue, state, pipe);
			// The keepalive task must end before this method returns.
			var keepalive = RunKeepaliveLoopAsync(relay, keys, state, effectiveKeepalive, pipe);
			try
			{
				// Each copy task cancels the pipe in its finally block, so when one direction ends
				// the other is stopped and this completes.
				await Task.WhenAll(localToRelay, relayToLocal).ConfigureAwait(false);
			}
			finally
			{
				// Cancelling stops the keepalive loop. Awaiting it here ensures no keepalive is
				// still sending once the pipe is disposed on return.
				Cancel(pipe);
				await keepalive.ConfigureAwait(false);
			}
		}
		catch (Exception exception) when (
			exception is OperationCanceledException or WebSocketException or HttpRequestException or IOException)
		{
			// A reason already recorded by a copy task wins, because NoteReason keeps the first
			// one.
			state.NoteReason(relay.TerminalReasonCode ?? "relay_dropped");
		}
		catch (System.Security.Cryptography.CryptographicException)
		{
			// A failed AEAD tag is attacker-controllable ciphertext, so it must never propagate
			// unhandled — the session simply ends.
			state.NoteReason("frame_authentication_failed");
		}

		// Frame counts come from the key sequences, so they include ready, keepalive and Close
		// frames as well as Data frames.
		return new RemoteDesktopPumpReport(
			state.ReasonCode ?? "disconnected",
			state.LocalToRemoteBytes,
			state.RemoteToLocalBytes,
			keys.Outbound.NextSequence,
			keys.Inbound.NextSequence);
	}

	/// <summary>Reads plaintext from the local backend, seals it as Data frames and writes them
	/// toward the relay. On local EOF it sends an authenticated Close so the peer learns the session
	/// is over.</summary>
	private static async Task CopyLocalToRelayAsync(
		Stream localStream,
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		int maxSliceBytes,
		PumpState state,
		CancellationTokenSource pipe)
	{
		var buffer = new byte[maxSliceBytes];
		try
		{
			while (!pipe.IsCancellationRequested)
			{
				var read = await localStream.ReadAsync(buffer.AsMemory(0, maxSliceBytes), pipe.Token)
					.ConfigureAwait(false);
				// A zero-byte read is local end-of-stream.
				if (read <= 0)
				{
					state.NoteReason("disconnected");
					// Close is sent before the finally cancels the pipe, because a cancelled token
					// would stop the Close from being sent.
					await TrySendCloseAsync(relay, keys, state, pipe.Token).ConfigureAwait(false);
					return;
				}

				await SendFrameAsync(
					relay,
					keys,
					RemoteDesktopFrameType.Data,
					buffer.AsMemory(0, read),
					state,
					pipe.Token).ConfigureAwait(false);
				// Counts plaintext bytes only after the frame was handed to the transport, so a
				// failed send is not counted.
				state.AddLocalToRemote(read);
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation here usually comes from the sibling direction. No fallback reason is
			// recorded, so the sibling's own reason stands.
			var terminalReason = relay.TerminalReasonCode;
			if (terminalReason is not null)
			{
				state.NoteReason(terminalReason);
			}
		}
		catch (HttpRequestException)
		{
			state.NoteReason(relay.TerminalReasonCode ?? "relay_dropped");
		}
		catch (Exception exception) when (
			exception is IOException or WebSocketException or ObjectDisposedException)
		{
			state.NoteReason(relay.TerminalReasonCode ?? "disconnected");
		}
		finally
		{
			// Ending this direction for any reason also ends the other direction and the keepalive
			// loop.
			Cancel(pipe);
		}
	}

	/// <summary>Receives authenticated frames, opens them, writes Data plaintext into the local
	/// backend, and treats Close (or relay closure) as the end of the session — cancelling the
	/// sibling copy.</summary>
	private static async Task CopyRelayToLocalAsync(
		Stream localStream,
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		ReadOnlyMemory<byte> authenticatedInboundPrologue,
		PumpState state,
		CancellationTokenSource pipe)
	{
		try
		{
			// This task is the only writer of the local stream, so the inbound prologue goes first.
			if (!authenticatedInboundPrologue.IsEmpty)
			{
				// The inbound prologue is flushed and counted before the first relay frame is
				// received.
				await localStream.WriteAsync(authenticatedInboundPrologue, pipe.Token).ConfigureAwait(false);
				await localStream.FlushAsync(pipe.Token).ConfigureAwait(false);
				state.AddRemoteToLocal(authenticatedInboundPrologue.Length);
			}

			while (!pipe.IsCancellationRequested)
			{
				// Null means the relay closed, sent a non-binary message, or sent an oversized
				// message.
				var wire = await relay.ReceiveFrameAsync(pipe.Token).ConfigureAwait(false);
				if (wire is null)
				{
					state.NoteReason(relay.TerminalReasonCode ?? "relay_dropped");
					return;
				}

				RemoteDesktopFrameType frameType;
				byte[] plaintext;
				// A frame that fails authentication ends this direction without throwing. The
				// finally block then stops the rest of the session.
				try
				{
					(frameType, plaintext) = keys.Inbound.Open(wire);
				}
				catch (System.Security.Cryptography.CryptographicException)
				{
					state.NoteReason("frame_authentication_failed");
					return;
				}

				// The authoritative end signal is an authenticated Close frame.
				if (frameType == RemoteDesktopFrameType.Close)
				{
					state.NoteReason("disconnected");
					return;
				}

				// Keepalive frames are never written into the local backend.
				if (frameType != RemoteDesktopFrameType.Keepalive && plaintext.Length > 0)
				{
					// Empty Data frames are also skipped, so only non-empty payloads reach the
					// backend.
					await localStream.WriteAsync(plaintext, pipe.Token).ConfigureAwait(false);
					await localStream.FlushAsync(pipe.Token).ConfigureAwait(false);
					state.AddRemoteToLocal(plaintext.Length);
				}
			}
		}
		catch (OperationCanceledException)
		{
			var terminalReason = relay.TerminalReasonCode;
			if (terminalReason is not null)
			{
				state.NoteReason(terminalReason);
			}
		}
		catch (Exception exception) when (
			exception is IOException or WebSocketException or HttpRequestException
				or ObjectDisposedException or InvalidDataException)
		{
			state.NoteReason(relay.TerminalReasonCode ?? "relay_dropped");
		}
		finally
		{
			Cancel(pipe);
		}
	}

	/// <summary>Emits zero-length authenticated Keepalive frames once no frame has been sent for the
	/// given interval. Sends nothing while other frames are flowing.</summary>
	private static async Task RunKeepaliveLoopAsync(
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		PumpState state,
		TimeSpan interval,
		CancellationTokenSource pipe)
	{
		var token = pipe.Token;
		try
		{
			while (!token.IsCancellationRequested)
			{
				// Every sender touches the outbound timestamp, so any traffic postpones the
				// keepalive. With a 15 s interval and the last send 10 s ago, the loop waits 5 s
				// and then checks again.
				var idleFor = Stopwatch.GetElapsedTime(state.LastOutboundTimestamp);
				var dueIn = interval - idleFor;
				if (dueIn > TimeSpan.Zero)
				{
					await Task.Delay(dueIn, token).ConfigureAwait(false);
					continue;
				}

				// Once the outbound key state reports closed, the loop ends instead of sending
				// after Close.
				if (keys.Outbound.IsClosed)
				{
					return;
				}

				await SendFrameAsync(
					relay,
					keys,
					RemoteDesktopFrameType.Keepalive,
					ReadOnlyMemory<byte>.Empty,
					state,
					token).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception) when (
			exception is IOException or WebSocketException or HttpRequestException or ObjectDisposedException)
		{
			// A keepalive send failure ends the whole session, not just this loop.
			state.NoteReason(relay.TerminalReasonCode ?? "relay_dropped");
			Cancel(pipe);
		}
	}

	/// <summary>Seals one frame under the shared send gate so concurrent senders (the two copy
	/// directions and the keepalive loop) can never interleave or reorder the nonce sequence, and
	/// timestamps it for the keepalive schedule.</summary>
	private static async Task SendFrameAsync(
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		RemoteDesktopFrameType frameType,
		ReadOnlyMemory<byte> plaintext,
		PumpState state,
		CancellationToken cancellationToken)
	{
		// Only one frame is sealed and sent at a time. Waiting honours cancellation, so a stopped
		// session does not block here.
		await state.SendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// After the outbound state is closed, further frames are dropped without an error.
			if (keys.Outbound.IsClosed)
			{
				return;
			}

			var wire = keys.Outbound.Seal(frameType, plaintext.Span);
			// The timestamp is touched at seal time, before the send completes.
			state.TouchOutbound();
			await relay.SendFrameAsync(wire, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			state.SendGate.Release();
		}
	}

	/// <summary>
	/// Best-effort Close. The listed transport and cancellation failures are swallowed so local EOF
	/// still ends cleanly.
	/// </summary>
	private static async Task TrySendCloseAsync(
		IRemoteDesktopRelayTransport relay,
		RemoteDesktopSessionKeys keys,
		PumpState state,
		CancellationToken cancellationToken)
	{
		try
		{
			await SendFrameAsync(
				relay,
				keys,
				RemoteDesktopFrameType.Close,
				ReadOnlyMemory<byte>.Empty,
				state,
				cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (
			exception is WebSocketException or HttpRequestException or IOException
				or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
		{
			// The peer or socket is already gone — there is nobody left to notify.
		}
	}

	private static void Cancel(CancellationTokenSource pipe)
	{
		try
		{
			// Late callers can reach this after the pump has disposed the linked source.
			pipe.Cancel();
		}
		catch (ObjectDisposedException)
		{
			// The pump already finished and disposed its combined source.
		}
	}

	/// <summary>Mutable per-session bookkeeping shared by the two copy directions and the keepalive
	/// loop. Sequences live in the key state, never here.</summary>
	private sealed class PumpState
	{
		private long _localToRemote;

		private long _remoteToLocal;

		/// <summary>
		/// Starts at construction time, so the first keepalive waits a full interval.
		/// </summary>
		private long _lastOutboundTimestamp = Stopwatch.GetTimestamp();

		/// <summary>Why the session stopped — the FIRST recorded cause wins.</summary>
		public string? ReasonCode { get; private set; }

		public long LocalToRemoteBytes => Interlocked.Read(ref _localToRemote);

		public long RemoteToLocalBytes => Interlocked.Read(ref _remoteToLocal);

		public long LastOutboundTimestamp => Interlocked.Read(ref _lastOutboundTimestamp);

		/// <summary>
		/// A count of one admits a single sender, which keeps seal order and send order identical.
		/// </summary>
		public SemaphoreSlim SendGate { get; } = new(1, 1);

		public void TouchOutbound() =>
			Interlocked.Exchange(ref _lastOutboundTimestamp, Stopwatch.GetTimestamp());

		public void AddLocalToRemote(int count) => Interlocked.Add(ref _localToRemote, count);

		public void AddRemoteToLocal(int count) => Interlocked.Add(ref _remoteToLocal, count);

		public void NoteReason(string reason)
		{
			// Later reasons are ignored once one is set.
			ReasonCode ??= reason;
		}
	}

	/// <summary>WebSocket relay transport; each binary message carries one frame.</summary>
	private sealed class WebSocketRelayTransport : IRemoteDesktopRelayTransport
	{
		private readonly WebSocket _relay;

		private readonly byte[] _receiveBuffer;

		public WebSocketRelayTransport(WebSocket relay)
		{
			_relay = relay;
			// The buffer is reused for every receive, so only one ReceiveFrameAsync may run at a
			// time. Here only the relay-to-local task calls it.
			_receiveBuffer = new byte[65792];
		}

		/// <summary>
		/// Well below the pump's 65536 clamp, so this value is used as is.
		/// </summary>
		public int MaxPlaintextSliceBytes => 12288;

		/// <summary>
		/// This transport never supplies a reason, so the pump falls back to its own codes.
		/// </summary>
		public string? TerminalReasonCode => null;

		public Task SendFrameAsync(ReadOnlyMemory<byte> wire, CancellationToken cancellationToken) =>
			_relay.SendAsync(wire, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).AsTask();

		public async Task<byte[]?> ReceiveFrameAsync(CancellationToken cancellationToken)
		{
			// Fragments of one WebSocket message are joined into a single frame.
			using var assembled = new MemoryStream();
			WebSocketReceiveResult result;
			do
			{
				result = await _relay.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), cancellationToken)
					.ConfigureAwait(false);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					return null;
				}

				// Text messages are not frames and end the session the same way a close does.
				if (result.MessageType != WebSocketMessageType.Binary)
				{
					return null;
				}

				// Bound BEFORE buffering — never assume the peer fragments fairly.
				if (assembled.Length + result.Count > 65792L)
				{
					return null;
				}

				assembled.Write(_receiveBuffer, 0, result.Count);
			}
			while (!result.EndOfMessage);

			return assembled.ToArray();
		}
	}
}
