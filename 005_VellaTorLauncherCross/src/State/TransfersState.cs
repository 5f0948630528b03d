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
    /// <summary>A list ready to show: the populated state under the name the signed-out rule reads.</summary>
    Ready = Populated,
}
