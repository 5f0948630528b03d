/*
 * Records runner and test state in two flags without doing any real work. Each of the four methods
 * sets one flag, raises StateChanged synchronously with empty arguments, and returns an already
 * completed task, so subscribers see the new state before the caller awaits.
 */
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed class FolderRunnerStub : IFolderRunner
{
    public bool IsRunning { get; private set; }
    public bool IsTesting { get; private set; }
    public event EventHandler? StateChanged;

    public Task StartAsync()
    {
        IsRunning = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task StopAsync()
    {
        IsRunning = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task RunTestAsync()
    {
        IsTesting = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task CancelTestAsync()
    {
        IsTesting = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
