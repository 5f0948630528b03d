namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Numbering starts at 1, so zero is not a defined member and a default value stands for no
/// recorded state.
/// </summary>
internal enum ClipboardApplyProofState
{
    UnknownAfterApply = 1,
    Applied,
    Terminal,
}

/// <summary>
/// Starts at 1 like the other apply enums, leaving zero undefined.
/// </summary>
internal enum ClipboardApplyRecoveryAction
{
    ApplyOnce = 1,
    ReverifyOnly,
    AcknowledgeOnly,
    SkipUnverified,
    SkipLocalNewer,
}

/// <summary>
/// Starts at 1; zero is not a defined reason.
/// </summary>
internal enum ClipboardApplyTerminalReason
{
    ApplyUnverified = 1,
    LocalNewerContent,
}
