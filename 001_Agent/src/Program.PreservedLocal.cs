internal partial class Program
{
    /// <summary>
    /// One sync cycle's turn at the preserved local copies, the agent's side of the launcher's
    /// PreservedLocalDialog: every request the dialog queued under the service root
    /// (<c>preserved-resolve/&lt;id&gt;.request</c>) is taken (a held restore the quarantine store
    /// owns goes its own way), keep or accept-delete is carried out by PreservedLocalResolver and
    /// answered with its result; then the listing the dialog reads is published again when it
    /// changed.
    /// </summary>
    private static async Task ServePreservedLocalAsync(
        string folderPath,
        LocalStateStore stateStore,
        LocalTrashStore trash,
        AuthorizationMutationQuarantineStore quarantine,
        Dictionary<string, string> knownHashes,
        object gate,
        PreservedLocalListingPublisher listingPublisher,
        CancellationToken ct)
    {
        var serviceRoot = Path.Combine(folderPath, ".vellator");
        var requests = PreservedLocalRequestQueue.Drain(serviceRoot);
        var resolver = new PreservedLocalResolver(folderPath, stateStore, trash,
            async path => await ComputeFileHash(path),
            path => { lock (gate) knownHashes.Remove(path); },
            () => { BackgroundChangeStreamWake.Signal(); return true; });
        foreach (var request in requests)
        {
            if (HeldRestoreRequestAdmission.TryHandle(quarantine, serviceRoot, request))
                continue;
            PreservedLocalResolution.TryParseAction(request.Action, out var action);
            PreservedLocalOutcome outcome;
            string? detail;
            if (action is not (PreservedLocalAction.KeepAndRepublish or PreservedLocalAction.AcceptDelete))
                (outcome, detail) = (PreservedLocalOutcome.Refused, $"{request.Action} is not offered for this copy");
            else if (!resolver.TryResolveFullPath(request.RelativePath, out var fullPath, out detail))
                outcome = PreservedLocalOutcome.Refused;
            else
                (outcome, detail) = await resolver.ResolveAsync(request.RelativePath, fullPath, action, ct);
            // The dialog removes a row on Resolved (the resolver's Applied is the same state).
            var answer = outcome == PreservedLocalOutcome.Resolved ? nameof(PreservedLocalOutcome.Resolved) : outcome.ToString();
            PreservedLocalRequestQueue.WriteResult(serviceRoot, new PreservedLocalResult(request.RequestId, answer, detail));
            Console.WriteLine($"[sync][PRESERVED] {request.Action} path={LogValue.Escape(request.RelativePath)} outcome={answer}");
        }

        var preserved = stateStore.ListPreservedLocal(PreservedLocalListing.MaxEntries);
        listingPublisher.TryPublish(serviceRoot, PreservedLocalListing.Build(
            preserved.Select(entry => new PreservedLocalEntry(entry.Path)).ToList(), stateStore.CountPreservedLocal(), DateTimeOffset.UtcNow));
    }
}
