using System;
using System.IO;
using System.Text.Json;
using VellaTor.Core.Auth;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Holds the launcher's account session (the relay bearer and its refresh token) in the profile's
/// account-session.json, and the device-id rules every sign-in path shares.
/// </summary>
public sealed partial class AuthTokenService
{
    internal const string AccountSessionFileName = "account-session.json";

    /// <summary>Why an account session was not written.</summary>
    public enum AccountSessionPersistRefusal
    {
        None,
        Superseded,
        LockUnavailable,
        LockFault,
        InvalidSession,
    }

    private static readonly JsonSerializerOptions SessionJson = new() { WriteIndented = true };
    private static readonly object SessionFileLock = new();

    private readonly ISettingsService _settings;

    public AuthTokenService(ISettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>The relay the launcher is configured for, without a trailing slash.</summary>
    public string ServerUrl => (_settings.Current.ServerUrl ?? string.Empty).Trim().TrimEnd('/');

    /// <summary>The profile file that holds the account session.</summary>
    public string AccountSessionPath => LauncherRuntimeOptions.GetVellaTorPath(AccountSessionFileName);

    /// <summary>The stored account session, or null when none is stored or the file is unreadable.</summary>
    public AgentAuthSessionFile? ReadAccountSession()
    {
        try
        {
            lock (SessionFileLock)
            {
                var path = AccountSessionPath;
                if (!File.Exists(path))
                    return null;
                var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(File.ReadAllText(path), SessionJson);
                return session is null || string.IsNullOrWhiteSpace(session.AccessToken) ? null : session;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Deletes the stored account session. Returns false when the file could not be removed.</summary>
    public bool ClearAccountSession()
    {
        try
        {
            lock (SessionFileLock)
            {
                var path = AccountSessionPath;
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The configured relay's API base URL.</summary>
    public string ApiBase => RelayEndpointResolver.ResolveApiBaseUrl(ServerUrl);

    /// <summary>The stored account session's access token while it is unexpired; empty otherwise.</summary>
    public string ApiToken
    {
        get
        {
            var session = ReadAccountSession();
            return session is not null && session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
                ? NormalizeApiToken(session.AccessToken)
                : string.Empty;
        }
    }

    /// <summary>True when a stored account session holds an access token that has not expired.</summary>
    public bool HasLiveAccountSession() => ApiToken.Length > 0;

    /// <summary>
    /// True when a session was issued by the given relay. Server and API URLs are compared by their API
    /// base, so either form of the same relay matches.
    /// </summary>
    public bool SessionAllowsRelay(AgentAuthSessionFile? session, string? relay)
    {
        if (session is null || string.IsNullOrWhiteSpace(relay))
            return false;
        var issuedBy = string.IsNullOrWhiteSpace(session.ServerUrl) ? ServerUrl : session.ServerUrl;
        return !string.IsNullOrWhiteSpace(issuedBy)
            && string.Equals(
                RelayEndpointResolver.ResolveApiBaseUrl(issuedBy.Trim()).TrimEnd('/'),
                RelayEndpointResolver.ResolveApiBaseUrl(relay.Trim()).TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the stored account session was issued by the given relay.</summary>
    public bool StoredSessionAllowsRelay(string? relay) => SessionAllowsRelay(ReadAccountSession(), relay);

    /// <summary>The live account access token for a relay; empty when none is stored for it or it expired.</summary>
    public string GetAccountAccessTokenForRelay(string? relay)
    {
        var session = ReadAccountSession();
        if (session is null || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow || !SessionAllowsRelay(session, relay))
            return string.Empty;
        return NormalizeApiToken(session.AccessToken);
    }

    /// <summary>The bearer the launcher sends to a relay's API: the live account token issued by that relay.</summary>
    public string GetApiTokenForRelay(string? relay) => GetAccountAccessTokenForRelay(relay);

    /// <summary>True for an empty id or the reserved demo id, which no relay accepts as a device.</summary>
    public static bool IsPlaceholderDeviceId(string? deviceId)
        => DeviceAuthContracts.IsPlaceholderDeviceId(deviceId);

    /// <summary>A token trimmed of whitespace and of a leading "Bearer " scheme; empty when absent.</summary>
    public static string NormalizeApiToken(string? token)
    {
        var normalized = (token ?? string.Empty).Trim();
        if (normalized.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            normalized = normalized["Bearer ".Length..].Trim();
        return normalized;
    }

    /// <summary>True when a folder path may hold an auth session (no symlink or reparse point on its way).</summary>
    public static bool IsSafeFolderSessionPath(string? folderPath)
        => !string.IsNullOrWhiteSpace(folderPath) && FolderSessionPathSafety.IsSafeFolderSessionPath(folderPath);

    /// <summary>The device id the agent stored for a folder (.vellator/state/device-id), or null.</summary>
    public static string? TryReadAgentDeviceId(string? folderPath)
    {
        if (!IsSafeFolderSessionPath(folderPath))
            return null;
        if (!FolderSessionPathSafety.TryReadTextFile(
                Path.Combine(folderPath!, ".vellator", "state", "device-id"), out var content))
            return null;
        var id = content.Trim();
        return IsPlaceholderDeviceId(id) || !DeviceAuthContracts.IsValidDeviceId(id) ? null : id;
    }

    /// <summary>
    /// The device id a sign-in uses: the active folder's agent id, then the default folder's, then the
    /// one held in memory. Null when all are placeholders.
    /// </summary>
    public static string? ResolveSignInDeviceId(string? activeFolderDeviceId, string? defaultFolderDeviceId, string? currentDeviceId)
    {
        foreach (var candidate in new[] { activeFolderDeviceId, defaultFolderDeviceId, currentDeviceId })
        {
            if (!IsPlaceholderDeviceId(candidate))
                return candidate!.Trim();
        }
        return null;
    }

    /// <summary>
    /// True when a stored session belongs to this relay and device (and, when given, this owner), so its
    /// bearer may be offered as a prior-owner proof.
    /// </summary>
    public static bool PriorOwnerSessionMatches(AgentAuthSessionFile? session, string? relay, string? deviceId, string? expectedOwnerUserId)
    {
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(relay))
            return false;
        if (string.IsNullOrWhiteSpace(session.ServerUrl)
            || !string.Equals(session.ServerUrl.Trim().TrimEnd('/'), relay.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return false;
        if (IsPlaceholderDeviceId(session.DeviceId) || IsPlaceholderDeviceId(deviceId)
            || !string.Equals(session.DeviceId!.Trim(), deviceId!.Trim(), StringComparison.Ordinal))
            return false;
        if (string.IsNullOrWhiteSpace(session.OwnerUserId))
            return false;
        return expectedOwnerUserId is null
            || string.Equals(session.OwnerUserId, expectedOwnerUserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The device id a token refresh runs under: the session's device id, then the refresh state's,
    /// then the settings id. Placeholders and malformed ids are skipped; null when none is usable.
    /// </summary>
    public static string? ResolveRefreshDeviceId(string? sessionDeviceId, AgentAuthSessionFile? state, string? deviceId)
    {
        foreach (var candidate in new[] { sessionDeviceId, state?.DeviceId, deviceId })
        {
            if (!IsPlaceholderDeviceId(candidate) && DeviceAuthContracts.IsValidDeviceId(candidate))
                return candidate!.Trim();
        }
        return null;
    }

    /// <summary>
    /// Startup preparation of one folder's agent session from the shared account session: a folder
    /// whose membership the relay did not confirm is marked for rejoin; a member folder gets the
    /// account session written into its own session file under this device. The read returns no
    /// session when the account session is missing or belongs to another relay.
    /// </summary>
    internal StartupFolderSessionRead PrepareStartupFolderSession(
        FolderEntry folder,
        string owner,
        string device,
        string relay,
        bool member,
        Func<bool> current)
    {
        var session = ReadAccountSession();
        if (session is null || !SessionAllowsRelay(session, relay))
            return new StartupFolderSessionRead(null!, null, false);
        if (!member)
            return new StartupFolderSessionRead(session, null, true);
        if (!current())
            return new StartupFolderSessionRead(session, null, false);
        var written = WriteAgentAuthSession(
            session.AccessToken,
            session.AccessTokenExpiresAtUtc,
            session.RefreshToken,
            session.RefreshTokenExpiresAtUtc,
            folder.LocalPath,
            device,
            string.IsNullOrWhiteSpace(owner) ? session.OwnerUserId : owner,
            activateCurrentFolderProfile: false,
            pruneUnreferencedFolderStates: false,
            serverUrl: relay);
        return new StartupFolderSessionRead(
            session,
            written ? ReadAgentAuthSession(folder.LocalPath) : null,
            false);
    }

    /// <summary>
    /// <see cref="WriteAgentAuthSession(string, DateTimeOffset, string, DateTimeOffset, string?, string?, string?, bool, bool, string?)"/>
    /// for a server reply that carries the expiry times as ISO-8601 text (an invite join's device
    /// tokens). False, with nothing written, when a time cannot be read.
    /// </summary>
    public bool WriteAgentAuthSession(
        string accessToken,
        string accessTokenExpiresAtUtc,
        string refreshToken,
        string refreshTokenExpiresAtUtc,
        string? folderPath,
        string? deviceId,
        string? ownerUserId,
        bool activateCurrentFolderProfile,
        bool pruneUnreferencedFolderStates,
        string? serverUrl)
    {
        const System.Globalization.DateTimeStyles styles = System.Globalization.DateTimeStyles.AssumeUniversal;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        if (!DateTimeOffset.TryParse(accessTokenExpiresAtUtc, culture, styles, out var accessExpires)
            || !DateTimeOffset.TryParse(refreshTokenExpiresAtUtc, culture, styles, out var refreshExpires))
            return false;
        return WriteAgentAuthSession(
            accessToken, accessExpires, refreshToken, refreshExpires, folderPath, deviceId, ownerUserId,
            activateCurrentFolderProfile, pruneUnreferencedFolderStates, serverUrl);
    }
}
