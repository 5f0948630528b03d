#nullable enable
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacOwnKeyCapturedItem(string Service, string Name, string Value, string SourceDigest)
{
    /// <summary>
    /// Overrides the record-generated ToString, which would otherwise print every property
    /// including Value.
    /// </summary>
    public override string ToString() => "MacOwnKeyCapturedItem (private value omitted)";
}

/// <summary>
/// The overall digest is stored as given and is not recomputed from Items here.
/// </summary>
internal sealed record MacOwnKeyCapturedSnapshot(IReadOnlyList<MacOwnKeyCapturedItem> Items, string SnapshotDigest)
{
    public override string ToString() => "MacOwnKeyCapturedSnapshot (private values omitted)";
}
