namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A non-done DEVICE_LINK outcome plus the HTTP status it came with and the
/// email it applies to. A failure that never reached a response carries no status, and a
/// preview without an email carries null.
/// </summary>
public sealed record AuthLinkPreview(
    EmailAuthOutcome Outcome,
    int? HttpStatus = null,
    string? Email = null);
