using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Server;

/// <summary>
/// Checks the <c>Paddle-Signature</c> header of a Paddle Billing webhook:
/// <c>ts=&lt;unix seconds&gt;;h1=&lt;hex HMAC-SHA256&gt;</c>, where the HMAC covers
/// <c>ts + ":" + raw body</c> keyed with the notification destination's secret. Several h1 values
/// may appear while Paddle rotates the secret; any one matching is enough. A timestamp more than
/// five seconds away from now is refused, so a captured webhook cannot be replayed later.
/// </summary>
internal static class PaddleWebhookVerifier
{
    /// <summary>How far the signed timestamp may lie from the server clock.</summary>
    internal static readonly TimeSpan TimestampTolerance = TimeSpan.FromSeconds(5);

    /// <summary>
    /// True when the header has a timestamp within the tolerance and at least one h1 value of the
    /// right shape (64 hex digits); the signature itself is not checked.
    /// </summary>
    internal static bool IsWellFormedHeader(string? header, DateTimeOffset nowUtc) =>
        TryParse(header, nowUtc, out _, out var signatures) && signatures.Count > 0;

    /// <summary>
    /// True when the header is well formed and one of its h1 values equals the HMAC-SHA256 of
    /// <c>ts:body</c> under <paramref name="secret"/>, compared in constant time. A blank secret
    /// verifies nothing.
    /// </summary>
    internal static bool Verify(byte[] body, string? header, string? secret, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (string.IsNullOrWhiteSpace(secret) || !TryParse(header, nowUtc, out var timestamp, out var signatures) || signatures.Count == 0)
            return false;

        var prefix = Encoding.UTF8.GetBytes(timestamp + ":");
        var signedPayload = new byte[prefix.Length + body.Length];
        prefix.CopyTo(signedPayload, 0);
        body.CopyTo(signedPayload, prefix.Length);
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signedPayload);

        var matched = false;
        foreach (var signature in signatures)
            matched |= CryptographicOperations.FixedTimeEquals(expected, signature);
        return matched;
    }

    private static bool TryParse(string? header, DateTimeOffset nowUtc, out string timestamp, out List<byte[]> signatures)
    {
        timestamp = string.Empty;
        signatures = new List<byte[]>();
        if (string.IsNullOrWhiteSpace(header))
            return false;

        foreach (var part in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0)
                return false;
            var key = part[..separator];
            var value = part[(separator + 1)..];
            if (key == "ts")
            {
                timestamp = value;
            }
            else if (key == "h1")
            {
                if (value.Length != 64)
                    continue;
                try { signatures.Add(Convert.FromHexString(value)); }
                catch (FormatException) { }
            }
        }

        if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            return false;
        DateTimeOffset signedAt;
        try { signedAt = DateTimeOffset.FromUnixTimeSeconds(seconds); }
        catch (ArgumentOutOfRangeException) { return false; }
        return (nowUtc - signedAt).Duration() <= TimestampTolerance;
    }
}
