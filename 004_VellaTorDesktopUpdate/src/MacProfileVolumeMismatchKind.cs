namespace VellaTor.DesktopUpdate;

/// <summary>
/// Tells whether a profile moved path or its volume or entries changed.
/// </summary>
public enum MacProfileVolumeMismatchKind
{
	ProfilePathChanged,
	VolumeOrEntriesChanged,
	/// <summary>The custody journal records a different profile root than the one in use.</summary>
	InternalProfileRootChanged,
	/// <summary>The profile folder itself was moved to another path.</summary>
	ProfileFolderMoved,
}
