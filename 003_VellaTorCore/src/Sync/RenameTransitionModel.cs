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
);
