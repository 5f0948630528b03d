namespace VellaTor.Agent;

/// <summary>
/// Whether a fingerprint sample read got a worker. Started comes with the running task; Saturated
/// means every sample worker was busy, so no task was started and the caller hashes without a sample.
/// </summary>
internal enum SampleWorkerStartStatus
{
    Started,
    Saturated
}
