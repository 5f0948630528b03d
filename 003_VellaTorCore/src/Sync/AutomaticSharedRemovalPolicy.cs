namespace VellaTor.Core.Sync;

/// <summary>
/// Removal safety policy.
///
/// Automatic shared-folder delete and rename are unavailable.
/// </summary>
public static class AutomaticSharedRemovalPolicy
{
    public const string DisabledStatus =
        "reversible_removal_required";

    /// <summary>
    /// Both are constant false, so no caller can enable either.
    /// </summary>
    public static bool AllowsDelete => false;
    public static bool AllowsRename => false;
}
