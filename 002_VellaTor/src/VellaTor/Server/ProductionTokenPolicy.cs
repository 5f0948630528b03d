/*
 * Returns a production startup error for a known insecure token, or null otherwise.
 */
using VellaTor.Core.Auth;

namespace VellaTor.Server;

internal static class ProductionTokenPolicy
{
    public static string? GetInvalidTokenMessage(string? token)
    {
        if (!FixedTokenApiTokenValidator.IsKnownInsecureToken(token))
        {
            return null;
        }

        // Reached only for known insecure tokens; trimming and ignoring case sends " Dev-Token "
        // to the development-default message.
        return string.Equals(token?.Trim(), "dev-token", StringComparison.OrdinalIgnoreCase)
            ? "Production must not run with the default development VELLATOR_TOKEN value."
            : "Production must not run with a known placeholder/default VELLATOR_TOKEN value.";
    }
}
