namespace VellaTor.DesktopUpdate;

/// <summary>
/// Tells whether a profile moved path or its volume or entries changed.
/// </summary>
public enum MacProfileVolumeMismatchKind
{
	ProfilePathChanged,
	VolumeOrEntriesChanged,
}
