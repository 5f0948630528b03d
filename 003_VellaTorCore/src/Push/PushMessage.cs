namespace VellaTor.Core.Push;

/// <summary>
/// One push. Production senders deliver it as a void wake: <paramref name="Data"/> carries only
/// event ids for the client to fetch, and <paramref name="Notification"/> (the visible alert
/// fields) stays null. <paramref name="ContentAvailable"/> asks the platform to wake the app in
/// the background for it.
/// </summary>
public sealed record PushMessage(
    PushPriority Priority,
    IReadOnlyDictionary<string, string>? Notification,
    IReadOnlyDictionary<string, string> Data,
    bool ContentAvailable = false);
