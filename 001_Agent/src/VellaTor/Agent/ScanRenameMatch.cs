namespace VellaTor.Agent;

/// <summary>
/// A vanished file and a new arrival with the same content and size, paired by
/// <see cref="RenameScanCorrelator"/>: the scan reads them as one rename from
/// <see cref="OldRelativePath"/> to <see cref="NewRelativePath"/>.
/// </summary>
internal sealed record ScanRenameMatch(
    string OldRelativePath,
    string NewRelativePath,
    string ContentHash,
    long SizeBytes);
