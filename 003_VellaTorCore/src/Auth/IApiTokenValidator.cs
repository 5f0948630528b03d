namespace VellaTor.Core.Auth;

/// <summary>
/// Pluggable seam for API bearer tokens.
/// </summary>
public interface IApiTokenValidator
{
    /// <summary>
    /// Returns only a yes or no answer, with no identity or claims.
    /// </summary>
    bool IsValid(string token);
}
