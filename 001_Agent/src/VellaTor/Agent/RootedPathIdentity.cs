namespace VellaTor.Agent;

/// <summary>
/// Identity of a folder: its own fingerprint plus the fingerprint of its parent.
/// Two identities are the same only while BOTH fingerprints match.
/// </summary>
internal readonly record struct RootedPathIdentity(
    string RootIdentity, string ParentIdentity);
