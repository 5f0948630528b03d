/*
 * Issues and checks one-time email login codes and link secrets, keeping only SHA-256 hex hashes
 * for comparison. A code comes from GenerateCode or DeriveCode, and Hash gives its stored form.
 * Verify or VerifyAny then compare a submission in fixed time after checking the attempt, expiry
 * and device caps. Link secrets follow the same path through HashLinkSecret and VerifyByLink.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Auth;

public static class EmailOtp
{
    public const int Length = 6;
    public const int TtlMinutes = 60;
    public const int MaxAttempts = 5;
    public const int MaxDevices = 10;
    public const int MaxFailuresPerEmailPerHour = 5;
    public const int MaxFailuresPerEmailPerDay = 15;
    public const int MaxDisplayEmailLength = 80;

    /// <summary>
    /// True once either window reaches its cap, e.g. 4 failures this hour but 15 today.
    /// </summary>
    public static bool IsEmailLockedOut(int failuresLastHour, int failuresLastDay)
        => failuresLastHour >= MaxFailuresPerEmailPerHour
        || failuresLastDay >= MaxFailuresPerEmailPerDay;

    public static string GenerateCode()
    {
        // Draws from 0 to 999,999; zero-padding keeps leading zeros, so 42 becomes "000042".
        var value = RandomNumberGenerator.GetInt32((int)Math.Pow(10, Length));
        return value.ToString(new string('0', Length));
    }

    /// <summary>
    /// Uppercase 64-character hex; stored hashes must use this exact form, since comparisons are
    /// byte-exact.
    /// </summary>
    public static string Hash(string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    public static string GenerateAuthId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// 32 bytes give 44 Base64 characters with one '=' pad; trimming it and swapping '+' and '/'
    /// leaves a 43-character URL-safe secret.
    /// </summary>
    public static string GenerateLinkSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string HashLinkSecret(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    public readonly record struct EmailOtpCandidate(
        string CodeHash,
        DateTimeOffset ExpiresAtUtc,
        int Attempts,
        int DevicesEnrolled);

    /// <summary>
    /// MatchedIndex is the accepted row and ChargeAttemptIndex the row designated for charging;
    /// each is -1 when it does not apply.
    /// </summary>
    public readonly record struct EmailOtpVerdict(
        EmailOtpVerifyResult Result,
        int MatchedIndex,
        int ChargeAttemptIndex);

    /// <summary>
    /// The first four bytes of a prefixed SHA-256 digest, read as a UInt32, are reduced modulo
    /// 1,000,000 and zero-padded, so a given secret always yields the same code.
    /// </summary>
    public static string DeriveCode(string linkSecret)
        => (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"vellator-otp-code:{linkSecret}")), 0)
            % (uint)Math.Pow(10, Length)).ToString(new string('0', Length));

    public static EmailOtpVerifyResult Verify(
        string storedCodeHash,
        DateTimeOffset expiresAtUtc,
        int attempts,
        int devicesEnrolled,
        string submittedCode,
        DateTimeOffset nowUtc)
    {
        // Checks run in this order, so a row that is both exhausted and expired reports
        // TooManyAttempts.
        if (attempts >= MaxAttempts)
        {
            return EmailOtpVerifyResult.TooManyAttempts;
        }

        if (nowUtc >= expiresAtUtc)
        {
            return EmailOtpVerifyResult.Expired;
        }

        // Tested before the code, so a full row reports DeviceLimit whatever was submitted.
        if (devicesEnrolled >= MaxDevices)
        {
            return EmailOtpVerifyResult.DeviceLimit;
        }

        var submitted = Hash(submittedCode ?? string.Empty);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(submitted), Encoding.ASCII.GetBytes(storedCodeHash)))
        {
            return EmailOtpVerifyResult.InvalidCode;
        }

        return EmailOtpVerifyResult.Ok;
    }

    public static EmailOtpVerdict VerifyAny(
        IReadOnlyList<EmailOtpCandidate> candidates,
        string submittedCode,
        DateTimeOffset nowUtc)
    {
        if (candidates.Count == 0)
        {
            return new EmailOtpVerdict(EmailOtpVerifyResult.InvalidCode, -1, -1);
        }

        // Expiry: only live rows can be charged or matched.
        var liveIndices = new List<int>(candidates.Count);
        for (var i = 0; i < candidates.Count; i++)
        {
            if (nowUtc < candidates[i].ExpiresAtUtc)
            {
                liveIndices.Add(i);
            }
        }

        if (liveIndices.Count == 0)
        {
            return new EmailOtpVerdict(EmailOtpVerifyResult.Expired, -1, -1);
        }

        // Brute-force cap: charge only the first live row's counter; every row is checked.
        var chargeIndex = liveIndices[0];
        // Example: rows [expired, live with 5 attempts, live with 0] give chargeIndex 1 and
        // TooManyAttempts, although the third row has attempts left.
        if (candidates[chargeIndex].Attempts >= MaxAttempts)
        {
            return new EmailOtpVerdict(EmailOtpVerifyResult.TooManyAttempts, -1, -1);
        }

        var submittedHashBytes = Encoding.ASCII.GetBytes(Hash(submittedCode ?? string.Empty));
        var matchedIndex = -1;
        var deviceLimitSeen = false;
        var expiredMatchSeen = false;
        // Every row is scanned, expired ones included, so a code matching only an expired row is
        // reported as Expired rather than InvalidCode.
        for (var i = 0; i < candidates.Count; i++)
        {
            if (!CryptographicOperations.FixedTimeEquals(submittedHashBytes, Encoding.ASCII.GetBytes(candidates[i].CodeHash)))
            {
                continue;
            }

            if (nowUtc >= candidates[i].ExpiresAtUtc)
            {
                // The matching code's own row expired — worth saying, rows are one-time codes.
                expiredMatchSeen = true;
                continue;
            }

            if (candidates[i].DevicesEnrolled >= MaxDevices)
            {
                deviceLimitSeen = true;
                continue;
            }

            // First live match wins, consistent with the charge counter.
            if (matchedIndex < 0)
            {
                matchedIndex = i;
            }
        }

        // Precedence is Ok, DeviceLimit, InvalidCode, Expired. Example: live rows [B, C] with a
        // code matching C give Ok, matched 1, charge 0.
        if (matchedIndex >= 0)
        {
            return new EmailOtpVerdict(EmailOtpVerifyResult.Ok, matchedIndex, chargeIndex);
        }

        if (deviceLimitSeen)
        {
            return new EmailOtpVerdict(EmailOtpVerifyResult.DeviceLimit, -1, chargeIndex);
        }

        if (!expiredMatchSeen)
        {
            return new EmailOtpVerdict(EmailOtpVerifyResult.InvalidCode, -1, chargeIndex);
        }

        // Reached only when the code matched expired rows alone; no charge index is designated.
        return new EmailOtpVerdict(EmailOtpVerifyResult.Expired, -1, -1);
    }
    /// <summary>Normalized address for the pre-confirm "code sent to …" line. Null for
    /// headers a human cannot confirm by eye: no mailbox split, control/quote or non-ASCII
    /// characters in the local part, an invalid domain, or an over-long result.
    /// IDN domains display punycode.</summary>
    public static string? DisplayEmail(string email)
    {
        // Splits at the last '@', so the local part may itself contain '@'; at <= 0 rejects a
        // missing '@' or an empty local part, and the next test rejects an empty domain.
        var trimmed = (email ?? string.Empty).Trim();
        var at = trimmed.LastIndexOf('@');
        if (at <= 0 || at == trimmed.Length - 1)
        {
            return null;
        }

        const string localForbidden = " \"";
        var localPart = trimmed[..at];
        // Whitespace/quote only; control and non-ASCII characters are blocked as well.
        if (!localPart.All(c => c > ' ' && c < 127 && !localForbidden.Contains(c)))
        {
            return null;
        }

        var domainPart = trimmed[(at + 1)..];
        if (!domainPart.All(c => c < 128))
        {
            try
            {
                // Converts to punycode, e.g. bücher.example becomes xn--bcher-kva.example;
                // unmappable labels throw ArgumentException.
                domainPart = new System.Globalization.IdnMapping().GetAscii(domainPart);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        if (!domainPart.All(c => c > ' ' && c < 127))
        {
            return null;
        }

        // The 80-character cap applies after punycode expansion.
        var display = trimmed[..(at + 1)] + domainPart;
        return display.Length <= MaxDisplayEmailLength ? display : null;
    }

    public static EmailOtpVerifyResult VerifyByLink(
        string storedLinkSecretHash,
        DateTimeOffset expiresAtUtc,
        int devicesEnrolled,
        string submittedSecret,
        DateTimeOffset nowUtc)
    {
        if (nowUtc >= expiresAtUtc)
        {
            return EmailOtpVerifyResult.Expired;
        }

        var submitted = HashLinkSecret(submittedSecret ?? string.Empty);
        // Non-disclosing: a secret that does not match is NotFound.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(submitted), Encoding.ASCII.GetBytes(storedLinkSecretHash)))
        {
            return EmailOtpVerifyResult.NotFound;
        }

        // The device cap is applied only after a match, so DeviceLimit is returned only for a
        // correct secret.
        return devicesEnrolled >= MaxDevices ? EmailOtpVerifyResult.DeviceLimit : EmailOtpVerifyResult.Ok;
    }
}
