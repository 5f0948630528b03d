/*
 * Holds the store live version read from an environment variable. The version is kept trimmed only
 * when WindowsStoreUpdatePolicy accepts it, and is null otherwise. Evaluate forwards update
 * decisions to that policy together with the stored version.
 */
using VellaTor.Core;

namespace VellaTor.Server;

/// <summary>
/// Server-configured Microsoft Store live channel.
/// </summary>
internal sealed record WindowsStoreChannel(string? LiveVersion)
{
    internal const string LiveVersionEnvironmentVariable =
        "VELLATOR_WINDOWS_STORE_LIVE_APP_VERSION";

    internal static WindowsStoreChannel FromEnvironment()
        => FromLiveVersion(Environment.GetEnvironmentVariable(LiveVersionEnvironmentVariable));

    internal static WindowsStoreChannel FromLiveVersion(string? liveVersion)
        => new(WindowsStoreUpdatePolicy.IsValidLiveVersion(liveVersion)
            ? liveVersion!.Trim()
            : null);

    internal WindowsStoreUpdateChoice Evaluate(
        string? platform,
        string? currentVersion,
        string? directVersion)
        => WindowsStoreUpdatePolicy.Evaluate(
            platform, currentVersion, directVersion, LiveVersion);
}
