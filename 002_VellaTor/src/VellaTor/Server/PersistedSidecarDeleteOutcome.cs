namespace VellaTor.Server;

/// <summary>Whether a physical sidecar delete found the object still referenced or removed it.</summary>
internal enum PersistedSidecarDeleteOutcome
{
    Alive,
    Removed
}
