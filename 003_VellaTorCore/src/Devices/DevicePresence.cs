namespace VellaTor.Core.Devices;

/// <summary>
/// Unknown is zero, so an unset or default value reads as Unknown.
/// </summary>
public enum DevicePresence
{
    Unknown = 0,
    Offline = 1,
    Online = 2,

    /// <summary>The launcher's name for <see cref="Unknown"/>: no presence opinion.</summary>
    None = Unknown,
}
