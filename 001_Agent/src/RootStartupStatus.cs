/// <summary>How the agent's root/configuration startup boundary ended (see <see cref="AgentRootStartup" />).</summary>
internal enum RootStartupStatus
{
    /// <summary>The root and its service state are usable; the device id is known.</summary>
    Ready,
    /// <summary>An established sync root no longer exists.</summary>
    Removed,
    /// <summary>The root or a service path is not a safe local folder-session path.</summary>
    UnsafePath,
    /// <summary>Service state sits in dataless (cloud placeholder) files that could not be materialized.</summary>
    DatalessServiceState,
    /// <summary>A startup step threw.</summary>
    Failed,
    /// <summary>The startup deadline passed.</summary>
    TimedOut
}
