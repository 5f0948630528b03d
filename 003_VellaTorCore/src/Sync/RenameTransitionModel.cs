namespace VellaTor.Core.Sync;

public sealed record RenameAnnouncementPair(string OldRelativePath, string NewRelativePath);

public sealed record ActiveRenameResolution(
	string SourceRelativePath,
	string DestinationRelativePath,
	int Version
);

/// <summary>
/// Records compare by value; equal path and version mean equal decisions.
/// </summary>
public sealed record RenameResolutionSnapshotDecision(
	bool IsResolution,
	string DestinationRelativePath,
	int Version
)
{
	/// <summary>
	/// The resolution policy's form: whether the alternative (resolved) path replaces the source,
	/// and that path, or null when it does not.
	/// </summary>
	public RenameResolutionSnapshotDecision(bool UseAlternative, string? AlternativeRelativePath, long Version)
		: this(UseAlternative, AlternativeRelativePath ?? string.Empty, checked((int)Version))
	{
	}
}
