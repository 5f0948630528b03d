namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What a recorded <see cref="MacCustodyProcessIdentity"/> says about the process now: still
/// running, provably gone (no process with that id, or the id now names another start or
/// executable), or unknown when it could not be read.
/// </summary>
internal enum CustodyProcessState
{
    Unknown,
    Running,
    Gone,
}
