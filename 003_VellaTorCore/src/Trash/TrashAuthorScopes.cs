/*
 * Reduces free-form scope text to one of three fixed lowercase tokens, trimming and lowercasing it
 * first.
 */
namespace VellaTor.Core.Trash;

/// <summary>Who caused a path to leave the active tree.</summary>
public static class TrashAuthorScopes
{
    public const string Self = "self";
    public const string Contact = "contact";
    public const string Unknown = "unknown";

    public static string NormalizeAuthor(string? scope) =>
        NormalizeActor(scope) ?? Unknown;

    public static string? NormalizeActor(string? scope)
    {
        var n = scope?.Trim().ToLowerInvariant();
        // For example, " Contact " becomes "contact"; null or unrecognized text yields null, which
        // NormalizeAuthor replaces with Unknown.
        return n is Self or Contact or Unknown ? n : null;
    }
}
