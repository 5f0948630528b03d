using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay reads and local file checks behind the native tester's identity and manual-transfer
/// proofs: which account and device a bearer belongs to, the relay's JSON answers, and the hash
/// and size of a small file.
/// </summary>
internal static class NativeTesterIdentityService
{
    /// <summary>Files larger than this are not hashed for a proof.</summary>
    internal const long MaxHashedFileBytes = 64L * 1024 * 1024;

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>A client that sends <paramref name="accessToken"/> as its bearer.</summary>
    public static HttpClient CreateClient(string accessToken)
    {
        var client = ClientVersionInfo.CreateGuardedClient();
        client.Timeout = RequestTimeout;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// GETs <paramref name="uri"/> (naming the device in X-Device-Id when given) and parses the
    /// answer; null for a failed status or a body that is not JSON.
    /// </summary>
    public static async Task<JsonDocument?> FetchJsonAsync(HttpClient client, Uri uri, CancellationToken ct, string? deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(deviceId))
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        try
        {
            return await JsonDocument.ParseAsync(body, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The account and device the relay confirms for the bearer: the account id from /me/quota
    /// and the same account's device roster (/me/devices) listing <paramref name="deviceId"/>,
    /// with the time each was fetched. Null when either read fails, the two accounts differ, the
    /// device is not listed, or <paramref name="isStillCurrent"/> turns false between the reads.
    /// </summary>
    public static async Task<(string AccountId, string DeviceId, DateTimeOffset QuotaFetchedAtUtc, DateTimeOffset DevicesFetchedAtUtc)?> FetchAsync(
        string endpoint,
        string accessToken,
        string deviceId,
        Func<bool> isStillCurrent,
        CancellationToken ct)
    {
        var baseUrl = endpoint.TrimEnd('/');
        using var client = CreateClient(accessToken);

        using var quota = await FetchJsonAsync(client, new Uri(baseUrl + "/me/quota"), ct, deviceId).ConfigureAwait(false);
        var quotaFetchedAt = DateTimeOffset.UtcNow;
        var accountId = quota is null ? null : OptionalString(quota.RootElement, "userId");
        if (string.IsNullOrWhiteSpace(accountId) || !isStillCurrent()) return null;

        using var devices = await FetchJsonAsync(client, new Uri(baseUrl + "/me/devices"), ct, deviceId).ConfigureAwait(false);
        var devicesFetchedAt = DateTimeOffset.UtcNow;
        if (devices is null || !isStillCurrent()) return null;
        var root = devices.RootElement;
        if (!string.Equals(OptionalString(root, "userId"), accountId, StringComparison.Ordinal)) return null;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("devices", out var list)
            || list.ValueKind != JsonValueKind.Array)
            return null;
        var listed = list.EnumerateArray().Any(device =>
            string.Equals(OptionalString(device, "id") ?? OptionalString(device, "deviceId"), deviceId, StringComparison.Ordinal));
        return listed ? (accountId, deviceId, quotaFetchedAt, devicesFetchedAt) : null;
    }

    /// <summary>
    /// The lower-case hex SHA-256 and the size of a file up to <see cref="MaxHashedFileBytes"/>;
    /// null for a larger file or one that cannot be read.
    /// </summary>
    public static async Task<(string ContentHash, long SizeBytes)?> HashSmallFileAsync(string path, CancellationToken ct = default)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            if (stream.Length > MaxHashedFileBytes) return null;
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            return (Convert.ToHexString(hash).ToLowerInvariant(), stream.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>True for a regular file (not a link) directly inside <paramref name="folder"/>.</summary>
    public static bool IsPhysicalChildFile(string folder, string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.LinkTarget is not null || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return false;
            var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            var fileParent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(file.DirectoryName ?? string.Empty));
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return string.Equals(parent, fileParent, comparison);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    public static string? OptionalString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public static long? OptionalInt64(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number)
            ? number
            : null;
}
