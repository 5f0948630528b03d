namespace VellaTor.Agent;

/// <summary>
/// Sends a rename hint to the relay: the content at <c>oldPath</c> now lives at <c>newPath</c>,
/// so peers can move their copy instead of downloading it again.
/// </summary>
internal interface IRenameHintSender
{
    Task<RenameHintReply> SendAsync(string oldPath, string newPath, CancellationToken cancellationToken);
}
