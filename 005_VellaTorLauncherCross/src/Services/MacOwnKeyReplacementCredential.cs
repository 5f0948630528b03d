namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The account sign-in a device-key replacement carries while the old key is unreadable: its phase
/// ("requested" once a code was asked for, "submitted" once a code was sent and the relay's answer is
/// still owed, "verified" once the account accepted it).
/// </summary>
internal sealed record MacOwnKeyReplacementCredential(string Phase);
