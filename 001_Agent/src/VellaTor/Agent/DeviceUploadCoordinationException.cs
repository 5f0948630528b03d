namespace VellaTor.Agent;

/// <summary>
/// The device-wide upload reservation ledger could not be reached (missing, inaccessible, or
/// locked past the bounded wait), so no upload may start until coordination is back.
/// </summary>
internal sealed class DeviceUploadCoordinationException : IOException
{
    public DeviceUploadCoordinationException(Exception innerException)
        : base("Device upload coordination is unavailable: " + innerException.Message, innerException)
    {
    }
}
