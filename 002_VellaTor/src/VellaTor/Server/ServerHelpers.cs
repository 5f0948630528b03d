/*
 * Shared static helpers for the server, grouped into a few areas: deriving display names, creating
 * and hashing random secrets, tokens and short codes, and parsing version strings. The version
 * helpers feed the client-update and compatibility checks, where IsCompatibilityGateEnabled,
 * IsPublishedUpdateAvailable and the two floor checks combine into EvaluateApprovedReleaseGate.
 * Other areas are building rate-limit keys from request headers, validating relative and rename
 * paths, and picking download file names and URLs, which depend on edge-header trust and the
 * original request host. The last helpers turn truncated or malformed request exceptions into a
 * client error response and a log entry.
 */
namespace VellaTor.Server;

internal static class ServerHelpers
{
    /// <summary>
    /// Holds 32 symbols with no I, L, O or U. Since 256 is a multiple of 32, a random byte modulo
    /// the length picks each symbol equally often.
    /// </summary>
    private const string ShortCodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Also serves as the required length in IsSha256Hex, where 64 matches the hex length of a
    /// SHA-256 digest.
    /// </summary>
    internal const int MaxRateLimitComponentLength = 64;

    internal static string DeriveDisplayName(string email)
    {
        // An '@' at index 0 gives no local part, so "@host" falls through to the full email.
        // "bob@host" yields "bob", and a blank local part such as " @host" also returns the full
        // email.
        var at = email.IndexOf('@');
        var local = at > 0 ? email[..at] : email;
        return string.IsNullOrWhiteSpace(local) ? email : local;
    }

    internal static string ResolveVerifiedDisplayName(
        string existingDisplayName,
        string previousOwnerDisplayName,
        string previousOwnerEmail,
        string email)
    {
        if (IsRealDisplayName(existingDisplayName))
        {
            return existingDisplayName.Trim();
        }

        // The previous owner's name is only reused when that owner had no email. Otherwise the
        // name is derived from the new email.
        if (string.IsNullOrWhiteSpace(previousOwnerEmail) && IsRealDisplayName(previousOwnerDisplayName))
        {
            return previousOwnerDisplayName.Trim();
        }

        return DeriveDisplayName(email);
    }

    private static bool IsRealDisplayName(string displayName) =>
        !string.IsNullOrWhiteSpace(displayName) && !IsPlaceholderDisplayName(displayName);

