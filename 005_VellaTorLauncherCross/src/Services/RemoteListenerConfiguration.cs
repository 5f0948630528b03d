/*
 * Holds the settings a remote listener runs with, normalized on creation so record equality
 * ignores trailing slashes and surrounding whitespace. The token is kept only as the uppercase hex
 * SHA-256 of its UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.RemoteAccess;
using Sentry;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record RemoteListenerConfiguration(
    string ServerUrl,
    string DeviceId,
    string TokenFingerprint,
    string SessionFile,
    string BrowseRoots)
{
    public static RemoteListenerConfiguration Create(
        string serverUrl,
        string deviceId,
        string token,
        string? sessionFile,
        string? browseRoots) =>
        new(serverUrl.TrimEnd('/'),
            deviceId,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))),
            sessionFile?.Trim() ?? string.Empty,
            browseRoots?.Trim() ?? string.Empty);
}
