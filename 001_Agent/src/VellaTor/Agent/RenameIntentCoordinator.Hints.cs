namespace VellaTor.Agent;

/// <summary>
/// Sending the journaled rename hints: each pending intent is marked attempted, published through
/// <see cref="StartHintPublication{T}" /> (which re-proves the source, destination and
/// authorization under the gate), and the relay's typed answer is recorded atomically.
/// </summary>
sealed partial class RenameIntentCoordinator
{
    /// <summary>
    /// Publishes one pending intent. True when the relay answered (whatever it answered), false
    /// when it could not be reached, null when nothing was sent (the intent was no longer
    /// publishable and was rescheduled).
    /// </summary>
    async Task<bool?> ProcessAsync(RenameIntent intent, CancellationToken cancellationToken)
    {
        RenameIntent? attempted = null;
        lock (_gate)
        {
            if (_disposed || !_ready)
                return null;
            if (!WithStore(store =>
                {
                    var current = store.Get(intent.Id);
                    if (current is null || current.Outcome != "pending")
                        return false;
                    store.StartAttempt(intent.Id);
                    attempted = store.Get(intent.Id);
                    return attempted is not null;
                }, false))
                return null;
        }

        RenameHintReply? reply;
        try
        {
            reply = await StartHintPublication(attempted!,
                async () => (RenameHintReply?)await _sender.SendAsync(attempted!.OldPath, attempted.NewPath, cancellationToken)
                    .ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch (RenamePublicationDeferredException)
        {
            Reschedule(intent);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            Reschedule(intent);
            return false;
        }

        if (reply is null)
        {
            Reschedule(intent);
            return false;
        }

        lock (_gate)
        {
            if (_disposed)
                return reply.RelayReachable;
            WithStore(store =>
            {
                switch (reply.Outcome)
                {
                    case RenameHintOutcome.Announced:
                    case RenameHintOutcome.AlreadyAnnounced:
                        store.Complete(intent.Id, "accepted", _now().UtcTicks);
                        break;
                    case RenameHintOutcome.SourceMissing:
                        Resolve(store, intent, "source-missing",
                            "A rename could not be shared because the relay no longer has the old name; both names are kept as separate files.",
                            16, "rename-intent-source-missing");
                        break;
                    case RenameHintOutcome.Denied:
                        Resolve(store, intent, "denied",
                            "A rename was not shared because this device may not change the folder's content; nothing was moved or deleted.",
                            32, "rename-intent-denied");
                        break;
                    default:
                        store.Retry(intent.Id, (_now() + RetryInterval).UtcTicks);
                        break;
                }
            });
        }
        return reply.RelayReachable;
    }

    /// <summary>True when something (file or folder) exists at <paramref name="path" /> as the file system resolves it.</summary>
    bool PathExists(string path) => ExistingAttributes(path).HasValue;

    void Reschedule(RenameIntent intent)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            WithStore(store => store.Retry(intent.Id, (_now() + RetryInterval).UtcTicks));
        }
    }
}