    internal static bool IsPlaceholderDisplayName(string displayName)
    {
        var value = (displayName ?? string.Empty).Trim();
        // A placeholder is exactly "user-" followed by 8 lowercase hex digits, for example
        // "user-0a1b2c3d" (13 characters). Uppercase hex or any other length is treated as a real
        // name.
        if (value.Length != 13 || !value.StartsWith("user-", StringComparison.Ordinal))
        {
            return false;
        }

        for (var i = 5; i < value.Length; i++)
        {
            var ch = value[i];
            var isHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f');
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    internal static string GenerateInviteSecret()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Produces URL-safe base64 without padding: 32 bytes give 43 characters.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    internal static string HashInviteSecret(string inviteSecret)
    {
        // Only this hex digest of the secret needs keeping. A presented secret is matched by
        // hashing it again, and Convert.ToHexString returns uppercase hex.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(inviteSecret));
        return Convert.ToHexString(bytes);
    }

    internal static string GenerateShortCode()
    {
        var rand = System.Security.Cryptography.RandomNumberGenerator.GetBytes(10);
        var code = new char[11];
        var o = 0;
        for (var i = 0; i < 10; i++)
        {
            // Inserts a dash before the sixth random symbol, giving the form XXXXX-XXXXX in 11
            // characters.
            if (i == 5) code[o++] = '-';
            code[o++] = ShortCodeAlphabet[rand[i] % ShortCodeAlphabet.Length];
        }

        return new string(code);
    }

    internal static string NormalizeShortCode(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(12);
        foreach (var ch in raw.Trim().ToUpperInvariant())
        {
            var mapped = ch switch { 'I' or 'L' => '1', 'O' => '0', 'U' => 'V', _ => ch };
            if (ShortCodeAlphabet.IndexOf(mapped) >= 0)
            {
                sb.Append(mapped);
            }
        }

        return sb.ToString();
    }

    internal static string HashShareIp(string shareLinkId, string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return string.Empty;
        }

        // Salting with the share link id means the same IP hashes differently per link. Only the
        // first 8 digest bytes are kept, giving 16 hex characters.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{shareLinkId}:{ip}"));
        return Convert.ToHexString(bytes, 0, 8);
    }

    internal static string FormatShareSize(long bytes)
    {
        // Uses decimal units with one decimal place. 999 gives "999 B", 1_500 gives "1.5 KB" and
        // 2_300_000_000 gives "2.3 GB".
        if (bytes < 1_000_000)
        {
            if (bytes < 1_000)
            {
                return $"{bytes} B";
            }

            return $"{bytes / 1_000.0:F1} KB";
        }

        if (bytes < 1_000_000_000)
        {
            return $"{bytes / 1_000_000.0:F1} MB";
        }

        return $"{bytes / 1_000_000_000.0:F1} GB";
    }

    internal static bool EvaluateClientVersion(string requestedVersion, string minSupportedVersion)
    {
        if (!Version.TryParse(requestedVersion, out var requested))
        {
            return false;
        }

        // An unparsable minimum gates nothing, so the check passes, while an unparsable requested
        // version always fails.
        return !Version.TryParse(minSupportedVersion, out var min) || requested >= min;
    }

    internal static bool IsClientBelowFloor(string clientVersion, string floor)
    {
        // Unset (or an inert 0.0.0.0 sentinel) floor gates nothing — the
        // protocol floor is the independent second lever.
        var minimum = TryParseUpdateVersion(floor);
        if (minimum is null || minimum == new Version(0, 0, 0, 0))
        {
            return false;
        }

        var client = TryParseUpdateVersion(clientVersion);
        // A client version that cannot be parsed is not treated as below the floor.
        return client is not null && client < minimum;
    }

    internal static bool IsCompatibilityGateEnabled(string configuredClientFloor, int configuredProtocolFloor)
    {
        var versionFloor = TryParseUpdateVersion(configuredClientFloor);
        return (versionFloor is not null && versionFloor != new Version(0, 0, 0, 0)) || configuredProtocolFloor > 0;
    }

    internal static (bool ClientVersionBelowFloor, bool ClientProtocolBelowFloor) EvaluateApprovedReleaseGate(
        string clientVersion,
        int? clientProtocol,
        VellaTor.Server.ReleaseManifest latestRelease,
        string configuredClientFloor,
        int configuredProtocolFloor,
        string clientPlatform = null)
    {
        if (!IsCompatibilityGateEnabled(configuredClientFloor, configuredProtocolFloor))
        {
            return (false, false);
        }

        // The floors in the release manifest only apply when the release is mandatory and actually
        // offers this client a newer, shippable build for its platform. This avoids blocking
        // clients that would have nothing to update to.
        if (latestRelease?.Compatibility.Mandatory != true
            || !IsPublishedUpdateAvailable(clientVersion, latestRelease, clientPlatform))
        {
            return (false, false);
        }

        // The configured floors only switch the gate on; the thresholds compared here come from
        // the latest release's compatibility section.
        var clientVersionBelowFloor = IsClientBelowFloor(
            clientVersion,
            latestRelease.Compatibility.MinimumClientVersion);
        var clientProtocolBelowFloor = IsProtocolBelowFloor(
            clientProtocol,
            latestRelease.Compatibility.ProtocolMinimum);
        return (clientVersionBelowFloor, clientProtocolBelowFloor);
    }

    internal static bool IsPublishedUpdateAvailable(
        string clientVersion,
        VellaTor.Server.ReleaseManifest latestRelease,
        string clientPlatform = null)
    {
        bool IsShippable(VellaTor.Server.ReleasePlatform platform) =>
            platform.Status == "published" && platform.Artifact is not null;

        if (latestRelease is null || !IsUpdateAvailable(clientVersion, latestRelease.Version))
        {
            return false;
        }

        // Without a platform the client cannot be matched to an artifact, so no update is reported
        // as available.
        if (string.IsNullOrWhiteSpace(clientPlatform))
        {
            return false;
        }

        // Platform ids are compared ignoring case, after trimming the client value.
        var platform = latestRelease.Platforms.FirstOrDefault(
            candidate => string.Equals(candidate.Id, clientPlatform.Trim(), StringComparison.OrdinalIgnoreCase));
        return platform is not null && IsShippable(platform);
    }

    internal static bool IsUpdateWorthAnnouncing(
        string clientVersion,
        VellaTor.Server.ReleaseManifest latestRelease,
        string clientPlatform = null)
    {
        if (latestRelease is null || !IsUpdateAvailable(clientVersion, latestRelease.Version))
        {
            return false;
        }

        var platform = string.IsNullOrWhiteSpace(clientPlatform)
            ? null
            : latestRelease.Platforms.FirstOrDefault(
                candidate => string.Equals(candidate.Id, clientPlatform.Trim(), StringComparison.OrdinalIgnoreCase));
        // Unlike IsPublishedUpdateAvailable, a missing or unrecognized platform does not suppress
        // the announcement. It is enough for any platform to be published with an artifact.
        if (platform is null)
        {
            return latestRelease.Platforms.Any(
                candidate => candidate.Status == "published" && candidate.Artifact is not null);
        }

        return platform.Status == "published" && platform.Artifact is not null;
    }

    internal static bool IsProtocolBelowFloor(int? clientProtocol, int floor)
    {
        // floor <= 0 is the inert default — gate nothing.
        if (floor <= 0)
        {
            return false;
        }

        // Clients that send no protocol number are not gated on protocol.
        if (clientProtocol is null)
        {
            return false;
        }

        return clientProtocol.Value < floor;
    }

    internal static int? TryParseProtocol(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Negative numbers and non-integers are rejected as null, as is blank input. Parsing uses
        // the invariant culture, so " 3 " gives 3.
        return int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed >= 0
            ? parsed
            : null;
    }

    /// <summary>
    /// Resolves a release date: explicit override wins, else the build timestamp
    /// as YYYY-MM-DD, else the fallback.
    /// </summary>
    internal static string ResolveReleaseDate(string envOverride, DateTime? buildDateUtc, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(envOverride))
        {
            return envOverride.Trim();
        }

        return buildDateUtc.HasValue
            ? buildDateUtc.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : fallback;
    }

