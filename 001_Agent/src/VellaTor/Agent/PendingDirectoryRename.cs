namespace VellaTor.Agent;

/// <summary>One replicated directory-rename declaration and its deterministic resolution key.</summary>
internal sealed record PendingDirectoryRename(long Id, string Source, string Destination, string Observation);
