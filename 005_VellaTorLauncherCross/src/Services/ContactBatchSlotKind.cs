namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where one item of a received contact batch stands on this device.</summary>
internal enum ContactBatchSlotKind
{
    Pending,
    Received,
    Unavailable,
}
