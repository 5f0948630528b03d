namespace VellaTor.Core.Sync;

/// <summary>
/// One local change the service holds back from sharing, as published in the preserved-local
/// listing.
/// </summary>
/// <param name="RelativePath">Path under the folder root, with forward slashes.</param>
public sealed record PreservedLocalEntry(string RelativePath);