    /// <summary>
    /// Matched as case-insensitive prefixes, so "/download" also covers "/downloads/…" and
    /// "/versionX" matches "/version".
    /// </summary>
    private static readonly string[] FloorExemptPrefixes =
    [
        "/version",
        "/health",
        "/metrics",
        "/get.",
        "/update/",
        "/client/version-check",
        "/beta/",
        "/install/",
        "/download",
        "/changelog",
    ];

    internal static bool IsFloorExemptPath(Microsoft.AspNetCore.Http.PathString path)
    {
        var value = path.Value;
        // The root path and an empty path are always exempt.
        if (string.IsNullOrEmpty(value) || value == "/")
        {
            return true;
        }

        foreach (var prefix in FloorExemptPrefixes)
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    internal static string NormalizeRelativePath(string value)
    {
        // Backslashes become slashes and leading slashes are removed. Any "." or ".." segment
        // rejects the whole path with an empty result, so "a/../b" gives "". Empty segments from
        // doubled slashes are kept as they are.
        var normalized = value.Replace('\\', '/');
        if (normalized.StartsWith('/'))
        {
            normalized = normalized.TrimStart('/');
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var segments = normalized.Split('/');
        if (segments.Any(segment => segment == "." || segment == ".."))
        {
            return string.Empty;
        }

        return normalized;
    }

    internal static bool IsSafeInboundRenamePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\0'))
        {
            return false;
        }

        var normalized = value.Replace('\\', '/');
        // Rejects absolute paths in either separator style, paths ending in a separator, and
        // drive-letter forms such as "C:foo".
        if (normalized.StartsWith('/')
            || normalized.EndsWith('/')
            || Path.IsPathRooted(value)
            || (normalized.Length >= 2 && char.IsAsciiLetter(normalized[0]) && normalized[1] == ':'))
        {
            return false;
        }

        char[] invalidCharacters = ['<', '>', ':', '"', '|', '?', '*'];
        // Every segment must be non-blank, not "." or "..", and not end in a space or dot. It also
        // may not contain control characters or any of < > : " | ? *, and may not be a reserved
        // device name. For example, "docs/report.txt" passes and "docs/con.txt" fails.
        return normalized
            .Split('/')
            .All(segment =>
                !string.IsNullOrWhiteSpace(segment)
                && segment is not "."
                    and not ".."
                && !segment.EndsWith(' ')
                && !segment.EndsWith('.')
                && !segment.Any(char.IsControl)
                && segment.IndexOfAny(invalidCharacters) < 0
                && !IsWindowsReservedName(segment));
    }

    private static bool IsWindowsReservedName(string segment)
    {
        // Only the part before the first dot is checked, so "nul.tar.gz" counts as reserved. COM
        // and LPT are reserved only with a digit from 1 to 9, so "COM0" and "COM10" pass.
        var stem = segment.Split('.')[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
               || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
               || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
               || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
               || (stem.Length == 4
                   && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                       || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                   && char.IsAsciiDigit(stem[3])
                   && stem[3] is not '0');
    }

    internal static string GenerateSessionToken()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Same format as GenerateInviteSecret: 32 random bytes as 43 URL-safe characters.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    internal static string HashSessionToken(string token)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes);
    }

