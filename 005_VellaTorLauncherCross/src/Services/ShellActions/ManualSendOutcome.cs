using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>How a manual send ended.</summary>
internal enum ManualSendEnd
{
    /// <summary>
    /// Unconfirmed sits between Settled and NotStarted, so an end is never forced into success or
    /// failure.
    /// </summary>
    Settled,
    Unconfirmed,
    NotStarted,
}

/// <summary>Decision taken when a manual send is first admitted.</summary>
internal enum ShellSendAdmission
{
    /// <summary>
    /// Admitted is the default value, so an uninitialised admission reads as admitted.
    /// </summary>
    Admitted,
    ComposerBusy,
    TargetGone,
    /// <summary>The name the shell's clipboard send uses for an admitted send.</summary>
    Ready = Admitted,
}

/// <summary>
/// Verdict of one user-triggered manual send, as shown by the shell and the main window.
/// </summary>
internal enum ShellSendVerdict
{
    /// <summary>The send was confirmed.</summary>
    Sent,

    /// <summary>Nothing was sent.</summary>
    NotSent,

    /// <summary>The outcome is unknown; it is never a clean failure.</summary>
    Unconfirmed,

    /// <summary>An earlier, unresolved send is still in progress.</summary>
    Busy,

    /// <summary>The send started but reported no result.</summary>
    NoResult,
}
