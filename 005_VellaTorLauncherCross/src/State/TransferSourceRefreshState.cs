namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// The state of one source-authorization refresh initiated by the user through a transfer's
/// reopen/retry or on-demand hydration action.
/// </summary>
public enum TransferSourceRefreshState

{
    /// <summary>
    /// Succeeded is the default value, so an unset refresh reads as succeeded even though Loading
    /// exists.
    /// </summary>
    Succeeded,
    Unauthenticated,
    Failed,
    Superseded,
    NotSupported,
    Loading,
    Authoritative,
    Complete,
    Degraded,
    Fresh,
    Idle,
    NoSession,
    Unauthorized,
    Unavailable,

    /// <summary>The transfers screen's name for a source read that succeeded.</summary>
    Loaded = Succeeded,

    /// <summary>The settled-memory and sent-history name for a source read that succeeded.</summary>
    Ready = Succeeded,
}
