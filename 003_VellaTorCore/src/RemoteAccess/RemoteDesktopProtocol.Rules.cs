using System.Security.Cryptography;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Fixed rules of the remote-desktop relay protocol: the supported version, the session id
/// form, the offer and replay windows, and the frame-poll query names.
/// </summary>
public static class RemoteDesktopProtocol
{
    /// <summary>The only protocol version this build speaks.</summary>
    public const int ProtocolVersion = 2;

    /// <summary>A session id is 32 lowercase hex characters (16 random bytes).</summary>
    public const int SessionIdLength = 32;

    /// <summary>How long a minted offer may be used to establish its session.</summary>
    public static readonly TimeSpan EstablishmentTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a consumed session id is remembered; far longer than an offer lives plus the
    /// clock skew, so no offer can be replayed within its window.
    /// </summary>
    public static readonly TimeSpan ReplayCacheRetention = TimeSpan.FromMinutes(30);

    /// <summary>Idle time after which the pump sends an authenticated keepalive frame.</summary>
    public static readonly TimeSpan DataKeepaliveInterval = TimeSpan.FromSeconds(15);

    public const string SessionQueryParameter = "session";
    public const string FromSeqQueryParameter = "fromSeq";
    public const string AckSeqQueryParameter = "ackSeq";
    public const string LimitQueryParameter = "limit";
    public const string WaitQueryParameter = "waitMs";

    public static bool IsProtocolVersionSupported(int version) => version == ProtocolVersion;

    public static string NewSessionId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(SessionIdLength / 2)).ToLowerInvariant();

    public static bool IsValidSessionId(string? sessionId)
    {
        if (sessionId is null || sessionId.Length != SessionIdLength) return false;
        foreach (var c in sessionId)
        {
            if (!char.IsAsciiDigit(c) && c is not (>= 'a' and <= 'f')) return false;
        }
        return true;
    }
}
