namespace VellaTor.Agent;

/// <summary>
/// What the uploads drained while a scan streams its findings achieved: how many succeeded and
/// when the first and the last one did.
/// </summary>
internal sealed class StreamingScanDrainTelemetry
{
    private readonly object _gate = new();
    private int _successfulUploads;
    private DateTimeOffset? _firstSuccessUtc;
    private DateTimeOffset? _lastSuccessUtc;

    /// <summary>One upload of the streaming drain succeeded at <paramref name="atUtc" />.</summary>
    internal void RecordSuccessfulUpload(DateTimeOffset atUtc)
    {
        lock (_gate)
        {
            _successfulUploads++;
            _firstSuccessUtc ??= atUtc;
            _lastSuccessUtc = atUtc;
        }
    }

    /// <summary>A log fragment ("uploads=N first=… last=…") for the scan's summary line.</summary>
    internal string Describe()
    {
        lock (_gate)
            return $"uploads={_successfulUploads} first={_firstSuccessUtc:O} last={_lastSuccessUtc:O}";
    }
}
