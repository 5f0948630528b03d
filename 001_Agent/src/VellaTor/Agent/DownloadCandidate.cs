namespace VellaTor.Agent;

/// <summary>
/// One downloaded (or reconstructed) body waiting in the downloads area to become its target file.
/// <see cref="StagedPath" /> is the body itself; <see cref="CompanionStagedPaths" /> are staging
/// files that only served to build it (a delta) and go with it. <see cref="ExpectedContentHash" />
/// is the relay's identity of the object (keyed in a keyed folder); <see cref="ExpectedPlaintextHash" />
/// is what the installed bytes must hash to once mapped from the relay form.
/// </summary>
internal sealed record DownloadCandidate(
    string Id,
    string StagedPath,
    IReadOnlyList<string> CompanionStagedPaths,
    string DownloadsRoot,
    string TargetPath,
    DownloadTargetSnapshot Target,
    string? ExpectedContentHash,
    string? EncFolderRoot,
    string? EncFolderId,
    InboundMoveSuppressionRegistry? InboundMoveSuppression,
    string? ExpectedPlaintextHash,
    long? ExpectedLogicalSizeBytes,
    string? ExpectedWireContentHash,
    DownloadPayloadRepresentation Representation,
    long? ExpectedWireSizeBytes);
