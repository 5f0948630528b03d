namespace VellaTor.Launcher.Cross.State;

public enum TransfersState
{
    /// <summary>
    /// Partial is a separate state from Error and Populated.
    /// </summary>
    Loading,
    Populated,
    Empty,
    Unauthenticated,
    Partial,
    Error,
}