    internal static string BuildGlobalRateLimitKey(Microsoft.AspNetCore.Http.HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.FirstOrDefault();
        // Bearer auth takes precedence over an API token, which takes precedence over the client
        // IP. A bearer key also includes the device and folder headers, so one token used from two
        // devices gets two buckets, for example "bearer:<hash>:device:dev-1:folder:unknown".
        if (!string.IsNullOrWhiteSpace(authorization)
            && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // The token is hashed rather than embedded, so raw credentials never appear in the
            // limiter key.
            var bearerToken = HashRateLimitComponent(authorization["Bearer ".Length..].Trim());
            var deviceId = NormalizeRateLimitComponent(context.Request.Headers["X-Device-Id"].FirstOrDefault());
            var folderId = NormalizeRateLimitComponent(context.Request.Headers["X-Folder-Id"].FirstOrDefault());
            return $"bearer:{bearerToken}:device:{deviceId}:folder:{folderId}";
        }

        var apiToken = context.Request.Headers["X-Api-Token"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(apiToken))
        {
            return $"api:{HashRateLimitComponent(apiToken)}";
        }

        return $"ip:{GetRateLimitClientIp(context)}";
    }

    internal static string GetRateLimitClientIp(Microsoft.AspNetCore.Http.HttpContext context)
    {
        // Client address resolution is owned by RateLimitClientAddress.
        return RateLimitClientAddress.Resolve(context);
    }

