namespace VellaTor.Core.Sync;

/// <summary>
/// The agent's structured root-binding answer, one whole stdout line: printed by <c>--check-root</c>
/// and at the start of a sync run, and matched ordinally by the launcher. Any other text (localized
/// prose included) carries no root-binding authority.
/// </summary>
public static class RootBindingLine
{
    /// <summary>The folder may be bound: no link or uninspectable entry on its path, and its root opens safely.</summary>
    public const string Safe = "[sync][ROOT-BINDING] result=safe";

    /// <summary>The agent refuses to bind the folder (a link, junction or unsafe root on its path).</summary>
    public const string Refused = "[sync][ROOT-BINDING] result=refused";
}
