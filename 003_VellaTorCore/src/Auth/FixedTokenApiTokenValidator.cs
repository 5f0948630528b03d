/*
 * Validates API tokens against one configured value by comparing UTF-8 bytes in fixed time, and
 * flags well-known placeholder tokens.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Auth;

public sealed class FixedTokenApiTokenValidator : IApiTokenValidator
{
    private static readonly string[] KnownInsecureTokens =
    [
        "CHANGE_ME_TOKEN",
        "dev-token",
        "replace-with-strong-token"
    ];

    private readonly byte[] _expectedTokenBytes;

    public FixedTokenApiTokenValidator(string expectedToken)
        => _expectedTokenBytes = Encoding.UTF8.GetBytes(expectedToken ?? string.Empty);

    /// <summary>
    /// Trimmed, case-insensitive match against the placeholder list; null or blank input returns
    /// false.
    /// </summary>
    public static bool IsKnownInsecureToken(string token)
    {
        var normalizedToken = token?.Trim();
        return !string.IsNullOrWhiteSpace(normalizedToken)
            && KnownInsecureTokens.Any(knownToken => string.Equals(normalizedToken, knownToken, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsValid(string token)
    {
        // Blank tokens are rejected up front, so an empty configured token, including one passed
        // as null, never validates.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var providedTokenBytes = Encoding.UTF8.GetBytes(token);
        // Mismatched lengths return false before the fixed-time comparison.
        if (_expectedTokenBytes.Length != providedTokenBytes.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(_expectedTokenBytes, providedTokenBytes);
    }
}