    internal static string HashRateLimitComponent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "missing";
        }

        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.Trim()));
        // Keeps the first 12 digest bytes as 24 lowercase hex characters. Blank input maps to the
        // fixed word "missing" instead of a hash.
        return Convert.ToHexString(bytes, 0, 12).ToLowerInvariant();
    }

    internal static string NormalizeRateLimitComponent(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "unknown";
        }

        // Values longer than 64 characters are replaced by "h-" plus a 24-character hash, which
        // caps the key size.
        if (normalized.Length > MaxRateLimitComponentLength)
        {
            return "h-" + HashRateLimitComponent(normalized);
        }

        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // Letters and digits (including non-ASCII letters) and - . : _ are kept, and anything
            // else becomes '_'. So "dev 1/x" becomes "dev_1_x".
            builder.Append(char.IsLetterOrDigit(character) || character is '-' or '.' or ':' or '_'
                ? character
                : '_');
        }

        return builder.ToString();
    }

    internal static bool IsSha256Hex(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return trimmed.Length == MaxRateLimitComponentLength
               && trimmed.All(character =>
                   (character >= '0' && character <= '9')
                   || (character >= 'a' && character <= 'f')
                   || (character >= 'A' && character <= 'F'));
    }

    internal static Version TryParseUpdateVersion(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var normalized = raw.Trim();
        // Accepts forms like "v1.2.3-beta+7": the leading v and the pre-release or build suffix
        // are dropped, leaving "1.2.3".
        if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[1..];
        }

        var suffixIndex = normalized.IndexOfAny(['-', '+']);
        if (suffixIndex >= 0)
        {
            normalized = normalized[..suffixIndex];
        }

        if (!normalized.Contains('.'))
        {
            // A bare major such as "2" becomes "2.0", because Version.TryParse needs at least two
            // components.
            normalized += ".0";
        }

        if (!Version.TryParse(normalized, out var parsed))
        {
            return null;
        }

        // Unset build and revision components (-1) are clamped to 0. Without this, 1.2 would
        // compare lower than 1.2.0.0. Here both become 1.2.0.0.
        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
    }

    internal static bool IsUpdateAvailable(string currentVersion, string latestVersion)
    {
        var current = TryParseUpdateVersion(currentVersion);
        var latest = TryParseUpdateVersion(latestVersion);
        if (current is null || latest is null)
        {
            // If either side cannot be parsed, no update is offered.
            return false;
        }

        return latest > current;
    }

    /// <summary>
    /// Platform names are matched ignoring case. Any unrecognized platform, including null-free
    /// values like "win-x64" or "foo", gets the Windows installer name.
    /// </summary>
    internal static string DownloadFileName(string platform, string version) => platform.ToLowerInvariant() switch
    {
        "osx-arm64"  => $"Pelverel-{version}-osx-arm64.dmg",
        "osx-x64"    => $"Pelverel-{version}-osx-x64.dmg",
        "linux-x64"  => $"Pelverel-{version}-linux-x64.tar.gz",
        "linux-arm64" => $"Pelverel-{version}-linux-arm64.tar.gz",
        "android"    => $"Pelverel-{version}-android.apk",
        _            => $"Pelverel-Setup-{version}-win-x64.exe"
    };

    /// <summary>
    /// Only the two Linux platforms have a .deb package name; every other platform gets an empty
    /// string.
    /// </summary>
    internal static string DebFileName(string platform, string version) => platform.ToLowerInvariant() switch
    {
        "linux-x64"   => $"pelverel_{version}_amd64.deb",
        "linux-arm64" => $"pelverel_{version}_arm64.deb",
        _             => string.Empty,
    };

    internal static string ResolveDownloadUrl(string downloadUrlTemplate, string platform, string version)
    {
        if (!string.IsNullOrWhiteSpace(downloadUrlTemplate))
        {
            // The placeholders are replaced with the raw values, without URL escaping.
            return downloadUrlTemplate
                .Replace("{platform}", platform)
                .Replace("{version}", version);
        }

        return $"https://brand.example/downloads/{DownloadFileName(platform, version)}";
    }

    internal static string ResolveDownloadUrlForRequest(
        Microsoft.AspNetCore.Http.HttpContext context,
        string downloadUrlTemplate,
        string platform,
        string version)
    {
        if (!string.IsNullOrWhiteSpace(downloadUrlTemplate))
        {
            return ResolveDownloadUrl(downloadUrlTemplate, platform, version);
        }

        var fileName = DownloadFileName(platform, version);
        // Requests that came through the fallback ingress are sent to the mirror host; other
        // requests get the default download host. A configured template overrides both.
        if (!IsFallbackIngressRequest(context))
        {
            return $"https://brand.example/downloads/{fileName}";
        }

        return ResolveDownloadMirrorUrl(fileName);
    }

    internal static string ResolveClientBlockDownloadUrl(string publicUrl)
    {
        var baseUrl = string.IsNullOrWhiteSpace(publicUrl)
            ? "https://origin.brand.example"
            : publicUrl.TrimEnd('/');
        return baseUrl + "/download";
    }

    internal static bool ShouldRedirectDownloadToMirror(Microsoft.AspNetCore.Http.HttpContext context)
    {
        return ShouldRedirectDownloadToMirror(context, RateLimitClientAddress.AreEdgeHeadersTrusted(context));
    }

    internal static bool ShouldRedirectDownloadToMirror(
        Microsoft.AspNetCore.Http.HttpContext context,
        bool edgeHeadersTrusted)
    {
        // Redirecting needs all three of the following: trusted edge headers, a country header
        // among the listed codes, and an original host that is one of the two named site hosts.
        if (!edgeHeadersTrusted
            || !IsRegionalFallbackCountry(context.Request.Headers["CF-IPCountry"].FirstOrDefault()))
        {
            return false;
        }

        var originalHost = GetOriginalRequestHost(context, edgeHeadersTrusted);
        return string.Equals(originalHost, "sync-app.example", StringComparison.OrdinalIgnoreCase)
               || string.Equals(originalHost, "www.sync-app.example", StringComparison.OrdinalIgnoreCase);
    }

    internal static string ResolveDownloadMirrorUrl(string fileName)
    {
        // The file name is escaped because it becomes a path segment of the mirror URL.
        return "https://download.mirror.example/downloads/" + Uri.EscapeDataString(fileName);
    }

    internal static bool IsFallbackIngressRequest(Microsoft.AspNetCore.Http.HttpContext context)
    {
        return IsFallbackIngressRequest(context, RateLimitClientAddress.AreEdgeHeadersTrusted(context));
    }

    internal static bool IsFallbackIngressRequest(
        Microsoft.AspNetCore.Http.HttpContext context,
        bool edgeHeadersTrusted)
    {
        // Either the original host or the marker header below can identify the fallback ingress.
        // The host is taken from X-Forwarded-Host only when edge headers are trusted.
        var originalHost = GetOriginalRequestHost(context, edgeHeadersTrusted);
        if (string.Equals(originalHost, "sync.mirror.example", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // An explicit ingress marker header also identifies the fallback ingress.
        var fallbackIngress = context.Request.Headers["X-VellaTor-Fallback-Ingress"].FirstOrDefault();
        return string.Equals(fallbackIngress, "sync.mirror.example", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRegionalFallbackCountry(string country)
    {
        // The header value is trimmed and uppercased before matching, and a missing header counts
        // as not listed.
        return (country ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "AM" or "TM" or "AZ" or "KZ" or "UZ" or "BY" or "KG" or "MD" or "RU" or "TJ" => true,
            _ => false,
        };
    }

    private static string GetOriginalRequestHost(
        Microsoft.AspNetCore.Http.HttpContext context,
        bool edgeHeadersTrusted)
    {
        var forwardedHost = edgeHeadersTrusted
            ? context.Request.Headers["X-Forwarded-Host"].FirstOrDefault()
            : null;
        // Only the first entry of a comma-separated forwarded list is used. HostString.Host drops
        // the port, so "a.example:8443, b.example" yields "a.example".
        var rawHost = string.IsNullOrWhiteSpace(forwardedHost)
            ? context.Request.Host.Value
            : forwardedHost.Split(',', 2)[0].Trim();
        return string.IsNullOrWhiteSpace(rawHost)
            ? string.Empty
            : new Microsoft.AspNetCore.Http.HostString(rawHost).Host;
    }

    internal static bool IsDownloadAvailable(string downloadUrlTemplate, string downloadsDir, string platform, string version)
    {
        // iOS never has a downloadable file.
        if (string.Equals(platform, "ios", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(downloadUrlTemplate))
        {
            // With a template configured, the file is assumed to be hosted elsewhere and is not
            // checked on disk.
            return true;
        }

        try
        {
            var primaryName = DownloadFileName(platform, version);
            if (File.Exists(Path.Combine(downloadsDir, primaryName)))
            {
                return true;
            }

            // Also accepts files named with the server's own product prefix, in the same
            // per-platform layout as DownloadFileName.
            var fileName = platform.ToLowerInvariant() switch
            {
                "osx-arm64"   => $"VellaTor-{version}-osx-arm64.dmg",
                "osx-x64"     => $"VellaTor-{version}-osx-x64.dmg",
                "linux-x64"   => $"VellaTor-{version}-linux-x64.tar.gz",
                "linux-arm64" => $"VellaTor-{version}-linux-arm64.tar.gz",
                "android"     => $"VellaTor-{version}-android.apk",
                _             => $"VellaTor-Setup-{version}-win-x64.exe"
            };
            return File.Exists(Path.Combine(downloadsDir, fileName));
        }
        catch
        {
            // Any failure during the lookup, such as a null directory or platform, reports the
            // download as unavailable instead of throwing.
            return false;
        }
    }

    internal static string RequireOption(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // The message refers to the S3 blob backend, so this is meant for validating that
            // backend's options.
            throw new InvalidOperationException($"{name} is required when VELLATOR_BLOB_STORAGE_BACKEND=s3.");
        }

        return value;
    }

    internal static bool IsPathUnderPrefix(string relativePath, string prefix)
    {
        var normalized = NormalizeRelativePath(prefix).TrimEnd('/');
        var candidate = NormalizeRelativePath(relativePath);
        // Requires the prefix followed by a slash. With prefix "docs", "docs/a.txt" matches but
        // "docs" and "docs2/a" do not. An empty or rejected prefix becomes "/", which a normalized
        // candidate never starts with, so nothing matches.
        return candidate.StartsWith($"{normalized}/", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsTruncatedMultipartStreamException(Exception ex)
    {
        // Recognized only by this exact message prefix on an IOException. Other exception types or
        // wording are not matched.
        return ex is IOException ioException
               && ioException.Message.StartsWith(
                   "Unexpected end of Stream, the content may have already been read by another component.",
                   StringComparison.Ordinal);
    }

    internal static int ResolveClientBadRequestStatusCode(Microsoft.AspNetCore.Http.BadHttpRequestException ex)
    {
        // Only client-error statuses pass through; anything else becomes 400.
        return ex.StatusCode is >= 400 and < 500 ? ex.StatusCode : 400;
    }

    internal static async Task HandleMalformedOrTruncatedClientRequestAsync(
        Microsoft.AspNetCore.Http.HttpContext context,
        Exception ex,
        int statusCode,
        ILogger logger)
    {
        // Once the response has started, the status and body can no longer change, so only the log
        // entry is written.
        if (!context.Response.HasStarted)
        {
            // Clearing first discards headers or partial body already set, so the error status is
            // not mixed with earlier output.
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            // Only contact clipboard routes get a JSON error body. A 413 maps to
            // "payload_too_large", and any other status maps to "invalid_request".
            if (VellaTor.Server.ContactClipboard.ContactClipboardEndpoints.IsRoute(context.Request.Path))
            {
                await context.Response.WriteAsJsonAsync(new
                {
                    error = context.Response.StatusCode == StatusCodes.Status413PayloadTooLarge
                        ? "payload_too_large"
                        : "invalid_request",
                    success = false,
                });
            }
        }

        // Falls back to "none" when no correlation id was stored for this request.
        var correlationId = context.Items["CorrelationId"]?.ToString() ?? "none";
        logger.LogWarning(
            "Malformed/truncated client request on {Method}: {Reason} (correlationId={CorrelationId})",
            context.Request.Method,
            ex.Message,
            correlationId);
    }
}
