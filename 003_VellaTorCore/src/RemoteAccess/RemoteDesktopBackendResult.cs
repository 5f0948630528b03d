/*
 * Connects to a local RFB (VNC) backend, authenticates with VNC password authentication and
 * reports the outcome as a short reason code. ConnectAsync validates the endpoint, opens a TCP
 * connection under a connect timeout, then runs HandshakeAsync under a separate handshake timeout.
 * On success the open client and stream are handed to a RemoteDesktopBackendConnection; on failure
 * the socket is disposed and a connection carrying only the result is returned. Expected network
 * and protocol errors become reason codes, while cancellation by the caller's token is rethrown.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace VellaTor.Core.RemoteAccess;

public sealed record RemoteDesktopBackendResult(
    bool Authenticated,
    string ReasonCode,
    RfbVersion NegotiatedVersion = RfbVersion.Unsupported)
{
    public static RemoteDesktopBackendResult Ok(RfbVersion version) => new(
        true,
        "ok",
        version);

    public static RemoteDesktopBackendResult Fail(
        string reasonCode,
        RfbVersion version = RfbVersion.Unsupported) => new(
        false,
        reasonCode,
        version);

    /// <summary>
    /// Reason codes not listed here, such as "backend_not_loopback" or "credential_missing", map to
    /// SetupRequired.
    /// </summary>
    public RemoteDesktopState ToCapabilityState() => ReasonCode switch
    {
        "ok" => RemoteDesktopState.Ready,
        "backend_unreachable" => RemoteDesktopState.BackendUnreachable,
        "backend_credential_rejected" => RemoteDesktopState.AuthFailed,
        "backend_unsupported_auth" => RemoteDesktopState.UnsupportedAuth,
        _ => RemoteDesktopState.SetupRequired,
    };
}

public sealed class RemoteDesktopBackendClient
{
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _handshakeTimeout;

    public RemoteDesktopBackendClient(
        TimeSpan? connectTimeout = null,
        TimeSpan? handshakeTimeout = null)
    {
        _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(5);
        _handshakeTimeout = handshakeTimeout ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// The using disposes the connection before returning, so only the result survives and an
    /// authenticated socket is closed at once.
    /// </summary>
    public async Task<RemoteDesktopBackendResult> ProbeAsync(
        RemoteDesktopBackendEndpoint endpoint,
        string password,
        CancellationToken cancellationToken)
    {
        using var connection = await ConnectAsync(
            endpoint,
            password,
            cancellationToken).ConfigureAwait(false);

        return connection.Result;
    }

    public async Task<RemoteDesktopBackendConnection> ConnectAsync(
        RemoteDesktopBackendEndpoint endpoint,
        string password,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(password);

        // These checks run before any socket is created. A port outside 1..65535 is reported as
        // unreachable rather than as an argument error.
        if (!endpoint.IsValid)
            return RemoteDesktopBackendConnection.Failed(
                "backend_unreachable");

        if (!IPAddress.IsLoopback(endpoint.Address))
            return RemoteDesktopBackendConnection.Failed(
                "backend_not_loopback");

        if (password.Length == 0)
            return RemoteDesktopBackendConnection.Failed("credential_missing");

        TcpClient? client = null;

        try
        {
            client = new TcpClient(endpoint.Address.AddressFamily)
            {
                NoDelay = true,
            };

            // The linked source fires on either the caller's token or the connect timeout. The
            // filter below reports a socket error or a timeout as unreachable only when the caller
            // has not cancelled. A caller cancellation escapes to the outer catch and is rethrown.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(
                       cancellationToken))
            {
                connectCts.CancelAfter(_connectTimeout);

                try
                {
                    await client.ConnectAsync(
                            endpoint.Address,
                            endpoint.Port,
                            connectCts.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    (
                        exception is SocketException
                        || exception is OperationCanceledException
                    )
                    && !cancellationToken.IsCancellationRequested)
                {
                    client.Dispose();

                    return RemoteDesktopBackendConnection.Failed(
                        "backend_unreachable");
                }
            }

            var stream = client.GetStream();

            // The handshake timeout starts only after the connection is made, so the two limits
            // are separate budgets. With the defaults that is up to 5 s to connect plus 10 s to
            // negotiate.
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);

            handshakeCts.CancelAfter(_handshakeTimeout);

            var result = await HandshakeAsync(
                stream,
                password,
                handshakeCts.Token).ConfigureAwait(false);

            // A rejected handshake keeps the negotiated version in the failed result.
            if (!result.Authenticated)
            {
                client.Dispose();

                return RemoteDesktopBackendConnection.Failed(
                    result.ReasonCode,
                    result.NegotiatedVersion);
            }

            var authenticated =
                RemoteDesktopBackendConnection.Succeeded(
                    client,
                    stream,
                    result);

            // The caller owns the connection lifetime from this point.
            client = null;

            return authenticated;
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            client?.Dispose();

            throw;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is SocketException
            || exception is InvalidDataException
            || exception is OperationCanceledException)
        {
            client?.Dispose();

            return RemoteDesktopBackendConnection.Failed(
                "backend_unreachable");
        }
        catch (CryptographicException)
        {
            // A CryptographicException raised while connecting or handshaking is reported as
            // unsupported authentication rather than as unreachable.
            client?.Dispose();

            return RemoteDesktopBackendConnection.Failed(
                "backend_unsupported_auth");
        }
    }

    internal static async Task<RemoteDesktopBackendResult> HandshakeAsync(
        Stream stream,
        string password,
        CancellationToken cancellationToken)
    {
        // The RFB version message is exactly 12 bytes, for example "RFB 003.008\n". An
        // unrecognised version ends the handshake before anything is written.
        var bannerBytes = await RfbStream.ReadExactlyAsync(
            stream,
            12,
            cancellationToken).ConfigureAwait(false);

        var backendVersion = RfbProtocol.ParseVersionBanner(bannerBytes);

        if (backendVersion == RfbVersion.Unsupported)
            return RemoteDesktopBackendResult.Fail(
                "backend_unsupported_auth");

        // The client offers 3.8 and Negotiate picks the version used for the rest of the exchange.
        // That version is echoed back, which is how RFB confirms the choice to the server.
        var negotiated = RfbProtocol.Negotiate(
            RfbVersion.V3_8,
            backendVersion);

        await RfbStream.WriteAsync(
            stream,
            RfbProtocol.VersionBanner(negotiated),
            cancellationToken).ConfigureAwait(false);

        // In RFB 3.3 the server dictates a single 4-byte security type. A value of 0 means failure
        // and is followed by a reason string, 2 is VNC authentication, and any other value is
        // unsupported.
        if (negotiated == RfbVersion.V3_3)
        {
            var securityType = await RfbStream.ReadUInt32Async(
                stream,
                cancellationToken).ConfigureAwait(false);

            if (securityType == 0)
            {
                await DrainFailureReasonAsync(
                    stream,
                    cancellationToken).ConfigureAwait(false);

                return RemoteDesktopBackendResult.Fail(
                    "backend_unsupported_auth",
                    negotiated);
            }

            if (securityType != 2)
                return RemoteDesktopBackendResult.Fail(
                    "backend_unsupported_auth",
                    negotiated);
        }
        else
        {
            // Later versions send a one-byte count and then that many type bytes. The client must
            // answer with the single byte of the type it picks, here 2.
            var securityCount = await RfbStream.ReadByteAsync(
                stream,
                cancellationToken).ConfigureAwait(false);

            if (securityCount == 0)
            {
                await DrainFailureReasonAsync(
                    stream,
                    cancellationToken).ConfigureAwait(false);

                return RemoteDesktopBackendResult.Fail(
                    "backend_unsupported_auth",
                    negotiated);
            }

            var offered = await RfbStream.ReadExactlyAsync(
                stream,
                securityCount,
                cancellationToken).ConfigureAwait(false);

            if (!offered.Contains((byte)2))
                return RemoteDesktopBackendResult.Fail(
                    "backend_unsupported_auth",
                    negotiated);

            await RfbStream.WriteAsync(
                stream,
                new byte[] { 2 },
                cancellationToken).ConfigureAwait(false);
        }

        // VNC authentication sends a 16-byte challenge, and the response is derived from it
        // together with the password.
        var challenge = await RfbStream.ReadExactlyAsync(
            stream,
            16,
            cancellationToken).ConfigureAwait(false);

        var response = RfbProtocol.ComputeVncAuthResponse(
            password,
            challenge);

        try
        {
            await RfbStream.WriteAsync(
                stream,
                response,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The response is derived from the password, so it is wiped even when the write
            // throws.
            CryptographicOperations.ZeroMemory(response);
        }

        // The 4-byte security result is 0 for success; any other value means the password was
        // rejected.
        var result = await RfbStream.ReadUInt32Async(
            stream,
            cancellationToken).ConfigureAwait(false);

        if (result != 0)
        {
            // Whether a reason string follows a failed result depends on the negotiated version,
            // so it is drained only when RfbProtocol says one is sent.
            if (RfbProtocol.SecurityFailureCarriesReason(negotiated))
            {
                await DrainFailureReasonAsync(
                    stream,
                    cancellationToken).ConfigureAwait(false);
            }

            return RemoteDesktopBackendResult.Fail(
                "backend_credential_rejected",
                negotiated);
        }

        return RemoteDesktopBackendResult.Ok(negotiated);
    }

    /// <summary>
    /// Reads and discards the failure reason string. Read errors and cancellations are swallowed so
    /// the calling path still returns its own failure code instead of backend_unreachable.
    /// </summary>
    private static async Task DrainFailureReasonAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        try
        {
            await RfbStream.ReadLengthPrefixedStringAsync(
                stream,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is InvalidDataException
            || exception is OperationCanceledException)
        {
        }
    }
}

/// <summary>
/// Holds the outcome of ConnectAsync and, when it is authenticated, the open socket. Failed
/// instances carry no client or stream, so Authenticated also requires a stream and Dispose does
/// nothing for them.
/// </summary>
public sealed class RemoteDesktopBackendConnection : IDisposable
{
    private readonly TcpClient? _client;

    private RemoteDesktopBackendConnection(
        TcpClient? client,
        Stream? stream,
        RemoteDesktopBackendResult result)
    {
        _client = client;
        Stream = stream;
        Result = result;
    }

    public static RemoteDesktopBackendConnection Succeeded(
        TcpClient client,
        Stream stream,
        RemoteDesktopBackendResult result) => new(
        client,
        stream,
        result);

    public static RemoteDesktopBackendConnection Failed(
        string reasonCode,
        RfbVersion version = RfbVersion.Unsupported) => new(
        null,
        null,
        RemoteDesktopBackendResult.Fail(reasonCode, version));

    public Stream? Stream { get; }
    public RemoteDesktopBackendResult Result { get; }
    public bool Authenticated => Result.Authenticated && Stream is not null;

    /// <summary>
    /// Disposing the TcpClient also closes the stream returned by GetStream, so Stream must not be
    /// used after this.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
    }
}
