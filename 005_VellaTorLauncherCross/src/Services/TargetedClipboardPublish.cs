using System.Text.Json.Serialization;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Bounds how long a targeted apply keeps waiting for a deliverable target.</summary>
internal static class TargetedClipboardApplyWait
{
    /// <summary>
    /// Hard upper bound on any extended wait, whatever deadline the target reports.
    /// </summary>
    internal static readonly TimeSpan Ceiling = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Longer wait when the target stays deliverable past the default wait; null when the default suffices.
    /// </summary>
    internal static TimeSpan? Extend(
        DateTimeOffset nowUtc,
        DateTimeOffset? deliverableUntilUtc,
        TimeSpan defaultWait,
        TimeSpan pollDelay)
    {
        // Without a known deadline there is nothing to extend toward.
        if (deliverableUntilUtc is not { } until)
        {
            return null;
        }

        // Adding one poll delay lets the last poll land after the deadline instead of just before
        // it. Example: 90 s left and a 5 s poll gives 95 s, which beats a 60 s default.
        var wait = until - nowUtc + pollDelay;
        // A deadline already past, or one covered by the default, gives a wait no longer than the
        // default. Equal also returns null, so callers keep their own default.
        if (wait <= defaultWait)
        {
            return null;
        }

        // Caps the extension so a far-off deadline cannot stretch the wait beyond three minutes.
        // Example: a 10 minute deadline still waits 3 minutes.
        return wait > Ceiling ? Ceiling : wait;
    }
}

/// <summary>Clipboard eligibility from the fresh ready spine; unknown capability is excluded.</summary>
public readonly record struct ClipboardCapability(
    string DeviceName,
    bool ClipboardEnabled,
    bool ClipboardE2eReady,
    bool? ClipboardE2eSupported = null);

/// <summary>
/// Failure carries the closed reasons named for the targeted-send row.
/// </summary>
public static class TargetedClipboardFailurePolicy
{
    /// <summary>
    /// Matched ordinally, so the reason must arrive with exactly this casing.
    /// </summary>
    public const string AccountE2eUnavailable = "account_e2e_unavailable";

    /// <summary>
    /// Names of enabled devices that report no account E2E support; unknown support is not counted.
    /// </summary>
    public static IReadOnlyList<string> DevicesBlockingAccountE2e(
        IEnumerable<ClipboardCapability> roster) =>
        [.. roster.Where(device => device.ClipboardEnabled && device.ClipboardE2eSupported == false)
              .Select(device => device.DeviceName)
              .Where(name => !string.IsNullOrWhiteSpace(name))
              .Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Account E2E unavailability is terminal only when a named device causes it; otherwise it may
    /// be retried. A null reason is allowed, and the null check runs before the set lookup.
    /// </summary>
    public static bool AllowsRetry(string reason, bool blockedByNamedDevice) =>
        !(blockedByNamedDevice && string.Equals(reason, AccountE2eUnavailable, StringComparison.Ordinal))
        && !string.Equals(reason, "target_never_confirmed", StringComparison.Ordinal)
        && !string.Equals(reason, "clipboard_disabled", StringComparison.Ordinal)
        && !string.Equals(reason, "http_409_clipboard_disabled", StringComparison.Ordinal)
        && (reason == null || !PermanentTargetReasons.Contains(reason));

    /// <summary>
    /// The closed set of target rejections for which offering Try again can only repeat the same
    /// failure, so the attempt is terminal.
    /// </summary>
    public static readonly IReadOnlySet<string> PermanentTargetReasons =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "target_required",
            "self_target_forbidden",
            "target_ineligible",
            "target_e2e_incompatible"
        };
}

/// <summary>
/// JSON body of a targeted clipboard publish.
/// </summary>
internal sealed record TargetedClipboardPublishBody(
    [property:JsonPropertyName("text")] string Text,
    [property:JsonPropertyName("contentType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string ContentType,
    [property:JsonPropertyName("payloadBase64"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string PayloadBase64,
    [property:JsonPropertyName("originPlatform"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string OriginPlatform,
    [property:JsonPropertyName("originDeviceId")]
    string OriginDeviceId,
    [property:JsonPropertyName("encrypted")]
    bool Encrypted,
    [property:JsonPropertyName("clientEventId")]
    string ClientEventId,
    [property:JsonPropertyName("keyVersion")]
    int KeyVersion,
    [property:JsonPropertyName("recipientDeviceIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    IReadOnlyList<string> RecipientDeviceIds,
    [property:JsonPropertyName("saveToHistory"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool SaveToHistory = true);

/// <summary>Targeted send request; capability and roster are owned by callers.</summary>
internal sealed record TargetedClipboardSendCommand(
    ClipboardBundle Bundle,
    string TargetDeviceId,
    IReadOnlySet<string> EligibleDeviceIds,
    string OriginPlatform,
    string OriginDeviceId,
    AccountKey AccountKey,
    int KeyVersion,
    string AccountId,
    string ClientEventId,
    string? TargetPlatform = null,
    string? RelayOrigin = null);
