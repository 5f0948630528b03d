namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A non-done DEVICE_LINK outcome plus the HTTP status it came with and the
/// email it applies to.
/// </summary>
public sealed record AuthLinkPreview(
    EmailAuthOutcome Outcome,
    int? HttpStatus,
    string Email);
