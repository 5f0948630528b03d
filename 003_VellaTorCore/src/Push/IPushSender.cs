namespace VellaTor.Core.Push;

/// <summary>
/// Delivery priority for a push. The native clients route <see cref="High"/> to a
/// loud, wake-capable channel and <see cref="Normal"/> to a quieter one; `Normal` is
/// the default so existing callers that omit it keep their previous behaviour.
/// </summary>
public enum PushPriority
{
    /// <summary>Default, quieter delivery channel.</summary>
    Normal,
    /// <summary>
    /// A live user action that must not be starved behind a backlog of queued work —
    /// e.g. "open this link now" when a phone is offline and a void push was queued first.
    /// </summary>
    High,
}

/// <summary>
/// Outbound push delivery. Implemented by the platform-specific sender (APNs/FCM/FCM v1).
/// Production implementations MUST only send void wake pushes; user-visible or personalized
/// content must not be composed into <see cref="PushMessage"/>.
/// </summary>
public interface IPushSender
{
    /// <summary>
    /// Sends to one device, addressed by id. Whatever priority is chosen, the message stays a void
    /// wake: High only selects the louder channel and never permits user-visible content.
    /// </summary>
    Task SendAsync(
        string deviceId,
        PushMessage message,
        CancellationToken cancellationToken = default);
}
