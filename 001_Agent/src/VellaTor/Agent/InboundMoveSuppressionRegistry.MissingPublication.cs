namespace VellaTor.Agent;

internal sealed partial class InboundMoveSuppressionRegistry
{
    /// <summary>
    /// The registered target could not be read because it is gone. A later registration that moves
    /// this publication on (its source was this target) explains the absence, so the mutation stays
    /// suppressed; otherwise the answer is that of <see cref="HandleUnavailableTarget" />: keep
    /// suppressing while the commit is unfinished or a newer registration owns the target.
    /// </summary>
    private Task<bool> ShouldSuppressMissingPublicationAsync(
        string target, ExpectedMove publication, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            RemoveExpired(_utcNow());
            if (_byTarget.Values.Any(entry => entry.PublicationId == publication.Id))
                return Task.FromResult(true);
        }
        return Task.FromResult(HandleUnavailableTarget(target, publication.Id));
    }
}
