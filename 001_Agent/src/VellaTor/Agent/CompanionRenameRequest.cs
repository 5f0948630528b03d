namespace VellaTor.Agent;

/// <summary>The body of a watcher rename sent to the relay's companion rename route (folder-relative paths).</summary>
internal sealed class CompanionRenameRequest
{
    public string OldPath { get; init; } = string.Empty;

    public string NewPath { get; init; } = string.Empty;
}
