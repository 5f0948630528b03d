/*
 * Holds change-feed request defaults and clamps caller-supplied page limits and read timeouts into
 * fixed ranges.
 */
namespace VellaTor.Core.Sync;

public static class ChangeFeedRequestPolicy
{
    public const int DefaultPageLimit = 40;
    public const int MaxPageLimit = 40;
    public const int DefaultReadTimeoutSeconds = 30;

    /// <summary>
    /// Zero or negative limits become 1; e.g. 100 becomes 40.
    /// </summary>
    public static int ClampPageLimit(int value)
        => Math.Clamp(value, 1, MaxPageLimit);

    public static int ClampReadTimeoutSeconds(int value)
        => Math.Clamp(value, 5, 120);
}
