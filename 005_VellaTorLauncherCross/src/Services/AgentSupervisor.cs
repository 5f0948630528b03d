/*
 * What the supervisor does next with an agent, and the agent events the UI receives.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum AgentSupervisorAction
{
    None,
    Restart,
    Wait,
}

internal enum AgentUiEventKind
{
    Started,
    Output,
    Error,
    Exited,
    AllStopped,
    Rejected,
    Stopping,
}
